/*
 * Runs one command per call: it writes the database settings into the current user's registry
 * under the key the library reads, wires a sink that prints messages and closes the window, then
 * either hosts one library control in a form or calls one RegimeFunctions method and prints its
 * result. The control commands return from the first switch, so only the function commands reach
 * Connect and the second switch.
 */
namespace RegimeHost
{
	using System;
	using System.Globalization;
	using System.Reflection;
	using System.Windows.Forms;
	using Microsoft.Win32;
	using BelneLia.AURegimePricing;

	/// <summary>
	/// Does the host program's part: points the library at the tariff database, listens to its
	/// events, and opens one control or prints one function result per run.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Set by Show before the message loop starts, so the OnClickButton handler can close the
		/// window the control sits in.
		/// </summary>
		private static Form m_oWindow;

		[STAThread]
		public static int Main(string[] aArgs)
		{
			try
			{
				// Exit codes are 0 on success, 2 for a usage error or unknown command, and 1 when
				// anything throws, such as a missing argument or a time that does not parse.
				return Run(aArgs);
			}
			catch (Exception oException)
			{
				Console.Error.WriteLine(oException.Message);
				return 1;
			}
		}

		private static int Run(string[] aArgs)
		{
			if (aArgs.Length == 0)
			{
				Console.Error.WriteLine("usage: RegimeHost.exe regimes | tier <TierID> | peakreset <ContractID> | price <TierID> <time> | period <TierID> <from> <to> | nextreset <ContractID>");
				return 2;
			}
			// The library reads the database from these two values under its Databases key for
			// version 38.0, taken here from its own constants; the stand-in listens on this machine.
			string sPort = Environment.GetEnvironmentVariable("TARIFF_PORT") ?? "14330";
			// Reads the library's non-public static string constants by reflection; when a name is
			// absent, GetField returns null and the call throws, which Main reports with exit code
			// 1.
			Func<string, string> fConstant = sName => (string)typeof(RegimeFunctions).GetField(sName, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			RegistryKey oKey = Registry.CurrentUser.CreateSubKey(fConstant("ATUTILTYKEY") + "38.0" + fConstant("ATDBKEY"));
			oKey.SetValue("TariffProvider", "SqlClient");
			oKey.SetValue("TariffData", "127.0.0.1," + sPort);
			oKey.Close();

			RegimeEditorEvent oEvents = new RegimeEditorEvent();
			oEvents.OnMessage += (sMessage, eSeverity) => Console.WriteLine("{0}: {1}", eSeverity, sMessage);
			// The cancel flag is ignored, so OK (false) and Cancel (true) in RegimeDefinition both
			// close the window.
			oEvents.OnClickButton += bCancel => m_oWindow.Close();

			switch (aArgs[0])
			{
				case "regimes":
					RegimesView oView = new RegimesView();
					oView.AddEventSink(oEvents);
					oView.InitialiseDisplay();
					return Show(oView);
				case "tier":
					TierRegimesControl oTier = new TierRegimesControl();
					oTier.AddEventSink(oEvents);
					oTier.TierID(aArgs[1]);
					oTier.initialiseGUI();
					return Show(oTier);
				case "peakreset":
					RegimeDefinition oDefinition = new RegimeDefinition();
					oDefinition.AddEventSink(oEvents);
					oDefinition.ContractID(aArgs[1]);
					oDefinition.initialisePeakResetGUI();
					Show(oDefinition);
					// Runs only after the window has closed, so a reset saved with OK is already
					// in the data.
					Console.WriteLine("Next peak reset: {0:yyyy-MM-dd HH:mm:ss}", oDefinition.getPeakTime());
					return 0;
			}

			RegimeFunctions oFunctions = new RegimeFunctions();
			oFunctions.AddEventSink(oEvents);
			// The RegimeFunctions calls below need Connect first, as RegimeDefinition also does
			// before it reads data.
			oFunctions.Connect();
			switch (aArgs[0])
			{
				case "price":
					Console.WriteLine("Price: {0}", oFunctions.getPriceForTier(aArgs[1], Time(aArgs[2])));
					return 0;
				case "period":
					Console.WriteLine("Average price: {0}", oFunctions.getPeriodPriceForTier(aArgs[1], Time(aArgs[2]), Time(aArgs[3])));
					DateTime[] aStarts = null, aEnds = null;
					double[] aPrices = null;
					// Read after getPeriodPriceForTier, as FormGapChecker does; when it returns
					// false, only the average is printed.
					if (oFunctions.getCalculatedRegimeArrays(ref aStarts, ref aEnds, ref aPrices))
					{
						for (int nPeriod = 0; nPeriod < aStarts.Length; nPeriod++)
						{
							Console.WriteLine("{0:yyyy-MM-dd HH:mm} to {1:yyyy-MM-dd HH:mm}: {2} per hour", aStarts[nPeriod], aEnds[nPeriod], aPrices[nPeriod]);
						}
					}
					return 0;
				case "nextreset":
					Console.WriteLine("Next peak reset: {0:yyyy-MM-dd HH:mm:ss}", oFunctions.getPeakResetTime(aArgs[1]));
					return 0;
			}
			Console.Error.WriteLine("unknown command " + aArgs[0]);
			return 2;
		}

		private static DateTime Time(string sTime)
		{
			// InvariantCulture makes a time written as yyyy-MM-dd HH:mm parse the same whatever
			// the machine's regional settings.
			return DateTime.Parse(sTime, CultureInfo.InvariantCulture);
		}

		private static int Show(UserControl oControl)
		{
			m_oWindow = new Form();
			m_oWindow.Text = "Regime pricing - " + oControl.GetType().Name;
			m_oWindow.ClientSize = oControl.Size;
			oControl.Dock = DockStyle.Fill;
			m_oWindow.Controls.Add(oControl);
			// Blocks until the window closes; the result is always 0.
			Application.Run(m_oWindow);
			return 0;
		}
	}
}
