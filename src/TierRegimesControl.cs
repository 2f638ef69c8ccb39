/*
 * A Windows Forms user control, exposed to COM, shows the regimes linked to one tier and edits
 * them in a TariffData dataset through its tblTierPrices, tblRegimes and tblTierPriceRegime
 * tables. A host sets the tier with TierID, may pass in a TariffData through Tariff_Data, may
 * register an event sink, and then calls initialiseGUI. initialiseGUI connects a RegimeFunctions,
 * builds the five-column m_dataTable and calls displayGUI. Each handler changes rows in td first
 * and then calls displayGUI, which rebuilds m_dataTable from td and rebinds the grid. Legend and
 * price are typed into a floating text box laid over the current cell, while Apply and OK hand td
 * back to RegimeFunctions for saving.
 */
using System;
using System.Drawing;
using System.Text;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

using BelneLia.ATUDataManager;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading;

namespace BelneLia.AURegimePricing
{
	/// <summary>
	/// With ClassInterfaceType.None no class interface is generated, so COM clients reach this
	/// control only through the interfaces it implements, such as ITierRegimesControl.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("12E6EAB9-AB8A-46C4-B477-9644791544D4")]
	[ProgId("BelneLia.AURegimePricing.TierRegimesControl")]
	public class TierRegimesControl : System.Windows.Forms.UserControl, ITierRegimesControl
	{
		/// <summary>
		/// ConnectionString joins this prefix, ProductAttributes.sProductVersion and ATDBKEY into
		/// the registry key that holds the TariffProvider and TariffData values.
		/// </summary>
		private const string ATUTILTYKEY = "Software\\Belnelia\\Aspen Utilities\\";
		// temporary until later versions of installshield are used.
		private const string ATDBKEY = "\\Databases"; // temporary until later versions of installshield are used.
		/// <summary>
		/// getArrayAvailableRegimes writes this placeholder in place of a regime the tier already
		/// uses, so the returned array keeps one slot for each regime.
		/// </summary>
		private const string BLANK_REGIME_ID = "-99999999.000000001";

		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.DataGrid dataGridTierPrices;
		private System.Windows.Forms.Button buttonPrecedenceUp;
		private System.Windows.Forms.Button buttonPrecedenceDown;
		private System.Windows.Forms.Label labelPrecedence;
		private System.Windows.Forms.Button buttonApply;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.Data.SqlClient.SqlConnection m_oTariffConnection;
		/// <summary>
		/// Created in initialiseGUI; Apply and OK save through it, and buttonTest_Click hands the
		/// same instance to FormGapChecker.
		/// </summary>
		private RegimeFunctions oRGFuncs;
		/// <summary>
		/// Must be set through TierID before initialiseGUI. Tier price IDs take the form tier ID, a
		/// dot, then regime ID, and most filters below rebuild that form.
		/// </summary>
		private string m_sTierID;
		/// <summary>
		/// Holds either the dataset passed in through Tariff_Data or the one loaded from the
		/// repository; every edit in this control goes into its rows.
		/// </summary>
		private BelneLia.ATUDataManager.TariffData td;
		/// <summary>
		/// This tier's price rows sorted by Precedence, refreshed on each displayGUI.
		/// </summary>
		private BelneLia.ATUDataManager.TariffData.tblTierPricesRow[] oTierPrices;
		/// <summary>
		/// A display copy of td for the grid. Its columns stay read-only, except for the brief
		/// moment in which textBoxGridEdit_Leave writes an edited value through the grid.
		/// </summary>
		private System.Data.DataTable m_dataTable;
		private System.Windows.Forms.Button buttonUndo;
		private System.Windows.Forms.MenuItem menuItemEdit;
		private System.Windows.Forms.MenuItem menuItemAdd;
		private System.Windows.Forms.MenuItem menuItemCreate;
		private System.Windows.Forms.MenuItem menuItemRemove;
		private System.Windows.Forms.MenuItem menuItemDelete;
		private System.Windows.Forms.ContextMenu rmbMenu;
		/// <summary>
		/// NumbersOnly lets the price box take one of this character; Convert.ToChar throws unless
		/// the culture's separator is exactly one character.
		/// </summary>
		private char decimalSeparator;

		/// <summary>
		/// The cell the floating text box is editing, set by dataGridTierPrices_CurrentCellChanged
		/// only for the Legend and Price columns.
		/// </summary>
		private DataGridCell EditCell;
		private EditTextBox textBoxGridEdit;
		/// <summary>
		/// Stays null until AddEventSink is called, so every message and button event below is sent
		/// only after a null check.
		/// </summary>
		private RegimeEditorEvent eventSrc;
		
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Button buttonTest;
		/// <summary>
		/// The Tariff_Data setter sets this flag. It chooses which Connect overload runs and
		/// whether OK writes td through RegimeFunctions.
		/// </summary>
		private bool m_bDataSentIn;

		public TierRegimesControl()
		{
			InitializeComponent();
			m_bDataSentIn = false;
			decimalSeparator = Convert.ToChar(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Designer layout. initialiseGUI later replaces the title text, displayGUI hides the edit
		/// box, and rmbMenu is attached as the grid's right-click menu.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TierRegimesControl));
			this.labelTitle = new System.Windows.Forms.Label();
			this.dataGridTierPrices = new System.Windows.Forms.DataGrid();
			this.rmbMenu = new System.Windows.Forms.ContextMenu();
			this.menuItemEdit = new System.Windows.Forms.MenuItem();
			this.menuItemAdd = new System.Windows.Forms.MenuItem();
			this.menuItemCreate = new System.Windows.Forms.MenuItem();
			this.menuItemRemove = new System.Windows.Forms.MenuItem();
			this.menuItemDelete = new System.Windows.Forms.MenuItem();
			this.buttonPrecedenceUp = new System.Windows.Forms.Button();
			this.buttonPrecedenceDown = new System.Windows.Forms.Button();
			this.labelPrecedence = new System.Windows.Forms.Label();
			this.buttonApply = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonUndo = new System.Windows.Forms.Button();
			this.textBoxGridEdit = new EditTextBox();
			this.buttonTest = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.dataGridTierPrices)).BeginInit();
			this.SuspendLayout();
			// 
			// labelTitle
			// 
			this.labelTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.labelTitle.Location = new System.Drawing.Point(8, -4);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new System.Drawing.Size(440, 23);
			this.labelTitle.TabIndex = 0;
			this.labelTitle.Text = "Regimes for Tier - APOWER1";
			this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// dataGridTierPrices
			// 
			this.dataGridTierPrices.AllowNavigation = false;
			this.dataGridTierPrices.AllowSorting = false;
			this.dataGridTierPrices.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.dataGridTierPrices.ContextMenu = this.rmbMenu;
			this.dataGridTierPrices.DataMember = "";
			this.dataGridTierPrices.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGridTierPrices.Location = new System.Drawing.Point(8, 16);
			this.dataGridTierPrices.Name = "dataGridTierPrices";
			this.dataGridTierPrices.Size = new System.Drawing.Size(446, 216);
			this.dataGridTierPrices.TabIndex = 1;
			this.dataGridTierPrices.CurrentCellChanged += new System.EventHandler(this.dataGridTierPrices_CurrentCellChanged);
			this.dataGridTierPrices.MouseDown += new System.Windows.Forms.MouseEventHandler(this.dataGridTierPrices_MouseDown);
			this.dataGridTierPrices.Scroll += new System.EventHandler(this.dataGridTierPrices_Scroll);
			// 
			// rmbMenu
			// 
			this.rmbMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.menuItemEdit,
																					this.menuItemAdd,
																					this.menuItemCreate,
																					this.menuItemRemove,
																					this.menuItemDelete});
			this.rmbMenu.Popup += new System.EventHandler(this.rmbMenu_Popup);
			// 
			// menuItemEdit
			// 
			this.menuItemEdit.Index = 0;
			this.menuItemEdit.Text = "Edit";
			this.menuItemEdit.Click += new System.EventHandler(this.menuItemEdit_Click);
			// 
			// menuItemAdd
			// 
			this.menuItemAdd.Index = 1;
			this.menuItemAdd.Text = "Associate";
			this.menuItemAdd.Click += new System.EventHandler(this.menuItemAdd_Click);
			// 
			// menuItemCreate
			// 
			this.menuItemCreate.Index = 2;
			this.menuItemCreate.Text = "Create";
			this.menuItemCreate.Click += new System.EventHandler(this.menuItemCreate_Click);
			// 
			// menuItemRemove
			// 
			this.menuItemRemove.Index = 3;
			this.menuItemRemove.Text = "Disassociate";
			this.menuItemRemove.Click += new System.EventHandler(this.menuItemRemove_Click);
			// 
			// menuItemDelete
			// 
			this.menuItemDelete.Index = 4;
			this.menuItemDelete.Text = "Delete";
			this.menuItemDelete.Click += new System.EventHandler(this.menuItemDelete_Click);
			// 
			// buttonPrecedenceUp
			// 
			this.buttonPrecedenceUp.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.buttonPrecedenceUp.Image = ((System.Drawing.Image)(resources.GetObject("buttonPrecedenceUp.Image")));
			this.buttonPrecedenceUp.Location = new System.Drawing.Point(475, 80);
			this.buttonPrecedenceUp.Name = "buttonPrecedenceUp";
			this.buttonPrecedenceUp.Size = new System.Drawing.Size(24, 24);
			this.buttonPrecedenceUp.TabIndex = 2;
			this.buttonPrecedenceUp.Click += new System.EventHandler(this.buttonPrecedenceUp_Click);
			// 
			// buttonPrecedenceDown
			// 
			this.buttonPrecedenceDown.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.buttonPrecedenceDown.Image = ((System.Drawing.Image)(resources.GetObject("buttonPrecedenceDown.Image")));
			this.buttonPrecedenceDown.Location = new System.Drawing.Point(475, 136);
			this.buttonPrecedenceDown.Name = "buttonPrecedenceDown";
			this.buttonPrecedenceDown.Size = new System.Drawing.Size(24, 24);
			this.buttonPrecedenceDown.TabIndex = 3;
			this.buttonPrecedenceDown.Click += new System.EventHandler(this.buttonPrecedenceDown_Click);
			// 
			// labelPrecedence
			// 
			this.labelPrecedence.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.labelPrecedence.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelPrecedence.Location = new System.Drawing.Point(452, 112);
			this.labelPrecedence.Name = "labelPrecedence";
			this.labelPrecedence.Size = new System.Drawing.Size(100, 23);
			this.labelPrecedence.TabIndex = 4;
			this.labelPrecedence.Text = "Precedence";
			// 
			// buttonApply
			// 
			this.buttonApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonApply.Location = new System.Drawing.Point(328, 248);
			this.buttonApply.Name = "buttonApply";
			this.buttonApply.Size = new System.Drawing.Size(56, 23);
			this.buttonApply.TabIndex = 8;
			this.buttonApply.Text = "Apply";
			this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
			// 
			// buttonOK
			// 
			this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonOK.Location = new System.Drawing.Point(392, 248);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(56, 23);
			this.buttonOK.TabIndex = 9;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonCancel.Location = new System.Drawing.Point(456, 248);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(56, 23);
			this.buttonCancel.TabIndex = 10;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// buttonUndo
			// 
			this.buttonUndo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonUndo.Location = new System.Drawing.Point(264, 248);
			this.buttonUndo.Name = "buttonUndo";
			this.buttonUndo.Size = new System.Drawing.Size(56, 23);
			this.buttonUndo.TabIndex = 4;
			this.buttonUndo.Text = "Revert";
			this.buttonUndo.Click += new System.EventHandler(this.buttonUndo_Click);
			// 
			// textBoxGridEdit
			// 
			this.textBoxGridEdit.Location = new System.Drawing.Point(224, 120);
			this.textBoxGridEdit.Name = "textBoxGridEdit";
			this.textBoxGridEdit.Size = new System.Drawing.Size(100, 16);
			this.textBoxGridEdit.TabIndex = 16;
			this.textBoxGridEdit.Leave += new System.EventHandler(this.textBoxGridEdit_Leave);
			this.textBoxGridEdit.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxGridEdit_KeyPress);
			// 
			// buttonTest
			// 
			this.buttonTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonTest.Location = new System.Drawing.Point(202, 248);
			this.buttonTest.Name = "buttonTest";
			this.buttonTest.Size = new System.Drawing.Size(56, 23);
			this.buttonTest.TabIndex = 17;
			this.buttonTest.Text = "Test...";
			this.buttonTest.UseVisualStyleBackColor = true;
			this.buttonTest.Click += new System.EventHandler(this.buttonTest_Click);
			// 
			// TierRegimesControl
			// 
			this.Controls.Add(this.buttonTest);
			this.Controls.Add(this.textBoxGridEdit);
			this.Controls.Add(this.buttonUndo);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonApply);
			this.Controls.Add(this.buttonPrecedenceDown);
			this.Controls.Add(this.buttonPrecedenceUp);
			this.Controls.Add(this.dataGridTierPrices);
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.labelPrecedence);
			this.Name = "TierRegimesControl";
			this.Size = new System.Drawing.Size(520, 280);
			((System.ComponentModel.ISupportInitialize)(this.dataGridTierPrices)).EndInit();
			this.ResumeLayout(false);

		}

		#region ITierRegimes Implementation

		/// <summary>
		/// TierID, and Tariff_Data if it is used, must be set before this call, because both the
		/// connect choice and the title read them here. ConnectionString runs in either mode and
		/// throws when the registry values are missing.
		/// </summary>
		public virtual void initialiseGUI()
		{
			m_oTariffConnection = new System.Data.SqlClient.SqlConnection(ConnectionString(ProductAttributes.sProductVersion, "TariffProvider", "TariffData"));
			oRGFuncs = new RegimeFunctions();

			// The Connect overload that takes the passed-in dataset is chosen here; otherwise
			// RegimeFunctions connects by itself.
			if (m_bDataSentIn == true) {
				oRGFuncs.Connect(td);
			}
			else {
				oRGFuncs.Connect();
			}
			// td is reassigned from getRegimes on both paths, so everything below works on what
			// RegimeFunctions returns.
			td = oRGFuncs.getRegimes();

			this.labelTitle.Text = "Regimes for tier - " + m_sTierID;

			// create datatable to store grids datasource
			m_dataTable = new DataTable();

			// add columns
			m_dataTable.Columns.Add(new DataColumn("RegimeID", typeof(string)));
			// Column positions matter elsewhere: column 0 is read back as the regime ID by every
			// lookup, and 1 (Legend) and 4 (Price) are the columns the edit box opens on.
			m_dataTable.Columns[0].ReadOnly = true;
			m_dataTable.Columns.Add(new DataColumn("Legend", typeof(string)));
			m_dataTable.Columns[1].ReadOnly = true;
			m_dataTable.Columns.Add(new DataColumn("StartTime", typeof(string)));
			m_dataTable.Columns[2].ReadOnly = true;
			m_dataTable.Columns.Add(new DataColumn("EndTime", typeof(string)));
			m_dataTable.Columns[3].ReadOnly = true;
			m_dataTable.Columns.Add(new DataColumn("Price", typeof(double)));
			m_dataTable.Columns[4].ReadOnly = true;

			// The columns must exist before displayGUI adds rows to them.
			displayGUI();

			// Sets the header text and widths of the five columns; every column is read-only, so
			// edits go only through textBoxGridEdit.
			DataGridTableStyle myTableStyle = new DataGridTableStyle();
			myTableStyle.MappingName = "TierPrices";
			DataGridTextBoxColumn myTextColumn = new DataGridTextBoxColumn();
			myTextColumn.HeaderText = "Regime ID";
			myTextColumn.MappingName = "RegimeID";
			myTextColumn.Width = 100;
			myTextColumn.ReadOnly = true;
			myTableStyle.GridColumnStyles.Add(myTextColumn);
			myTextColumn = new DataGridTextBoxColumn();
			myTextColumn.HeaderText = "Legend";
			myTextColumn.MappingName = "Legend";
			myTextColumn.Width = 120;
			myTextColumn.ReadOnly = true;
			myTableStyle.GridColumnStyles.Add(myTextColumn);
			myTextColumn = new DataGridTextBoxColumn();
			myTextColumn.HeaderText = "Start time";
			myTextColumn.MappingName = "StartTime";
			myTextColumn.Width = 70;
			myTextColumn.ReadOnly = true;
			myTableStyle.GridColumnStyles.Add(myTextColumn);
			myTextColumn = new DataGridTextBoxColumn();
			myTextColumn.HeaderText = "End time";
			myTextColumn.MappingName = "EndTime";
			myTextColumn.Width = 70;
			myTextColumn.ReadOnly = true;
			myTableStyle.GridColumnStyles.Add(myTextColumn);
			myTextColumn = new DataGridTextBoxColumn();
			myTextColumn.HeaderText = "Price";
			myTextColumn.MappingName = "Price";
			myTextColumn.Width = 50;
			myTextColumn.ReadOnly = true;
			myTableStyle.GridColumnStyles.Add(myTextColumn);
			myTableStyle.AllowSorting = false;
			this.dataGridTierPrices.TableStyles.Add(myTableStyle);

		}

		/// <summary>
		/// A null sink is replaced by a fresh RegimeEditorEvent, so eventSrc is never null after
		/// this call.
		/// </summary>
		public virtual void AddEventSink(RegimeEditorEvent eventSink)
		{
			if (eventSink == null) 
				eventSink = new RegimeEditorEvent();
			this.eventSrc = eventSink;
		}

		public virtual void TierID(string sTierID)
		{
			m_sTierID = sTierID;
		}

		///
		///<summary>Used to 'pass-in' a TariffData object to the control so that it has access to queriable 
		///regime data in memory without having to connect to a database. This affects oRGFuncs.getRegimes
		///which has been set-up not to overwrite the Tariff_Data passed in to the control. This feature
		///is present for Simsuite2006 integration. If 'Tariff_Data' is not set using this property, the
		///component will automatically connect to a central regime pricing repository.</summary>
		/// 
		public BelneLia.ATUDataManager.TariffData Tariff_Data
		{
			get 
			{
				return td;
			}
			set
			{
				// flag used in initialiseGUI to indicate how oRGFuncs should connect to regime pricing repository
				m_bDataSentIn = true;

				// TariffData object passed-in by user.
				td = value;
			}
		}


		#endregion

		/// <summary>
		/// Rebuilds the grid from td. Because the grid is rebound, its current cell resets, and
		/// callers save CurrentRowIndex first and restore it afterwards.
		/// </summary>
		private void displayGUI()
		{
			this.textBoxGridEdit.Visible = false;

			// Select with a sort string returns only current rows, so rows marked by Delete drop
			// out, and ascending Precedence fixes the grid order.
			oTierPrices = (BelneLia.ATUDataManager.TariffData.tblTierPricesRow[]) (
				td.tblTierPrices.Select("TierID='" + m_sTierID + "'", "Precedence"));

			// The grid lets go of the old view first: Mono's DataGrid, still bound, fails on the rows
			// added below and then ignores every later change of its current cell.
			dataGridTierPrices.DataSource = null;
			// The rows are cleared but the columns set up in initialiseGUI stay.
			m_dataTable.Rows.Clear();

			foreach (BelneLia.ATUDataManager.TariffData.tblTierPricesRow tpRow in oTierPrices) 
			{
				// The regime ID is everything after the first dot, so an ID of T1.Peak gives Peak;
				// an ID with no dot gives an IndexOf of -1, so the whole ID is kept.
				string sRegimeID = tpRow.ID.Substring(tpRow.ID.IndexOf(".")+1);

				BelneLia.ATUDataManager.TariffData.tblRegimesRow[] oRegimes = (BelneLia.ATUDataManager.TariffData.tblRegimesRow[])
					(this.td.tblRegimes.Select("RegimeID = '" + sRegimeID.Replace("'", "''") + "'"));

				// A tier price whose regime is missing from tblRegimes is skipped, so the grid can
				// show fewer rows than oTierPrices holds.
				if (oRegimes.Length != 0)
				{
					BelneLia.ATUDataManager.TariffData.tblRegimesRow oRegime = oRegimes[0];
				
					DataRow dr = m_dataTable.NewRow();
					dr[0] = sRegimeID;
					dr[1] = tpRow.Legend;
					dr[2] = oRegime.StartDateTime;
					dr[3] = oRegime.EndDateTime;
					dr[4] = tpRow.Price;

					m_dataTable.Rows.Add(dr);
				}
			}
			// A new DataView is made each time, with adding and deleting off, so grid row n is
			// always the n-th price row in precedence order.
			DataView dataView = new DataView(m_dataTable);
			dataGridTierPrices.DataSource = dataView;
			dataView.AllowNew = false;
			dataView.AllowDelete = false;
			dataGridTierPrices.PreferredRowHeight = 21;			
		}

		/// <summary>
		/// Looks in HKEY_CURRENT_USER first and falls back to HKEY_LOCAL_MACHINE when that key is
		/// missing or either value is empty. The key path comes from
		/// ProductAttributes.sProductVersion, and the result holds only the data path.
		/// </summary>
		private string ConnectionString(string sProductVersion, string ProviderValue, string DataValue)
		{
			string DataPath = "";
			string ProviderInfo = "";
			string sKey = ATUTILTYKEY + ProductAttributes.sProductVersion + ATDBKEY;

			RegistryKey oRegKey = Registry.CurrentUser.OpenSubKey(sKey);
			if (oRegKey == null) 
			{
				oRegKey = Registry.LocalMachine.OpenSubKey(sKey);
				if (oRegKey != null) 
				{
					DataPath = (string) oRegKey.GetValue(DataValue);
					ProviderInfo = (string) oRegKey.GetValue(ProviderValue);
				}
			} 
			else 
			{
				DataPath = (string) oRegKey.GetValue(DataValue);
				ProviderInfo = (string) oRegKey.GetValue(ProviderValue);
				// work around to avoid getting stale data from previous installs remaining in HKEY_CURRENT_USER 
				if (DataPath == null || DataPath.Length == 0 || ProviderInfo == null || ProviderInfo.Length == 0) 
				{
					// The current-user handle is closed before the variable is pointed at the
					// local-machine key, which is closed at the end.
					oRegKey.Close();
					oRegKey = Registry.LocalMachine.OpenSubKey(sKey);
					if (oRegKey != null) 
					{
						DataPath = (string) oRegKey.GetValue(DataValue);
						ProviderInfo = (string) oRegKey.GetValue(ProviderValue);
					}
				}
			}
			if (oRegKey != null)
				oRegKey.Close();

			// Both values must be present, even though only DataPath goes into the string, or the
			// connection cannot be built.
			if (DataPath == null || DataPath.Length == 0 || ProviderInfo == null || ProviderInfo.Length == 0) 
			{
				throw new Exception("Missing registry key - unable to connect to " + DataValue + ".");
			}

			return "Data Source=" + DataPath;
		}

		/// <summary>
		/// Returns one entry for each regime in tblRegimes. For example, with regimes A, B and C,
		/// where tier T1 already has T1.B, false gives A, the placeholder and C, while true gives
		/// A, B and C.
		/// </summary>
		private string[] getArrayAvailableRegimes(bool bIncludeAllRegimes)
		{
			// bIncludeAllRegimes is used in Test regimes screen - need all regimes including current ones.
			// Normally current tier regimes are not required.
			BelneLia.ATUDataManager.TariffData.tblRegimesRow[] oRegimes = (BelneLia.ATUDataManager.TariffData.tblRegimesRow[])(this.td.tblRegimes.Select());
			string[] sRegimes = new string[oRegimes.Length];
			int nRow = 0;
			foreach (BelneLia.ATUDataManager.TariffData.tblRegimesRow oRegime in oRegimes)
			{
				BelneLia.ATUDataManager.TariffData.tblTierPricesRow[] oTPRows = (BelneLia.ATUDataManager.TariffData.tblTierPricesRow[])
					(this.td.tblTierPrices.Select("ID = '" + m_sTierID + "." + oRegime.RegimeID.Replace("'", "''") + "'"));
				if (oTPRows.Length != 0)
				{
					BelneLia.ATUDataManager.TariffData.tblTierPricesRow oTPRow = oTPRows[0];
					if (oTPRow == null || bIncludeAllRegimes)
					{
						sRegimes[nRow] = oRegime.RegimeID;
					}
					else
					{
						sRegimes[nRow] = BLANK_REGIME_ID;
					}
				}
				else
				{
					sRegimes[nRow] = oRegime.RegimeID;
				}
				nRow++;
			}

			return sRegimes;
		}

		// used when the currently selected tier to Remove-from/Copy was the last one listed and therefore after the regime
		// delete/remove operation has been performed the precedence of the regimes was being left at the higher number.
		// e.g. removing the last item in a grid with precedence 4,3,2,1 will now be left as 3,2,1
		private void SortOutRegimePrecedence()
		{
			BelneLia.ATUDataManager.TariffData.tblTierPricesRow oTPRow;

			// Renumbers Precedence 1 to n in grid order, reading each regime ID from grid column
			// 0. It must run after displayGUI so deleted rows are gone, and each grid row needs a
			// matching tier price row or oTPRows[0] throws.
			for (int x=0; x<this.m_dataTable.Rows.Count; x++) 
			{
				BelneLia.ATUDataManager.TariffData.tblTierPricesRow[] oTPRows
					= (BelneLia.ATUDataManager.TariffData.tblTierPricesRow[])(this.td.tblTierPrices.Select("ID = '" + m_sTierID + "." + this.dataGridTierPrices[x,0].ToString().Replace("'", "''") 
					+ "'"));
				oTPRow = oTPRows[0];
				oTPRow.Precedence = x+1;
			}
		}

		/// <summary>
		/// For example, with A whose parent is B and B whose parent is A, starting from A finds B
		/// in one step and then A, so it returns false. With B and C pointing at each other,
		/// starting from A, the step count passes the regime count and it returns false.
		/// </summary>
		private bool validateParentRegimes (BelneLia.ATUDataManager.TariffData.tblRegimesRow oRegime)
		{
			string sThisRegimeID = oRegime.RegimeID;
			string sParentRegimeID;

			// The walk follows ParentRegime links until the "none" sentinel or a parent that is no
			// longer in tblRegimes. It reports false when it comes back to the starting regime, or
			// takes more steps than there are regimes, when the chain runs into a loop of others.
			int nSteps = 0;
			for (sParentRegimeID = oRegime.ParentRegime; sParentRegimeID != "none"; sParentRegimeID = oRegime.ParentRegime)
			{
				BelneLia.ATUDataManager.TariffData.tblRegimesRow[] oParents = (BelneLia.ATUDataManager.TariffData.tblRegimesRow[])
					(this.td.tblRegimes.Select("RegimeID = '" + sParentRegimeID.Replace("'", "''") + "'"));
				if (oParents.Length == 0)
				{
					return true;
				}
				oRegime = oParents[0];
				if (oRegime.RegimeID == sThisRegimeID || ++nSteps > this.td.tblRegimes.Rows.Count)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true to let the key through: digits '0' to '9' (48 to 57), backspace (8), and
		/// one decimal separator. A second separator is refused when the box already holds one, and
		/// any other key, including a minus sign, is refused.
		/// </summary>
		private bool NumbersOnly(char c, System.Windows.Forms.TextBox t)
		{
			int n = (int) c;

			if ((n < 48 || n > 57) && n != 8 && n != decimalSeparator)
			{
				return false;
			}

			if (n == decimalSeparator && t.Text.IndexOf(decimalSeparator.ToString()) != -1)
			{
				return false;
			} 

			return true;
		}

		#region events

		/// <summary>
		/// Saves td whether or not it was passed in. Apply and OK send false with the button event,
		/// and Cancel sends true.
		/// </summary>
		private void buttonApply_Click(object sender, System.EventArgs e)
		{
			oRGFuncs.Regimes = td;
			oRGFuncs.UpdateRegimeValues();
			if (eventSrc != null) 
			{
				eventSrc.FireMessageEvent("Changes saved for tier - " + m_sTierID, RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
				eventSrc.FireButtonClickEvent(false);
			}
		}

		/// <summary>
		/// Cancel leaves td as it is; only the sink is told.
		/// </summary>
		private void buttonCancel_Click(object sender, System.EventArgs e)
		{   
			if (eventSrc != null) 
			{
				eventSrc.FireMessageEvent("Regime editor closed without saving changes for tier - " + this.m_sTierID, RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
				eventSrc.FireButtonClickEvent(true);
			}
		}

		/// <summary>
		/// When the dataset was passed in, OK skips UpdateRegimeValues and the edits stay in the
		/// caller's TariffData.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			if (!(m_bDataSentIn))
			{
				oRGFuncs.Regimes = td;
				oRGFuncs.UpdateRegimeValues();
			}
			if (eventSrc != null) 
			{
				eventSrc.FireMessageEvent("Changes saved for tier - " + this.m_sTierID, RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
				eventSrc.FireButtonClickEvent(false);
			}
		}

		/// <summary>
		/// RejectChanges runs on the whole dataset, so it also drops uncommitted changes to rows of
		/// other tiers and regimes, not only the ones shown.
		/// </summary>
		private void buttonUndo_Click(object sender, System.EventArgs e)
		{
			td.RejectChanges();
			int nRowSelected = this.dataGridTierPrices.CurrentRowIndex;
			this.displayGUI();
			this.dataGridTierPrices.CurrentRowIndex = nRowSelected;
			if (eventSrc != null) 
			{
				eventSrc.FireMessageEvent("Reverting to regime data stored in tariff " 
					+ "database for tier - " + this.m_sTierID, RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
			}
		}

		/// <summary>
		/// Swaps Precedence with the row above, and displayGUI's sort then moves it. For example,
		/// with precedences 1, 2 and 3 and row 2 current, the last two rows swap values 2 and 3.
		/// </summary>
		private void buttonPrecedenceUp_Click(object sender, System.EventArgs e)
		{
			if (this.dataGridTierPrices.CurrentRowIndex > 0)
			{
				DataRow drCurrentRegime = GetDatasetRowFromCurrentGridCell();
				DataRow drPrevRegime = GetDatasetRowFromRowIndex(this.dataGridTierPrices.CurrentRowIndex-1);
				if (drCurrentRegime == null || drPrevRegime == null)
					return;

				int nSwapNum = (int)drPrevRegime["Precedence"];
				drPrevRegime["Precedence"] = drCurrentRegime["Precedence"];
				drCurrentRegime["Precedence"] = nSwapNum;
				int nRowSelected = this.dataGridTierPrices.CurrentRowIndex;
				this.displayGUI();
				// The moved row stays current, one row up.
				this.dataGridTierPrices.CurrentRowIndex = nRowSelected - 1;
			}
		}

		/// <summary>
		/// The row count comes from this tier's tblTierPriceRegime rows, and the current index must
		/// be at most count minus 2 so that a next row exists. With 3 rows, only index 0 or 1 can
		/// move down.
		/// </summary>
		private void buttonPrecedenceDown_Click(object sender, System.EventArgs e)
		{
			BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[] rows = (BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[])
				(this.td.tblTierPriceRegime.Select("TierID = '" + m_sTierID + "'"));
			if (rows.Length-1 >= 1 && this.dataGridTierPrices.CurrentRowIndex <= rows.Length-2)
			{
				DataRow drCurrentRegime = GetDatasetRowFromCurrentGridCell();
				DataRow drNextRegime = GetDatasetRowFromRowIndex(this.dataGridTierPrices.CurrentRowIndex+1);
				if (drCurrentRegime == null || drNextRegime == null)
					return;

				int nSwapNum = (int)drNextRegime["Precedence"];
				drNextRegime["Precedence"] = drCurrentRegime["Precedence"];
				drCurrentRegime["Precedence"] = nSwapNum;
				int nRowSelected = this.dataGridTierPrices.CurrentRowIndex;
				this.displayGUI();
				this.dataGridTierPrices.CurrentRowIndex = nRowSelected + 1;
			}
		}

		private DataRow GetDatasetRowFromCurrentGridCell()
		{
			return GetDatasetRowFromRowIndex(this.dataGridTierPrices.CurrentCell.RowNumber);
		}

		/// <summary>
		/// Returns null when the index is at or past the view's row count, or when no tier price
		/// matches, because indexing the empty Select result throws and the throw is caught.
		/// </summary>
		private DataRow GetDatasetRowFromRowIndex(int nRowNumber)
		{
			DataView dataView = (DataView)this.dataGridTierPrices.DataSource;
			int nVisible = dataView.Count;
			if (nRowNumber < nVisible)
			{
				string sTierRegimeID = this.m_sTierID + "." + (string)this.dataGridTierPrices[nRowNumber,0];
				try
				{
					DataRow[] drResult = this.td.tblTierPrices.Select("ID = '" + sTierRegimeID.Replace("'", "''") + "'");
					return drResult[0];
				} 
				catch (System.Exception)
				{
					return null;
				}
			}
			return null;
		}


		/// <summary>
		/// Cell bounds are relative to the grid, so the grid's Location is added to them to place
		/// the box in this control's coordinates.
		/// </summary>
		private void dataGridTierPrices_CurrentCellChanged(object sender, System.EventArgs e)
		{
			// this makes the 'Edit box' visible only for editable cells
			DataGridCell c = dataGridTierPrices.CurrentCell;
			int col = c.ColumnNumber;

			if (col == 1 || col == 4)
			{
				EditCell = dataGridTierPrices.CurrentCell;
				Rectangle r = dataGridTierPrices.GetCellBounds(EditCell);
				textBoxGridEdit.SetBounds(
					dataGridTierPrices.Location.X + r.X, 
					dataGridTierPrices.Location.Y + r.Y, 
					r.Width, 
					r.Height);

				textBoxGridEdit.Text = dataGridTierPrices[EditCell].ToString();
				textBoxGridEdit.Visible = true;

				textBoxGridEdit.Focus();
				textBoxGridEdit.BringToFront();
				// The whole value is selected so typing replaces it. textBoxGridEdit_Leave also
				// compares this selection with the cell value.
				textBoxGridEdit.Select(0, textBoxGridEdit.Text.Length);
			}
			else
			{
				this.textBoxGridEdit.Visible = false;
			}
		}

		/// <summary>
		/// Makes any mouse press, including a right-click before the menu opens, set a current
		/// cell, which fires CurrentCellChanged. A press outside the cells is matched to a row or
		/// column by hit-testing again at a fixed offset. If that still misses, it falls back to
		/// row 0 or VisibleRowCount and column 0 or VisibleColumnCount, split at the fixed cut-offs
		/// below.
		/// </summary>
		private void dataGridTierPrices_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			DataGrid.HitTestInfo info = this.dataGridTierPrices.HitTest(e.X, e.Y);
			DataGridCell newCell = new DataGridCell(info.Row, info.Column);

			if(info.Column == -1)
			{
				info = this.dataGridTierPrices.HitTest(this.dataGridTierPrices.Left + 1, e.Y);
				if(info.Row != -1)
				{
					newCell.RowNumber = info.Row;
				}
			}
			if (info.Row == -1)
			{
				info = this.dataGridTierPrices.HitTest(e.X, this.dataGridTierPrices.Top + 5);
				if(info.Column != -1)
				{
					newCell.ColumnNumber = info.Column;
				}
			}
			if(newCell.RowNumber == -1)
			{
				if(e.Y < 40)				
				{
					newCell.RowNumber = 0;
				}
				else
				{
					newCell.RowNumber = this.dataGridTierPrices.VisibleRowCount;
				}
			}
			if (newCell.ColumnNumber == -1)
			{
				if(e.X < 37)
				{
					newCell.ColumnNumber = 0;
				}
				else
				{
					newCell.ColumnNumber = this.dataGridTierPrices.VisibleColumnCount;
				}
			}

			this.dataGridTierPrices.CurrentCell = newCell;
		}

		private void dataGridTierPrices_Scroll(object sender, System.EventArgs e)
		{
			if (this.textBoxGridEdit.Visible)
			{
				// bug fix - when the grid is scrolling - this method is called and the grids CurrentCell property could either be
				// valid or invalid so without this switch - it trys to get the GetCellBounds of the CurrentCell
				// but might throw an exception caused by the underlying grid control.
				Rectangle r = dataGridTierPrices.GetCellBounds(dataGridTierPrices.CurrentCell);
				// The edit box is moved with the scrolled cell so it stays on top of it.
				textBoxGridEdit.SetBounds(
					dataGridTierPrices.Location.X + r.X, 
					dataGridTierPrices.Location.Y + r.Y, 
					r.Width, 
					r.Height); 

			}
		}

		/// <summary>
		/// When the selected text still equals the cell value, nothing was edited, so focus is kept
		/// in the box. Otherwise the edit is committed to both the grid and the tier price row.
		/// </summary>
		private void textBoxGridEdit_Leave(object sender, System.EventArgs e)
		{
			// bug fix - i.e. 1.40 cell has focus - drop into textbox - hit f6 to select 1.40 - press delete - leave grid.
			// in this scenario, what happened was i.e. tabbing to the next control has not fired the textbox kepress event
			// and therefore has gained focus without ever having 'No' or 'Cancel' selected.
			if (this.textBoxGridEdit.SelectedText == dataGridTierPrices[EditCell].ToString())
			{
				this.textBoxGridEdit.Focus();
				this.textBoxGridEdit.SelectAll();
			}
			else
			{
				this.textBoxGridEdit.Visible = false;
				BelneLia.ATUDataManager.TariffData.tblTierPricesRow[] rows = (BelneLia.ATUDataManager.TariffData.tblTierPricesRow[])
					(this.td.tblTierPrices.Select("ID = '" + m_sTierID + "."  + this.dataGridTierPrices[EditCell.RowNumber, 0].ToString().Replace("'", "''") + "'"));
				BelneLia.ATUDataManager.TariffData.tblTierPricesRow oTPRow = rows[0];

				switch(EditCell.ColumnNumber)
				{
					case 1:
						// Writing through the grid into a read-only DataColumn would throw, so the
						// column is made writeable only for this one write.
						m_dataTable.Columns[1].ReadOnly = false;
						dataGridTierPrices[EditCell] = this.textBoxGridEdit.Text;
						oTPRow.Legend = this.textBoxGridEdit.Text;
						m_dataTable.Columns[1].ReadOnly = true;
						break;
					case 4:
						// An empty box, or one holding only a separator, is no price: the old one stays.
						double dPrice;
						// The check and the conversion below both parse with the current culture,
						// so they accept the same text.
						if (!Double.TryParse(this.textBoxGridEdit.Text, out dPrice))
							break;
						m_dataTable.Columns[4].ReadOnly = false;
						dataGridTierPrices[EditCell] = this.textBoxGridEdit.Text;
						oTPRow.Price = Convert.ToDouble(this.textBoxGridEdit.Text);
						m_dataTable.Columns[4].ReadOnly = true;
						break;
				}
			}
		}

		private void textBoxGridEdit_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Tab moves from Price to the first column of the next row and from other columns
			// to the next column. On the last row it commits instead.
			if (e.KeyChar == (char)Keys.Tab)
			{
				if(EditCell.ColumnNumber == 4)
					if(this.dataGridTierPrices.CurrentRowIndex != this.dataGridTierPrices.VisibleRowCount -1 )
						dataGridTierPrices.CurrentCell = new DataGridCell(EditCell.RowNumber + 1, 0);
					else
					{	
						// Clearing the selection makes SelectedText differ from the cell value, so
						// the direct call to Leave takes the commit branch instead of holding
						// focus.
						this.textBoxGridEdit.Select(0,0);
						textBoxGridEdit_Leave(this, new System.EventArgs());
					}
				else
					dataGridTierPrices.CurrentCell = new DataGridCell(EditCell.RowNumber, EditCell.ColumnNumber+ 1);
				e.Handled = true;
			}
			else if(e.KeyChar == (char)Keys.Enter)
			{
				// Enter moves down the same column, and on the last row it commits as Tab does.
				if(this.dataGridTierPrices.CurrentRowIndex != this.dataGridTierPrices.VisibleRowCount -1 )
					dataGridTierPrices.CurrentCell = new DataGridCell(EditCell.RowNumber + 1, EditCell.ColumnNumber);
				else
				{	
					this.textBoxGridEdit.Select(0,0);
					textBoxGridEdit_Leave(this, new System.EventArgs());
				}
			}
			// bug fix - user drops into textbox - presses delete - swtich focus to grid - doesn't save. problem was that the currentCell of the grid
			// is set after the text box has focus, however even though the textBox is visible the grids currentCell property might be '-1,-1' so this check
			// handles that possibility.
			else if (this.dataGridTierPrices.CurrentCell.ColumnNumber == 4)
			{
				// The key filter applies only in the Price column; Legend takes any key.
				e.Handled = !NumbersOnly(e.KeyChar, (System.Windows.Forms.TextBox)sender);
			}
		}

		/// <summary>
		/// Opens the regime row itself in FormTestNewRegimeDef, so the dialog's edits land directly
		/// in td.
		/// </summary>
		private void menuItemEdit_Click(object sender, System.EventArgs e)
		{
			if (this.dataGridTierPrices.VisibleRowCount == 0) return;
			string sRegimeID = this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0].ToString();
			BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[] oTPRRows =
				(BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[])
				(this.td.tblTierPriceRegime.Select("RegimeID='" + sRegimeID.Replace("'", "''") + "'"));
			BelneLia.ATUDataManager.TariffData.tblRegimesRow[] oRegimes = (BelneLia.ATUDataManager.TariffData.tblRegimesRow[])
				(this.td.tblRegimes.Select("RegimeID = '" + sRegimeID.Replace("'", "''") + "'"));
			// oRegimes[0] throws when the grid's regime ID has no row in tblRegimes.
			BelneLia.ATUDataManager.TariffData.tblRegimesRow oRegime = oRegimes[0];
			FormTestNewRegimeDef f = new FormTestNewRegimeDef();
			f.DisplayRegime = oRegime;
			f.regimes = this.getArrayAvailableRegimes(true);
			f.ShowDialog(this);
			if(f.DialogResult == DialogResult.OK)
			{
				// More than one link row means other tiers share this regime; answering No puts
				// the ID back on the regime and its link rows and reverts the regime row.
				if (oTPRRows.Length > 1)
				{
					if(MessageBox.Show(this,"This regime has other tiers associated with it, do you still want to save any changes made?", "Regime Pricing", MessageBoxButtons.YesNo) 
						== DialogResult.No)
					{
						oRegime.RegimeID = sRegimeID;//this rejects the name change if that is was changed
 						foreach (BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow oTPRRow in oTPRRows)
						{
							oTPRRow.RegimeID = sRegimeID;//this rejects the name change if that is was changed
						}
						// RejectChanges returns the row to its original values, which also undoes
						// any other field changed in the dialog.
						oRegime.RejectChanges();
						return;
					}
				}

				//test for circular dependency in parent child regimes.
				if (!(this.validateParentRegimes (oRegime)))
				{
					MessageBox.Show(this, "The parent regime selected could not be saved as it would create circular dependencies.");
					// The parent is reset to the "none" sentinel that validateParentRegimes stops
					// on, and the rest of the edit is kept.
					oRegime.ParentRegime = "none";
				}

				oRegime = f.DisplayRegime;
				if (!(oRegime.RegimeID.Equals(sRegimeID)))
				{
					//if regime name has been changed then the key has either to be changed  or replaced  
					//Decision taken to replace af key rather than change because the application does not take responsibility for the
					//surrogate key being independent, it is a business key that coincidentially shares
					//characteristics with them - so it could change.
					foreach (BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow oTPRRow in oTPRRows)
					{
						oTPRRow.RegimeID = oRegime.RegimeID;
						BelneLia.ATUDataManager.TariffData.tblTierPricesRow[] tptNew = (BelneLia.ATUDataManager.TariffData.tblTierPricesRow[])
							(this.td.tblTierPrices.Select("ID = '" + oTPRRow.ID.Replace("'", "''") + "'"));
						BelneLia.ATUDataManager.TariffData.tblTierPricesRow oTPNew = tptNew[0];
						// Keeps the tier prefix up to and including the first dot and appends the
						// new regime ID, so T1.Old becomes T1.New. The link row's ID and
						// TierPriceID then follow it.
						oTPNew.ID = oTPNew.ID.Substring(0, oTPRRow.ID.IndexOf(".") + 1) + oRegime.RegimeID;
						oTPRRow.TierPriceID = oTPNew.ID;
						oTPRRow.ID = oTPNew.ID;
					}
				}
				int nRowSelected = this.dataGridTierPrices.CurrentRowIndex;

				this.displayGUI();
				// displayGUI resets the selection, so the row index saved above is restored.
				this.dataGridTierPrices.CurrentRowIndex = nRowSelected;
			}
		}

		/// <summary>
		/// Offers only regimes the tier lacks; already linked ones come as the placeholder. A
		/// non-null choice adds a tier price row and a link row that share the ID tier ID, dot,
		/// regime ID.
		/// </summary>
		private void menuItemAdd_Click(object sender, System.EventArgs e)
		{
			FormSelectRegimeToAdd f = new FormSelectRegimeToAdd();
			f.Regimes = this.getArrayAvailableRegimes(false);
			f.InitialiseDisplay();
			f.ShowDialog(this);
			if(f.SelectedRegime != null)
			{
				// Rows.Count + 1 carries on the 1 to n numbering that SortOutRegimePrecedence
				// keeps.
				this.td.tblTierPrices.AddtblTierPricesRow(
					this.m_sTierID + "." + f.SelectedRegime, this.m_sTierID, this.m_dataTable.Rows.Count + 1, 0, f.SelectedRegime + " for tier - " + m_sTierID);

				this.td.tblTierPriceRegime.AddtblTierPriceRegimeRow(this.m_sTierID + "." + f.SelectedRegime, this.m_sTierID, f.SelectedRegime, this.m_sTierID + "." + f.SelectedRegime);

				this.displayGUI();
				// The new row is the last one in precedence order, so it is selected.
				dataGridTierPrices.CurrentRowIndex = this.m_dataTable.Rows.Count - 1;
				if (eventSrc != null) 
				{
					eventSrc.FireMessageEvent("Tier - " + m_sTierID + " added to regime - " + f.SelectedRegime,
						RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
				}

			}

		}

		/// <summary>
		/// Looks for a free name. The suffix starts at 3 and is added to the previous name each
		/// time, so the tries go New Regime, New Regime (3), New Regime (3) (4).
		/// </summary>
		private void menuItemCreate_Click(object sender, System.EventArgs e)
		{
			string sNewName = "New Regime";
			int n = 2;
			BelneLia.ATUDataManager.TariffData.tblRegimesRow[] check = (BelneLia.ATUDataManager.TariffData.tblRegimesRow[])(this.td.tblRegimes.Select("RegimeID = '" + sNewName + "'"));

			while (check.Length != 0)
			{
				n++;
				sNewName = sNewName + " (" + n.ToString() + ")";
				check = (BelneLia.ATUDataManager.TariffData.tblRegimesRow[])(this.td.tblRegimes.Select("RegimeID = '" + sNewName + "'"));
			}

			// The regime is added before the dialog opens, so the form edits a real row. If the
			// dialog is cancelled, RejectChanges on this Added row removes it from tblRegimes.
			BelneLia.ATUDataManager.TariffData.tblRegimesRow oRegime = this.td.tblRegimes.AddtblRegimesRow(sNewName, sNewName, System.DateTime.Now, System.DateTime.Now.AddHours(1), 0, 0, "", "", System.DateTime.Today, System.DateTime.Today, "none");

			FormTestNewRegimeDef f = new FormTestNewRegimeDef();
			f.DisplayRegime = oRegime;
			f.regimes = this.getArrayAvailableRegimes(true);
			f.ShowDialog(this);
			if(f.DialogResult == DialogResult.OK)
			{
				oRegime = f.DisplayRegime;
				sNewName = oRegime.RegimeID;
				this.td.tblTierPrices.AddtblTierPricesRow(
					this.m_sTierID + "." + sNewName, this.m_sTierID, this.m_dataTable.Rows.Count + 1, 0, sNewName + " for tierID - " + m_sTierID);
				this.td.tblTierPriceRegime.AddtblTierPriceRegimeRow(this.m_sTierID + "." + sNewName, this.m_sTierID, sNewName, this.m_sTierID + "." + oRegime.RegimeID);

				this.displayGUI();
				dataGridTierPrices.CurrentRowIndex = this.m_dataTable.Rows.Count - 1;
				if (eventSrc != null) 
				{
					eventSrc.FireMessageEvent("Regime - " + oRegime.RegimeID + " was created and had the tier - " + m_sTierID + " associated with it.",
						RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
				}
			}
			else
			{
				oRegime.RejectChanges();
			}
		}

		/// <summary>
		/// Deletes this tier's link row and tier price for the current row. Delete only marks the
		/// rows, so they disappear from displayGUI's Select but are still saved as deletions.
		/// </summary>
		private void menuItemRemove_Click(object sender, System.EventArgs e)
		{
			if (this.dataGridTierPrices.VisibleRowCount == 0) return;
			BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[] rows = (BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[])
				(this.td.tblTierPriceRegime.Select("ID = '" + m_sTierID + "."  + this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0].ToString().Replace("'", "''") + "'"));
			BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow oTPR = rows[0];
			oTPR.Delete();
			BelneLia.ATUDataManager.TariffData.tblTierPricesRow[] rows2 = (BelneLia.ATUDataManager.TariffData.tblTierPricesRow[])
				(this.td.tblTierPrices.Select("ID = '" + m_sTierID + "."  + this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0].ToString().Replace("'", "''") + "'"));
			BelneLia.ATUDataManager.TariffData.tblTierPricesRow oTP = rows2[0];
			oTP.Delete();
			if (eventSrc != null) 
			{
				// The regime ID is read from the grid before displayGUI rebuilds it.
				eventSrc.FireMessageEvent("The tier - " + m_sTierID + " has been removed from the regime - " + this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0] ,
					RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
			}
			this.displayGUI();
			// After the rebuild the remaining rows are renumbered, so 1, 2, 3, 4 with the last
			// removed becomes 1, 2, 3.
			this.SortOutRegimePrecedence();
		}

		/// <summary>
		/// Deletes the regime for every tier, after confirming when more than one tier is linked:
		/// all its link rows, every tier price row for it, then the regime row.
		/// </summary>
		private void menuItemDelete_Click(object sender, System.EventArgs e)
		{
			if (this.dataGridTierPrices.VisibleRowCount == 0) return;
			BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[] rows = (BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[])
				(this.td.tblTierPriceRegime.Select("RegimeID='" + this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0].ToString().Replace("'", "''") + "'"));
			if(rows.Length > 1)
			{
				if (MessageBox.Show(this,"The regime you want to delete has other tiers associated with it, do you still want to delete this regime?", "Regime Pricing", MessageBoxButtons.YesNo) 
					== DialogResult.No)
				{
					return;
				}
			}
			BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[] rowsTPR = (BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow[])
				(this.td.tblTierPriceRegime.Select("RegimeID='" + this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0].ToString().Replace("'", "''") + "'"));
			foreach(BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow oTPRRow in rowsTPR)
			{
				oTPRRow.Delete();
			}
			BelneLia.ATUDataManager.TariffData.tblTierPricesRow[] rowsTP = (BelneLia.ATUDataManager.TariffData.tblTierPricesRow[])
				(this.td.tblTierPrices.Select("ID = TierID + '." + this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0].ToString().Replace("'", "''") + "'"));
			foreach(BelneLia.ATUDataManager.TariffData.tblTierPricesRow oTPRow in rowsTP)
			{
				oTPRow.Delete();
			}
			BelneLia.ATUDataManager.TariffData.tblRegimesRow[] rRows = (BelneLia.ATUDataManager.TariffData.tblRegimesRow[])
				(this.td.tblRegimes.Select("RegimeID = '" + this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0].ToString().Replace("'", "''") + "'"));
			BelneLia.ATUDataManager.TariffData.tblRegimesRow oR = rRows[0];
			oR.Delete();

			if (eventSrc != null) 
			{
				eventSrc.FireMessageEvent("The regime - " + this.dataGridTierPrices[this.dataGridTierPrices.CurrentRowIndex,0] + "has been deleted." ,
					RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
			}
			this.displayGUI();
			this.SortOutRegimePrecedence();
		}

		/// <summary>
		/// Disassociate and Delete are turned off when no row is current; Edit guards itself with
		/// VisibleRowCount.
		/// </summary>
		private void rmbMenu_Popup(object sender, System.EventArgs e)
		{
			if (this.dataGridTierPrices.CurrentRowIndex == -1)
			{
				menuItemDelete.Enabled = false;
				menuItemRemove.Enabled = false;
				menuItemDelete.Enabled = false;
				return;
			}
			else
			{
				menuItemDelete.Enabled = true;
				menuItemRemove.Enabled = true;
				menuItemDelete.Enabled = true;
			}
		}

		#endregion

		#region Registration Methods
		/// <summary>
		/// COM passes the full key path beginning with HKEY_CLASSES_ROOT, and that prefix is
		/// stripped so the key can be opened under Registry.ClassesRoot. The Control, MiscStatus,
		/// CodeBase, Version and TypeLib entries are written there.
		/// </summary>
		[ComRegisterFunction()]
		public static void RegisterClass(string key)
		{
			StringBuilder sb= new StringBuilder( key );
			sb.Replace(@"HKEY_CLASSES_ROOT\","");
			RegistryKey k = Registry.ClassesRoot.OpenSubKey (sb.ToString(),true);
			RegistryKey ctrl = k.CreateSubKey("Control");
			ctrl.Close();
			RegistryKey misc=k.CreateSubKey( "MiscStatus" );
			misc.SetValue("","131457");
			misc.Close();
			RegistryKey serverKey = k.OpenSubKey("InprocServer32", true);
			serverKey.SetValue("CodeBase",System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
			serverKey.Close();
			RegistryKey ver=k.CreateSubKey( "Version" );
			System.Version vCurrent = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			string sVersion = string.Format("{0}.{1}", vCurrent.Major, vCurrent.Minor);
			// A version of 0.0 is replaced with a fixed string.
			if(sVersion == "0.0")
				sVersion = "27.0.0.1";
			ver.SetValue("", sVersion);
			ver.Close();
			RegistryKey typeKey=k.CreateSubKey( "TypeLib" );
			typeKey.SetValue("","{A2924479-7CCF-4448-AFE2-478FDB8B971E}");
			typeKey.Close();
			k.Close();
		}

		/// <summary>
		/// Each delete passes false, so a subkey or value that is already missing does not throw.
		/// </summary>
		[ComUnregisterFunction()]
		public static void UnregisterClass(string key)
		{
			StringBuilder sb= new StringBuilder( key );
			sb.Replace(@"HKEY_CLASSES_ROOT\","");
			RegistryKey k = Registry.ClassesRoot.OpenSubKey (sb.ToString(),true);
			//Remover de la base de registros
			k.DeleteSubKey( "Control", false );
			k.DeleteSubKey( "MiscStatus", false );
			RegistryKey serverKey = k.OpenSubKey("InprocServer32", true);
			serverKey.DeleteValue( "CodeBase", false );
			serverKey.Close();
			k.DeleteSubKey( "TypeLib", false );
			k.DeleteSubKey( "Version", false );
			k.Close();
		}
		#endregion

		/// <summary>
		/// Hands the shared RegimeFunctions and tier ID to FormGapChecker, so initialiseGUI must
		/// have run first.
		/// </summary>
		private void buttonTest_Click(object sender, System.EventArgs e)
		{
			FormGapChecker form = new FormGapChecker();
			form.Regime_Functions = oRGFuncs;
			form.TierID = m_sTierID;
			form.ShowDialog();
		}


	}
}
