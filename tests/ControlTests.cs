/*
 * Drives the regime tree, the tier regime grid, the gap checker and the peak reset definition
 * through their menus, buttons and dialogs, then reads the tables back with m_oDatabase.Load() to
 * check what each action saved. Each test builds a control and makes its set-up calls
 * (AddEventSink, TierID or ContractID, then the initialise call) before Ui.Host. Any dialog answer
 * is queued with Ui.OnDialog ahead of the click that opens the dialog. m_aHeard, handed to
 * Ui.Sink, is compared with the expected messages in order. xUnit builds a new instance for each
 * Fact and calls Dispose after it, so no test sees another's windows, messages or saved changes
 * through these fields.
 */
namespace BelneLia.AURegimePricing.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;
	using BelneLia.ATUDataManager;
	using Xunit;

	/// <summary>
	/// RegimesView, TierRegimesControl and the dialogs they open, shown in a window on the seed
	/// data of the tariff database stand-in, as a host shows them.
	/// </summary>
	public class ControlTests : IDisposable
	{
		/// <summary>
		/// The tests call Load after OK, Apply or Cancel and assert on the tables it returns.
		/// </summary>
		private readonly TariffDatabase m_oDatabase = new TariffDatabase();
		/// <summary>
		/// Tests assert on its whole contents or on its last entries, so the order of entries
		/// matters.
		/// </summary>
		private readonly List<string> m_aHeard = new List<string>();
		/// <summary>
		/// Every hosted control's window is added here, so Dispose releases it even when an
		/// assertion fails partway through a test.
		/// </summary>
		private readonly List<Form> m_aWindows = new List<Form>();

		public void Dispose()
		{
			m_aWindows.ForEach(oWindow => oWindow.Dispose());
			m_oDatabase.Dispose();
		}

		/// <summary>
		/// Single throws when no node, or more than one node, has that text, so a missing or
		/// duplicated tree entry fails the test at this point.
		/// </summary>
		private static TreeNode Node(TreeNodeCollection oNodes, string sText)
		{
			return oNodes.Cast<TreeNode>().Single(oNode => oNode.Text == sText);
		}

		/// <summary>
		/// Answers the next regime dialog: a new RegimeID, then OK or Cancel, then fAfter.
		/// </summary>
		private static void AnswerRegimeDialog(string sRegimeID, string sButton, Action fAfter = null)
		{
			// Queued before the click that opens FormTestNewRegimeDef. The RegimeID text is set on
			// the embedded regimeDefinition before sButton is clicked. fAfter runs after that
			// click, where a test can queue the answer to a further dialog, as the looping-parent
			// case does with a message box.
			Ui.OnDialog<FormTestNewRegimeDef>(oForm =>
			{
				RegimeDefinition oDefinition = Ui.Get<RegimeDefinition>(oForm, "regimeDefinition");
				Ui.Get<TextBox>(oDefinition, "textBoxRegimeID").Text = sRegimeID;
				Ui.Click(oDefinition, sButton);
				if (fAfter != null)
					fAfter();
			});
		}

		/// <summary>
		/// Reads column nColumn of every row by counting the DataView behind DataSource, so the
		/// source must be a DataView. A DBNull cell comes back as an empty string.
		/// </summary>
		private static string[] Grid(DataGrid oGrid, int nColumn)
		{
			return Enumerable.Range(0, ((System.Data.DataView)oGrid.DataSource).Count).Select(nRow => oGrid[nRow, nColumn].ToString()).ToArray();
		}

		/// <summary>
		/// The seed has 7 top-level regimes, and Peak holds T1, T2 and T3. The test removes T2 from
		/// Peak, deletes Outage, then saves with OK.
		/// </summary>
		[Fact]
		public void RegimesViewShowsTheTreeAndCloseSavesDisassociateAndDelete()
		{
			RegimesView oView = new RegimesView();
			oView.AddEventSink(Ui.Sink(m_aHeard));
			oView.InitialiseDisplay();
			m_aWindows.Add(Ui.Host(oView));
			TreeView oTree = Ui.Get<TreeView>(oView, "treeViewRegimes");
			Assert.Equal(26, Ui.Get<ImageList>(oView, "ilTreeViewIcons").Images.Count);
			Assert.Equal(7, oTree.Nodes.Count);
			Assert.Equal(new[] { "T1", "T2", "T3" }, Node(oTree.Nodes, "Peak").Nodes.Cast<TreeNode>().Select(oNode => oNode.Text).OrderBy(s => s));

			oTree.SelectedNode = Node(Node(oTree.Nodes, "Peak").Nodes, "T2");
			Ui.Click(oView, "menuItemRemove");
			oTree.SelectedNode = Node(oTree.Nodes, "Outage");
			// Queued before menuItemDelete; it answers that menu item's confirmation box with Yes.
			Ui.OnDialog<Form>(oBox => oBox.DialogResult = DialogResult.Yes);
			Ui.Click(oView, "menuItemDelete");
			Assert.Equal(new[] { "T1", "T3" }, Node(oTree.Nodes, "Peak").Nodes.Cast<TreeNode>().Select(oNode => oNode.Text).OrderBy(s => s));
			// Deleting Outage takes the top-level node count from 7 to 6.
			Assert.Equal(6, oTree.Nodes.Count);
			Ui.Click(oView, "buttonOK");

			TariffData oSaved = m_oDatabase.Load();
			// The T2.Peak link and every Outage row are gone from both the link table and the
			// price table.
			Assert.Empty(oSaved.tblTierPriceRegime.Select("ID='T2.Peak' OR RegimeID='Outage'"));
			Assert.Empty(oSaved.tblTierPrices.Select("ID='T2.Peak' OR ID='T2.Outage'"));
			Assert.Empty(oSaved.tblRegimes.Select("RegimeID='Outage'"));
			// The texts are compared verbatim and in the order the actions ran, with the OK click
			// last.
			Assert.Equal(new[] {
				"ERROR_SEVERITY_INFO: The tier - T2 has been removed from the regime - Peak",
				"ERROR_SEVERITY_INFO: The regime - Outagehas been deleted.",
				"ERROR_SEVERITY_INFO: Regime changes saved",
				"click cancel=False" }, m_aHeard);
		}

		/// <summary>
		/// Renames Christmas to Santa's and links T3 to OffPeak through the select dialog. It then
		/// creates Shoulder, cancels Dropped, and checks the saved tables.
		/// </summary>
		[Fact]
		public void RegimesViewEditsAssociatesAndCreatesThroughItsDialogs()
		{
			RegimesView oView = new RegimesView();
			oView.InitialiseDisplay();
			m_aWindows.Add(Ui.Host(oView));
			TreeView oTree = Ui.Get<TreeView>(oView, "treeViewRegimes");

			oTree.SelectedNode = Node(oTree.Nodes, "Christmas");
			AnswerRegimeDialog("Santa's", "buttonOK");
			Ui.Click(oView, "menuItemEdit");
			string[] aOffered = null;
			// A popup with nothing selected, then one on a regime: Associate is offered again.
			ContextMenu oMenu = Ui.Get<ContextMenu>(oView, "rmbMenu");
			// ContextMenu.OnPopup is not public, so it is found by reflection in the Windows Forms
			// assembly, reached through typeof(Menu).
			MethodInfo oPopup = typeof(Menu).Assembly.GetType("System.Windows.Forms.ContextMenu").GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance);
			oTree.SelectedNode = null;
			oPopup.Invoke(oMenu, new object[] { EventArgs.Empty });
			oTree.SelectedNode = Node(oTree.Nodes, "OffPeak");
			oPopup.Invoke(oMenu, new object[] { EventArgs.Empty });
			Assert.True(Ui.Get<MenuItem>(oView, "menuItemAdd").Enabled);
			// aOffered is captured inside the answer and checked only after the save.
			Ui.OnDialog<FormSelectRegimeToAdd>(oForm =>
			{
				ListBox oList = Ui.Get<ListBox>(oForm, "listBoxEntries");
				aOffered = oList.Items.Cast<string>().ToArray();
				oList.SelectedItem = "T3";
				Ui.Click(oForm, "buttonOK");
			});
			Ui.Click(oView, "menuItemAdd");
			oTree.SelectedNode = null;
			AnswerRegimeDialog("Shoulder", "buttonOK");
			Ui.Click(oView, "menuItemCreate");
			AnswerRegimeDialog("Dropped", "buttonCancel");
			Ui.Click(oView, "menuItemCreate");
			Ui.Click(oView, "buttonOK");

			// T1 already has OffPeak, so only T2 and T3 are offered.
			Assert.Equal(new[] { "T2", "T3" }, aOffered);
			TariffData oSaved = m_oDatabase.Load();
			// Santa''s doubles the quote for DataTable.Select expression syntax. The T1 link's ID
			// takes the new regime name.
			Assert.Equal("Santa's", ((TariffData.tblTierPriceRegimeRow)oSaved.tblTierPriceRegime.Select("ID='T1.Santa''s'")[0]).RegimeID);
			Assert.Single(oSaved.tblTierPrices.Select("ID='T1.Santa''s'"));
			Assert.Single(oSaved.tblTierPriceRegime.Select("ID='T3.OffPeak' AND RegimeID='OffPeak'"));
			Assert.Single(oSaved.tblTierPrices.Select("ID='T3.OffPeak'"));
			Assert.Single(oSaved.tblRegimes.Select("RegimeID='Shoulder'"));
			// Neither the cancelled regime, a default name, nor the old Christmas name may remain.
			Assert.Empty(oSaved.tblRegimes.Select("RegimeID='Dropped' OR RegimeID='New Regime' OR RegimeID='Christmas'"));
		}

		/// <summary>
		/// Reorders T1's grid with the precedence buttons and edits cells through the overlay text
		/// box. It then reverts with Undo and saves a single move.
		/// </summary>
		[Fact]
		public void TierRegimesControlOrdersEditsRevertsAndSavesItsGrid()
		{
			TierRegimesControl oControl = new TierRegimesControl();
			oControl.AddEventSink(Ui.Sink(m_aHeard));
			oControl.TierID("T1");
			oControl.initialiseGUI();
			m_aWindows.Add(Ui.Host(oControl));
			DataGrid oGrid = Ui.Get<DataGrid>(oControl, "dataGridTierPrices");
			Assert.Equal(new[] { "Christmas", "Peak", "OffPeak", "Weekend" }, Grid(oGrid, 0));

			// Precedences 1, 3, 4, 5, as Disassociate leaves them: the moved row stays current.
			foreach (TariffData.tblTierPricesRow oRow in Ui.Get<TariffData>(oControl, "td").tblTierPrices.Select("TierID='T1' AND Precedence > 1"))
				oRow.Precedence++;
			// Row 0 is Christmas at precedence 1. Down swaps it with Peak, at 3 after the loop
			// above, and the current row moves with it to 1.
			oGrid.CurrentRowIndex = 0;
			Ui.Click(oControl, "buttonPrecedenceDown");
			Assert.Equal(new[] { "Peak", "Christmas", "OffPeak", "Weekend" }, Grid(oGrid, 0));
			Assert.Equal(1, oGrid.CurrentRowIndex);
			// Up on row 3 (OffPeak) swaps it with Weekend, leaving row 2 current.
			oGrid.CurrentRowIndex = 3;
			Ui.Click(oControl, "buttonPrecedenceUp");
			Assert.Equal(new[] { "Peak", "Christmas", "Weekend", "OffPeak" }, Grid(oGrid, 0));
			Assert.Equal(2, oGrid.CurrentRowIndex);

			// The Price box takes digits and one decimal separator; Tab or Enter on the last row keeps the value.
			TextBox oBox = Ui.Get<TextBox>(oControl, "textBoxGridEdit");
			// After the moves, cell (3, 4) is OffPeak's price, seed value 10, so the edit box
			// shows "10".
			oGrid.CurrentCell = new DataGridCell(3, 4);
			Assert.True(oBox.Visible);
			Assert.Equal("10", oBox.Text);
			// OnKeyPress is protected on Control. fTaken is true when the box lets the key
			// through, that is, when Handled stays false.
			MethodInfo oKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
			Func<char, bool> fTaken = cKey =>
			{
				KeyPressEventArgs oArgs = new KeyPressEventArgs(cKey);
				oKeyPress.Invoke(oBox, new object[] { oArgs });
				return !oArgs.Handled;
			};
			// Tab counts as an input key, so it reaches OnKeyPress instead of moving focus.
			Assert.True((bool)typeof(EditTextBox).GetMethod("IsInputKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oBox, new object[] { Keys.Tab }));
			// 12.5 already holds a separator, so a second separator is refused like a letter,
			// while a digit is accepted.
			oBox.Text = "12.5";
			char cSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
			Assert.False(fTaken('x'));
			Assert.False(fTaken(cSeparator));
			Assert.True(fTaken('7'));
			// Tab commits the text on the last row, so OffPeak's price becomes 12.5 in the fourth
			// grid row.
			fTaken('\t');
			Assert.Equal(new[] { "20", "5", "8", "12.5" }, Grid(oGrid, 4));
			// A Price box left empty keeps the price.
			oGrid.CurrentCell = new DataGridCell(3, 4);
			oBox.Text = "";
			fTaken('\t');
			Assert.Equal(new[] { "20", "5", "8", "12.5" }, Grid(oGrid, 4));
			// Column 1 takes text, and Enter commits it just as Tab did.
			oGrid.CurrentCell = new DataGridCell(3, 1);
			oBox.Text = "Nights";
			fTaken('\r');
			Assert.Equal("Nights", oGrid[3, 1]);

			// Undo brings back the seed order and prices, including OffPeak's 10.
			Ui.Click(oControl, "buttonUndo");
			Assert.Equal(new[] { "Christmas", "Peak", "OffPeak", "Weekend" }, Grid(oGrid, 0));
			Assert.Equal(new[] { "5", "20", "10", "8" }, Grid(oGrid, 4));
			// Only this one move is saved: Peak ends at precedence 1 and Christmas at 2.
			oGrid.CurrentRowIndex = 0;
			Ui.Click(oControl, "buttonPrecedenceDown");
			Ui.Click(oControl, "buttonOK");

			TariffData oSaved = m_oDatabase.Load();
			Assert.Equal(1, ((TariffData.tblTierPricesRow)oSaved.tblTierPrices.Select("ID='T1.Peak'")[0]).Precedence);
			Assert.Equal(2, ((TariffData.tblTierPricesRow)oSaved.tblTierPrices.Select("ID='T1.Christmas'")[0]).Precedence);
			// The second-to-last message is the save notice, and the last is the OK click.
			Assert.Equal("ERROR_SEVERITY_INFO: Changes saved for tier - T1", m_aHeard[m_aHeard.Count - 2]);
			Assert.Equal("click cancel=False", m_aHeard.Last());
			// Cancel after the save only adds its own click message.
			Ui.Click(oControl, "buttonCancel");
			Assert.Equal("click cancel=True", m_aHeard.Last());
			// A sink with no handlers: OK saves and raises nothing.
			oControl.AddEventSink(null);
			Ui.Click(oControl, "buttonOK");
		}

		[Fact]
		public void TierRegimesControlAssociatesCreatesEditsDisassociatesAndDeletes()
		{
			TierRegimesControl oControl = new TierRegimesControl();
			oControl.TierID("T3");
			oControl.initialiseGUI();
			m_aWindows.Add(Ui.Host(oControl));
			DataGrid oGrid = Ui.Get<DataGrid>(oControl, "dataGridTierPrices");

			string[] aOffered = null;
			Ui.OnDialog<FormSelectRegimeToAdd>(oForm =>
			{
				ListBox oList = Ui.Get<ListBox>(oForm, "listBoxEntries");
				aOffered = oList.Items.Cast<string>().ToArray();
				oList.SelectedItem = "OffPeak";
				Ui.Click(oForm, "buttonOK");
			});
			Ui.Click(oControl, "menuItemAdd");
			// Peak is already on T3, so it is left out, and six regimes are offered.
			Assert.DoesNotContain("Peak", aOffered);
			Assert.Equal(6, aOffered.Length);
			AnswerRegimeDialog("Shoulder", "buttonOK");
			Ui.Click(oControl, "menuItemCreate");
			// The associated and the created regimes follow the existing Peak, in that order.
			Assert.Equal(new[] { "Peak", "OffPeak", "Shoulder" }, Grid(oGrid, 0));
			oGrid.CurrentRowIndex = 2;
			AnswerRegimeDialog("Eve's", "buttonOK");
			Ui.Click(oControl, "menuItemEdit");
			// A parent whose own parent is gone stays; one whose parents run in a loop is dropped.
			TariffData oData = Ui.Get<TariffData>(oControl, "td");
			Func<string, TariffData.tblRegimesRow> fRegime = sID => (TariffData.tblRegimesRow)oData.tblRegimes.Select("RegimeID='" + sID + "'")[0];
			// Quotes are doubled for Select. The parent chain runs Eve's, Weekend, Gone, and ends
			// at a regime that does not exist.
			fRegime("Eve''s").ParentRegime = "Weekend";
			fRegime("Weekend").ParentRegime = "Gone";
			AnswerRegimeDialog("Eve's", "buttonOK");
			Ui.Click(oControl, "menuItemEdit");
			Assert.Equal("Weekend", fRegime("Eve''s").ParentRegime);
			fRegime("Christmas").ParentRegime = "Weekend";
			fRegime("Weekend").ParentRegime = "Christmas";
			// Here the parents Christmas and Weekend point at each other. The message box that
			// follows is answered by closing it, and Eve's parent becomes none.
			AnswerRegimeDialog("Eve's", "buttonOK", () => Ui.OnDialog<Form>(oBox => oBox.Close()));
			Ui.Click(oControl, "menuItemEdit");
			Assert.Equal("none", fRegime("Eve''s").ParentRegime);
			oGrid.CurrentRowIndex = 0;
			// Removing Peak leaves OffPeak first. Deleting Eve's then drops both its row and the
			// regime itself, which the saved tables confirm.
			Ui.Click(oControl, "menuItemRemove");
			Assert.Equal(new[] { "OffPeak", "Eve's" }, Grid(oGrid, 0));
			oGrid.CurrentRowIndex = 1;
			Ui.Click(oControl, "menuItemDelete");
			Assert.Equal(new[] { "OffPeak" }, Grid(oGrid, 0));
			// Apply saves, and OffPeak ends as T3's only price, at precedence 1.
			Ui.Click(oControl, "buttonApply");

			TariffData oSaved = m_oDatabase.Load();
			TariffData.tblTierPricesRow[] aPrices = (TariffData.tblTierPricesRow[])oSaved.tblTierPrices.Select("TierID='T3'");
			Assert.Equal("T3.OffPeak", aPrices.Single().ID);
			Assert.Equal(1, aPrices.Single().Precedence);
			Assert.Single(oSaved.tblTierPriceRegime.Select("TierID='T3'"));
			Assert.Empty(oSaved.tblRegimes.Select("RegimeID IN ('Shoulder', 'Eve''s')"));
		}

		[Fact]
		public void TestOpensTheGapCheckerOnTheTier()
		{
			TierRegimesControl oControl = new TierRegimesControl();
			oControl.TierID("T1");
			oControl.initialiseGUI();
			m_aWindows.Add(Ui.Host(oControl));
			string sCovered = null, sGap = null;
			string[] aBreakdown = null, aWarnings = null;
			// Queued before buttonTest. The form runs its check twice, first for T1 and then with
			// TierID set to T3, and is closed from inside the answer.
			Ui.OnDialog<FormGapChecker>(oForm =>
			{
				// Monday 17:00 to 21:00: Peak at 20 then OffPeak at 10.
				Ui.Get<DateTimePicker>(oForm, "dateTimePickerStart").Value = new DateTime(2026, 12, 14, 17, 0, 0);
				Ui.Get<DateTimePicker>(oForm, "dateTimePickerEnd").Value = new DateTime(2026, 12, 14, 21, 0, 0);
				Ui.Click(oForm, "buttonCheck");
				sCovered = Ui.Get<Label>(oForm, "labelResult").Text;
				aBreakdown = Ui.Get<ListBox>(oForm, "listBoxDetails").Items.Cast<string>().ToArray();
				// T3 has Peak alone, so 19:00 to 21:00 is not covered.
				oForm.TierID = "T3";
				Ui.Click(oForm, "buttonCheck");
				sGap = Ui.Get<Label>(oForm, "labelResult").Text;
				aWarnings = Ui.Get<ListBox>(oForm, "listBoxDetails").Items.Cast<string>().ToArray();
				oForm.Close();
			});
			Ui.Click(oControl, "buttonTest");

			// 15 is the mean of two hours at 20 and two hours at 10.
			Assert.Equal("Average price: 15", sCovered);
			Assert.Equal(new[] { "2026-12-14 17:00 to 2026-12-14 19:00   20 per hour", "2026-12-14 19:00 to 2026-12-14 21:00   10 per hour" }, aBreakdown);
			Assert.StartsWith("No price", sGap);
			Assert.Contains(aWarnings, sWarning => sWarning.Contains("Time not covered"));
		}

		[Fact]
		public void PeakResetDefinitionLoadsCancelsSavesAndAnswersTheNextReset()
		{
			RegimeDefinition oDefinition = new RegimeDefinition();
			oDefinition.AddEventSink(Ui.Sink(m_aHeard));
			oDefinition.ContractID("C1");
			oDefinition.initialisePeakResetGUI();
			m_aWindows.Add(Ui.Host(oDefinition));
			// C1's seed row is daily at 06:30. Switching to Monthly and then pressing Cancel must
			// leave RecurrencePattern 1 stored.
			Assert.True(Ui.Get<RadioButton>(oDefinition, "radioButtonDaily").Checked);
			Assert.Equal(new DateTime(2020, 1, 1, 6, 30, 0), Ui.Get<DateTimePicker>(oDefinition, "dateTimePickerStart").Value);
			Ui.Get<RadioButton>(oDefinition, "radioButtonMonthly").Checked = true;
			Ui.Click(oDefinition, "buttonCancel");
			Assert.Equal(1, ((TariffData.tblPeakResetRow)m_oDatabase.Load().tblPeakReset.Select("ContractID='C1'")[0]).RecurrencePattern);

			// C2 has no peak reset yet; it gets one on Wednesdays at 23:00.
			oDefinition = new RegimeDefinition();
			oDefinition.AddEventSink(Ui.Sink(m_aHeard));
			oDefinition.ContractID("C2");
			oDefinition.initialisePeakResetGUI();
			m_aWindows.Add(Ui.Host(oDefinition));
			Ui.Get<DateTimePicker>(oDefinition, "dateTimePickerStart").Value = new DateTime(2026, 1, 1, 23, 0, 0);
			Ui.Get<RadioButton>(oDefinition, "radioButtonWeekly").Checked = true;
			Ui.Get<CheckBox>(oDefinition, "checkBoxWednesday").Checked = true;
			Ui.Click(oDefinition, "buttonOK");

			// The expected next reset is the first Wednesday at 23:00 not before now, found by
			// stepping a day at a time from today. On a Wednesday after 23:00, for example, it is
			// the following Wednesday.
			DateTime dtNext = DateTime.Today.AddHours(23);
			while (dtNext.DayOfWeek != DayOfWeek.Wednesday || dtNext < DateTime.Now)
				dtNext = dtNext.AddDays(1);
			Assert.Equal(dtNext, oDefinition.getPeakTime());
			TariffData.tblPeakResetRow oSaved = (TariffData.tblPeakResetRow)m_oDatabase.Load().tblPeakReset.Select("ContractID='C2'")[0];
			Assert.Equal(new DateTime(2026, 1, 1, 23, 0, 0), oSaved.ResetDate);
			// Weekly is saved as pattern 2, and Wednesday as day 4.
			Assert.Equal(2, oSaved.RecurrencePattern);
			Assert.Equal(4, oSaved.NumericDay);
			// The C1 Cancel message comes first, because both definitions report into the same
			// m_aHeard.
			Assert.Equal(new[] { "click cancel=True", "ERROR_SEVERITY_INFO: Peak reset saved for contract - C2", "click cancel=False" }, m_aHeard);
		}
	}
}
