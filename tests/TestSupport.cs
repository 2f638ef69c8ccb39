using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using BelneLia.TariffDbServer;
using Microsoft.Win32;
using Xunit;

// The controls share one display, the registry and the data manager, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneLia.AURegimePricing.Tests
{
	/// <summary>
	/// The tariff database stand-in on a free port, seeded afresh, with the registry values that
	/// ConnectionString reads pointing at it.
	/// </summary>
	public sealed class TariffDatabase : IDisposable
	{
		/// <summary>
		/// The key that RegimeFunctions reads, from its own constants.
		/// </summary>
		public static readonly string DATABASES_KEY = Constant("ATUTILTYKEY") + "38.0" + Constant("ATDBKEY");

		private static string Constant(string sName)
		{
			return (string)typeof(RegimeFunctions).GetField(sName, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}
		private readonly TariffServer m_oServer;

		public TariffDatabase(string sSeedPath = null)
		{
			m_oServer = new TariffServer(0, sSeedPath);
			m_oServer.Start();
			RegistryKey oKey = Registry.CurrentUser.CreateSubKey(DATABASES_KEY);
			oKey.SetValue("TariffProvider", "SqlClient");
			oKey.SetValue("TariffData", "127.0.0.1," + m_oServer.Port);
			oKey.Close();
		}

		public string ConnectionString
		{
			get { return "Data Source=127.0.0.1," + m_oServer.Port; }
		}

		/// <summary>
		/// The tables as a new Connect() sees them.
		/// </summary>
		public BelneLia.ATUDataManager.TariffData Load()
		{
			RegimeFunctions oFunctions = new RegimeFunctions();
			oFunctions.Connect();
			return oFunctions.getRegimes();
		}

		public void Dispose()
		{
			m_oServer.Stop();
		}
	}

	/// <summary>
	/// Reaches the controls' own parts and answers the dialogs they open.
	/// </summary>
	public static class Ui
	{
		public static T Get<T>(object oOwner, string sField)
		{
			return (T)oOwner.GetType().GetField(sField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oOwner);
		}

		/// <summary>
		/// Clicks a button or menu item of the owner.
		/// </summary>
		public static void Click(object oOwner, string sField)
		{
			object oItem = Get<object>(oOwner, sField);
			if (oItem is MenuItem)
				((MenuItem)oItem).PerformClick();
			else
				((Button)oItem).PerformClick();
			Application.DoEvents();
		}

		/// <summary>
		/// Runs fAnswer on the next modal dialog of type T once it shows (a message box is a Form); the
		/// timer ticks inside its modal loop.
		/// </summary>
		public static void OnDialog<T>(Action<T> fAnswer) where T : Form
		{
			Timer oTimer = new Timer();
			oTimer.Interval = 50;
			oTimer.Tick += (oSender, oArgs) =>
			{
				foreach (Form oForm in Application.OpenForms)
				{
					if (oForm is T && oForm.Visible && oForm.Modal)
					{
						oTimer.Dispose();
						fAnswer((T)oForm);
						return;
					}
				}
			};
			oTimer.Start();
		}

		/// <summary>
		/// Shows the control in a window, as a host does.
		/// </summary>
		public static Form Host(Control oControl)
		{
			Form oWindow = new Form();
			oWindow.ClientSize = oControl.Size;
			oWindow.Controls.Add(oControl);
			oWindow.Show();
			Application.DoEvents();
			return oWindow;
		}

		/// <summary>
		/// A sink that records each message and click.
		/// </summary>
		public static RegimeEditorEvent Sink(List<string> aHeard)
		{
			RegimeEditorEvent oEvents = new RegimeEditorEvent();
			oEvents.OnMessage += (sMessage, eSeverity) => aHeard.Add(eSeverity + ": " + sMessage);
			oEvents.OnClickButton += bCancel => aHeard.Add("click cancel=" + bCancel);
			return oEvents;
		}
	}
}
