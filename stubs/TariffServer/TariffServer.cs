// Stand-in for the tariff database server (SQL Server), which can't be had here: listens on
// 127.0.0.1 and serves each connection on its own thread. Run as "mono TariffServer.exe [port]
// [seedfile]" or in-process from tests.
namespace BelneLia.TariffDbServer
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	/// <summary>
	/// A small TDS server on 127.0.0.1 holding the tariff tables, seeded from a data file:
	/// <c>var oServer = new TariffServer(0, sSeedPath); oServer.Start(); int nPort = oServer.Port; ... oServer.Stop();</c>
	/// </summary>
	public class TariffServer
	{
		private readonly int m_nRequestedPort;
		private readonly TariffTables m_oTables;
		private readonly List<TcpClient> m_aClients = new List<TcpClient>();
		private TcpListener m_oListener;

		/// <summary>Creates the server and reads the seed file (null: TariffSeed.txt next to the assembly). Port 0 picks a free port on Start.</summary>
		public TariffServer(int nPort, string sSeedPath)
		{
			m_nRequestedPort = nPort;
			m_oTables = new TariffTables(sSeedPath ?? DefaultSeedPath);
		}

		/// <summary>TariffSeed.txt next to this assembly's original (not shadow-copied) location.</summary>
		public static string DefaultSeedPath
		{
			get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(TariffServer).Assembly.CodeBase).LocalPath), "TariffSeed.txt"); }
		}

		/// <summary>The port listened on, known after Start.</summary>
		public int Port { get; private set; }

		/// <summary>Starts listening and accepting connections on a background thread.</summary>
		public void Start()
		{
			m_oListener = new TcpListener(IPAddress.Loopback, m_nRequestedPort);
			m_oListener.Start();
			Port = ((IPEndPoint)m_oListener.LocalEndpoint).Port;
			new Thread(AcceptLoop) { IsBackground = true }.Start();
		}

		/// <summary>Stops listening and closes the open connections.</summary>
		public void Stop()
		{
			m_oListener.Stop();
			lock (m_aClients)
			{
				m_aClients.ForEach(oClient => oClient.Close());
				m_aClients.Clear();
			}
		}

		/// <summary>
		/// Port from the first argument, else TARIFF_PORT, else 14330; seed file from the second
		/// argument, else TariffSeed.txt next to the exe. Prints "listening on 127.0.0.1:port" when ready.
		/// </summary>
		public static void Main(string[] aArgs)
		{
			string sPort = aArgs.Length > 0 ? aArgs[0] : Environment.GetEnvironmentVariable("TARIFF_PORT");
			TariffServer oServer = new TariffServer(string.IsNullOrEmpty(sPort) ? 14330 : int.Parse(sPort), aArgs.Length > 1 ? aArgs[1] : null);
			oServer.Start();
			Console.WriteLine("listening on 127.0.0.1:" + oServer.Port);
			Console.Out.Flush();
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>Accepts connections until the listener stops; one thread a connection.</summary>
		private void AcceptLoop()
		{
			while (true)
			{
				TcpClient oClient;
				try
				{
					oClient = m_oListener.AcceptTcpClient();
				}
				catch (Exception oException) when (oException is SocketException || oException is ObjectDisposedException || oException is InvalidOperationException)
				{
					return;
				}
				oClient.NoDelay = true;
				lock (m_aClients)
				{
					m_aClients.Add(oClient);
				}
				new Thread(() =>
				{
					new TdsSession(oClient, m_oTables).Run();
					lock (m_aClients)
					{
						m_aClients.Remove(oClient);
					}
				}) { IsBackground = true }.Start();
			}
		}
	}
}
