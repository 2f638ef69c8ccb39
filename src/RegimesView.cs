using System;
using System.Data;
using System.Text;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using BelneLia.ATUDataManager;
using Microsoft.Win32;	
using tblRegimesRow = BelneLia.ATUDataManager.TariffData.tblRegimesRow;
using tblTierPriceRegimeRow = BelneLia.ATUDataManager.TariffData.tblTierPriceRegimeRow;
using tblTierPricesRow = BelneLia.ATUDataManager.TariffData.tblTierPricesRow;
using TiersRow = BelneLia.ATUDataManager.TariffData.TiersRow;

namespace BelneLia.AURegimePricing
{
	/// <summary>
	/// This GUID is the CLSID whose registry key RegisterClass and UnregisterClass receive.
	/// ClassInterfaceType.None exposes the control to COM only through IRegimesView.
	/// </summary>
	[Guid("1E913268-27D3-4549-844C-023E4523677C")]
	[ClassInterface(ClassInterfaceType.None)]
	[ProgId("BelneLia.AURegimePricing.RegimesView")]
	public class RegimesView : System.Windows.Forms.UserControl, IRegimesView
	{
        #region Designer Stuff
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonOK;
        private RegimeFunctions oRGFuncs;
		private System.Windows.Forms.TreeView treeViewRegimes;
		private RegimeEditorEvent eventSrc;
		private System.Windows.Forms.ImageList ilTreeViewIcons;
		private System.ComponentModel.IContainer components;

        // CONSTANT decalrations for images used in tree view
        // give them numeric values that make sense and coincide
        // with values in treeview object, Images collection
        const string BLANK_REGIME_ID = "-99999999.000000001";
        private bool m_bDataSentIn;
        /// <summary>
        /// These values are indexes into ilTreeViewIcons. The designer loads 26 images, 0 to 25,
        /// and each value must match the position of its picture.
        /// </summary>
        public const int TVIMG_CONTRACT_NRM = 0;
        public const int TVIMG_CONTRACT_SEL = 1;
        public const int TVIMG_CONTRACT_UPDATE_NRM = 2;
        public const int TVIMG_CONTRACT_UPDATE_SEL = 3;
        public const int TVIMG_TIER_NRM = 4;
        public const int TVIMG_TIER_SEL = 5;
        public const int TVIMG_TIERPRICE_NRM = 6;
        public const int TVIMG_TIERPRICE_SEL = 7;
        public const int TVIMG_REGIME_NRM = 8;
        public const int TVIMG_REGIME_SEL = 9;
        public const int TVIMG_FORECAST_NRM = 10;
        public const int TVIMG_FORECAST_SEL = 11;
        public const int TVIMG_FORECAST_UPDATE_SEL = 12;
        public const int TVIMG_FORECAST_UPDATE_NRM = 13;
        public const int TVIMG_CONTRACT_EXC_NRM = 14;
        public const int TVIMG_CONTRACT_EXC_SEL = 15; 
        public const int TVIMG_FORECAST_EXC_NRM = 16;
        public const int TVIMG_FORECAST_EXC_SEL = 17;

        public const int TVIMG_TIER_GREY_NRM = 18;
        public const int TVIMG_TIER_GREY_SEL = 19;
        public const int TVIMG_TIER_SUM_NRM = 20;
        public const int TVIMG_TIER_SUM_SEL = 21;
        public const int TVIMG_TIER_TAKEPAY_NRM= 22;
        public const int TVIMG_TIER_TAKEPAY_SEL= 23;
        public const int TVIMG_TIER_TKPSUM_NRM = 24;
        public const int TVIMG_TIER_TKPSUM_SEL = 25;



		private System.Windows.Forms.ContextMenu rmbMenu;
		private System.Windows.Forms.MenuItem menuItemEdit;
		private System.Windows.Forms.MenuItem menuItemAdd;
		private System.Windows.Forms.MenuItem menuItemCreate;
		private System.Windows.Forms.MenuItem menuItemRemove;
		private System.Windows.Forms.MenuItem menuItemDelete;

        BelneLia.ATUDataManager.TariffData td;
		#endregion
        
        #region .NET methods

        public RegimesView()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
            // By default the control owns its data, so Close saves through oRGFuncs.
            m_bDataSentIn = false;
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

		#region Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RegimesView));
			this.treeViewRegimes = new System.Windows.Forms.TreeView();
			this.rmbMenu = new System.Windows.Forms.ContextMenu();
			this.menuItemEdit = new System.Windows.Forms.MenuItem();
			this.menuItemAdd = new System.Windows.Forms.MenuItem();
			this.menuItemCreate = new System.Windows.Forms.MenuItem();
			this.menuItemRemove = new System.Windows.Forms.MenuItem();
			this.menuItemDelete = new System.Windows.Forms.MenuItem();
			this.ilTreeViewIcons = new System.Windows.Forms.ImageList(this.components);
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// treeViewRegimes
			// 
			this.treeViewRegimes.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			this.treeViewRegimes.ContextMenu = this.rmbMenu;
			this.treeViewRegimes.ImageIndex = 0;
			this.treeViewRegimes.ImageList = this.ilTreeViewIcons;
			this.treeViewRegimes.Location = new System.Drawing.Point(8, 8);
			this.treeViewRegimes.Name = "treeViewRegimes";
			this.treeViewRegimes.SelectedImageIndex = 0;
			this.treeViewRegimes.Size = new System.Drawing.Size(208, 248);
			this.treeViewRegimes.TabIndex = 0;
			this.treeViewRegimes.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewRegimes_MouseDown);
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
			// ilTreeViewIcons
			// 
			this.ilTreeViewIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilTreeViewIcons.ImageStream")));
			this.ilTreeViewIcons.TransparentColor = System.Drawing.Color.Transparent;
			this.ilTreeViewIcons.Images.SetKeyName(0, "");
			this.ilTreeViewIcons.Images.SetKeyName(1, "");
			this.ilTreeViewIcons.Images.SetKeyName(2, "");
			this.ilTreeViewIcons.Images.SetKeyName(3, "");
			this.ilTreeViewIcons.Images.SetKeyName(4, "");
			this.ilTreeViewIcons.Images.SetKeyName(5, "");
			this.ilTreeViewIcons.Images.SetKeyName(6, "");
			this.ilTreeViewIcons.Images.SetKeyName(7, "");
			this.ilTreeViewIcons.Images.SetKeyName(8, "");
			this.ilTreeViewIcons.Images.SetKeyName(9, "");
			this.ilTreeViewIcons.Images.SetKeyName(10, "");
			this.ilTreeViewIcons.Images.SetKeyName(11, "");
			this.ilTreeViewIcons.Images.SetKeyName(12, "");
			this.ilTreeViewIcons.Images.SetKeyName(13, "");
			this.ilTreeViewIcons.Images.SetKeyName(14, "");
			this.ilTreeViewIcons.Images.SetKeyName(15, "");
			this.ilTreeViewIcons.Images.SetKeyName(16, "");
			this.ilTreeViewIcons.Images.SetKeyName(17, "");
			this.ilTreeViewIcons.Images.SetKeyName(18, "");
			this.ilTreeViewIcons.Images.SetKeyName(19, "");
			this.ilTreeViewIcons.Images.SetKeyName(20, "");
			this.ilTreeViewIcons.Images.SetKeyName(21, "");
			this.ilTreeViewIcons.Images.SetKeyName(22, "");
			this.ilTreeViewIcons.Images.SetKeyName(23, "");
			this.ilTreeViewIcons.Images.SetKeyName(24, "");
			this.ilTreeViewIcons.Images.SetKeyName(25, "");
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonCancel.Location = new System.Drawing.Point(60, 262);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 1;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Visible = false;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// buttonOK
			// 
			this.buttonOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.buttonOK.Location = new System.Drawing.Point(141, 262);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "Close";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// RegimesView
			// 
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.treeViewRegimes);
			this.Name = "RegimesView";
			this.Size = new System.Drawing.Size(224, 296);
			this.ResumeLayout(false);

		}
		#endregion
        #endregion

        #region public methods
        /// <summary>
        /// create the tariff data object and load up the current regime models
        /// </summary>
        public void InitialiseDisplay()
        {
            // make the structure we need
            if (oRGFuncs == null)
            {
                // oRGFuncs is created and connected only once. Later calls reuse td and only
                // rebuild the tree.
                oRGFuncs = new RegimeFunctions(ProductAttributes.sProductVersion);

                // If the host set Tariff_Data first, its data is handed to Connect instead of
                // being opened again.
                if (td != null)
                {
                    // we've been passed regimes, so we don't need to open them
                    // and we don't need to worry about closing them
                    oRGFuncs.Connect(td);
                }
                else
                {
                    oRGFuncs.Connect();
                }
                // td is replaced by oRGFuncs.Regimes on both paths, so all later reads go through
                // the connected data.
                td = oRGFuncs.Regimes;
            }

			// just in case...
			treeViewRegimes.Nodes.Clear();
            // select all 
            tblRegimesRow[] trrRows = (tblRegimesRow[])(td.tblRegimes.Select());
            // for each row returned, look for associated tier pricing row
            foreach (tblRegimesRow trCurrentRow in trrRows)
            {
				tblTierPriceRegimeRow[] ttprRows = (tblTierPriceRegimeRow[])td.tblTierPriceRegime.Select("RegimeID='" + trCurrentRow.RegimeID.Replace("'", "''") + "'");
				
				// Tier nodes are built first so that each regime node receives its children in its
				// constructor.
				TreeNode[] tnTierNode = new TreeNode[ttprRows.Length];
				int iNumber=0;
				foreach (tblTierPriceRegimeRow ttprCurrentRow in ttprRows)
				{
					tnTierNode[iNumber] = new TreeNode(ttprCurrentRow.TierID, TVIMG_TIER_NRM, TVIMG_TIER_SEL);
					iNumber++;
				}  

				TreeNode tnRegime = new TreeNode(trCurrentRow.RegimeID, TVIMG_REGIME_NRM, TVIMG_REGIME_SEL, tnTierNode);
				treeViewRegimes.Nodes.Add(tnRegime);
            }

			// now expand all the configurations, so that they're all visible
			// in the display window
			treeViewRegimes.ExpandAll();
        }     
		#endregion

        #region Properties
		/// <summary>
		/// Property to allow the container application to pass a pre-made TariffData object
		/// to the component, instead of making us create a new one. Created after the
		/// call system compoenent did not like the call to Connect, because all the datasets
		/// were still open.
		/// Moral of the tale, can't be using Connect twice in an application
		/// </summary>
        public BelneLia.ATUDataManager.TariffData Tariff_Data
        {
            set
            {
                // record that this has been sent in, so we don't save it, as it'll
                // be the application's change to save or not.
                m_bDataSentIn = true;
                // Setting this after the first InitialiseDisplay replaces td but does not
                // reconnect oRGFuncs, which was already created. It also stops Close from saving.
                td = value;
            }
            get { return td; }
        } 
		#endregion

        #region public methods
        /// <summary>
        /// <para>Description	: Inherited interface method.</para>
        /// <para>Arguments		: None</para>
        /// <para>Return		: None</para>
        /// </summary>
        public virtual void AddEventSink(RegimeEditorEvent eventSink)
        {
			// A null sink is replaced by a fresh RegimeEditorEvent, so eventSrc is non-null after
			// any call. The null checks elsewhere cover the case where this is never called.
			if (eventSink == null)
				eventSink = new RegimeEditorEvent();
			eventSrc = eventSink;
        }
		#endregion

        #region private methods

        /// <summary>
        /// get array of regimes that are still available for assocaiations
        /// </summary>
        /// <param name="bIncludeAllRegimes">true=include regimes even if they're associated already
        /// false=exclude regime that is already marked as associated with a tier</param>
        /// <returns></returns>
        private string[] getArrayAvailableRegimes(bool bIncludeAllRegimes)
        {
            // get all the regime rows
            tblRegimesRow[] trrRows = (tblRegimesRow[])td.tblRegimes.Select();
			// we need this to pass in the strings in the form, so it can display
			// them all to the user
            string[] sRegimes = new string[trrRows.Length];
            // There is one slot per regime, in tblRegimes row order, so the dialog can map a
            // position back to a row.
            int iNumberInTaf = 0;
            foreach (tblRegimesRow trCurrentRow in trrRows)
            {
                // go find out if there are any associated records in the
                // tariff data table
                tblTierPricesRow[] trrAssocRows =
                    (tblTierPricesRow[])td.tblTierPrices.Select("ID LIKE '*." + trCurrentRow.RegimeID.Replace("'", "''") +
                    "'");
                tblTierPricesRow trAssocRegime = null;
                if ((null != trrAssocRows) && (trrAssocRows.Length > 0))
                {
                    trAssocRegime = trrAssocRows[0];
                }

                // Both callers pass true, and then every slot gets the RegimeID. BLANK_REGIME_ID
                // only fills a slot when the regime already has a tier price and false is passed.
                if ((trAssocRegime == null) || bIncludeAllRegimes)
                {
                    // no, so its available for association with the tier
                    sRegimes[iNumberInTaf] = trCurrentRow.RegimeID;
                }
                else
                {
                    // ok, need to flag up our special value, so the UI will
                    // show up it's greyed out
                    sRegimes[iNumberInTaf] = BLANK_REGIME_ID;
                }
                iNumberInTaf++;
            }
            return sRegimes;
        }

		/// <summary>
		/// show the selected regime dialog so the user can edit the details
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuItemEdit_Click(object sender, System.EventArgs e)
		{
			// find the regime from the regime pricing table
			string sName = treeViewRegimes.SelectedNode.Text;
			tblRegimesRow[] rowRegime = (tblRegimesRow[])(td.tblRegimes.Select("RegimeID = '" + sName.Replace("'", "''") + "'"));
			// Taking the first row throws if no regime row matches the selected node's text.
			tblRegimesRow rego = rowRegime[0];

			FormTestNewRegimeDef frmEdit = new FormTestNewRegimeDef();
			
			frmEdit.DisplayRegime = rego;
            frmEdit.regimes = getArrayAvailableRegimes(true);
            frmEdit.ShowDialog(this);
			if (frmEdit.DialogResult == DialogResult.OK)
			{
				rego = frmEdit.DisplayRegime;
				// On rename, the node text is updated in place instead of rebuilding the tree.
				if (!rego.RegimeID.Equals(sName))
				{
					treeViewRegimes.SelectedNode.Text = rego.RegimeID;
					// go update all the tiers whos ids contain this
					// regime, so that they're contained with the new one too
					tblTierPriceRegimeRow[] trrRows =
						(tblTierPriceRegimeRow[])(td.tblTierPriceRegime.Select("RegimeID = '" + rego.RegimeID.Replace("'", "''") + "'"));
					// Link rows are selected by the new RegimeID. Each one found gets its ID, its
					// TierPriceID and its matching tblTierPrices ID rebuilt from TierID and
					// RegimeID.
					foreach (tblTierPriceRegimeRow tRow in trrRows)
					{			
						// The tier price row is looked up by the old link ID, so this lookup must
						// run before tRow.ID is rebuilt on the next lines. Taking the first row
						// throws if no tier price row carries that ID.
						tblTierPricesRow[] ttprrs = (tblTierPricesRow[])(td.tblTierPrices).Select("ID = '" + tRow.ID.Replace("'", "''") + "'");
						tblTierPricesRow ttprr = ttprrs[0];
						// Every link key has the form TierID + "." + RegimeID. For example, tier
						// "T1" in regime "R2" gives "T1.R2". Add, Disassociate and Delete all find
						// rows by this form, so the three IDs set here must stay equal.
						tRow.ID = tRow.TierID + "." + tRow.RegimeID;
						ttprr.ID = tRow.ID;
						tRow.TierPriceID = tRow.ID;
					}
				}
			}
		}

		/// <summary>
		/// Adding a tier to a regime
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuItemAdd_Click(object sender, System.EventArgs e)
		{
			string sRegimeID;
			// get the name of the regime, either by using the selected tier's parent (the regime)
			// or the selected tier itself
			if (treeViewRegimes.SelectedNode.ImageIndex == TVIMG_REGIME_NRM)
			{
				sRegimeID = treeViewRegimes.SelectedNode.Text;
			}
			else
			{
				sRegimeID = treeViewRegimes.SelectedNode.Parent.Text;
			}

			FormSelectRegimeToAdd sraDialog = new FormSelectRegimeToAdd();

			// need to get all the regimes to present to this dialog, with any associations
			// greyed out
			int iNumberInTaf = 0;
			// There is one array slot per tier, in Tiers row order. A tier already linked to this
			// regime gets BLANK_REGIME_ID in its slot, so positions stay aligned with the table
			// rows.
			TiersRow[] trrRows = (TiersRow[])(td.Tiers).Select();
			string[] sRegimes = new string[trrRows.Length];
			tblTierPriceRegimeRow trAssocRegime = null;
            tblTierPriceRegimeRow[] trrAssocRows = null;
            foreach (TiersRow trCurrentRow in trrRows)
			{
				trrAssocRows = (tblTierPriceRegimeRow[])(td.tblTierPriceRegime.Select("ID = '"+ trCurrentRow.TierID
					+ "." + sRegimeID.Replace("'", "''") + "'"));
				if (trrAssocRows.Length != 0)
				{
					trAssocRegime = trrAssocRows[0];

				}
				else
				
				{
					trAssocRegime = null;
				}
				if (trAssocRegime == null)
				{
                    // no, so its available for association with the tier
					sRegimes[iNumberInTaf] = trCurrentRow.TierID;
				}
				else
				{
					// ok, need to flag up our special value, so the UI will
					// show up it's greyed out
					sRegimes[iNumberInTaf] = BLANK_REGIME_ID;
				}
				iNumberInTaf++;
			}
			
			sraDialog.Regimes = sRegimes;
			sraDialog.InitialiseDisplay();
			sraDialog.ShowDialog(this);

			if (sraDialog.SelectedRegime != null)
			{
				// need to add a new TierPrice row for this combination of regime
				td.tblTierPrices.AddtblTierPricesRow(
					sraDialog.SelectedRegime + "." + sRegimeID, 
					sraDialog.SelectedRegime, 
					td.tblTierPriceRegime.Rows.Count+1, 0.0, 
					sRegimeID + " for tier - " +
					sraDialog.SelectedRegime);

                // The link row's ID and TierPriceID both equal the ID of the tier price row added
                // above, in the form "tier.regime".
                td.tblTierPriceRegime.AddtblTierPriceRegimeRow(sraDialog.SelectedRegime 
					+ "." + sRegimeID, sraDialog.SelectedRegime, 
					sRegimeID, sraDialog.SelectedRegime + "." + sRegimeID );
		
				// Rebuilding the tree shows the new tier under its regime.
				InitialiseDisplay();
				if (eventSrc!=null)
					eventSrc.FireMessageEvent("Tier - "
						+ sraDialog.SelectedRegime + " added to regime - " + sRegimeID,
						RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO ); 
			}
		}


		/// <summary>
		/// Create a new regime, and add it to the current tariff data structure 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuItemCreate_Click(object sender, System.EventArgs e)
		{
			// check that the new regime's ID is unique
			string sGenName = "New Regime";
            int iSuffix = 2;
            // go find out if there are any rows already in the
			// tariff data table
			tblRegimesRow[] trr = (tblRegimesRow[])(td.tblRegimes.Select("RegimeID = '" + sGenName + "'"));
			while (trr.Length != 0)
			{
				iSuffix++;
				// The suffix is appended to the name built so far, not to the base name. The
				// counter starts at 2 and is raised before use, so successive clashes give "New
				// Regime (3)", then "New Regime (3) (4)".
				sGenName += " (" + iSuffix.ToString() + ")";
				trr = (tblRegimesRow[])(td.tblRegimes.Select("RegimeID = '" + sGenName + "'"));
			}

			// The row is added before the dialog opens so the dialog edits a row that is already
			// in the table. On Cancel, RejectChanges on a row in the Added state removes it from
			// the table again.
			tblRegimesRow rr = td.tblRegimes.AddtblRegimesRow(sGenName, 
				sGenName, DateTime.Now, DateTime.Now.AddHours(1.0), 0, 0, "", 
				"", DateTime.Today, DateTime.Today, "none");

            FormTestNewRegimeDef frmCreateDlg = new FormTestNewRegimeDef();

			frmCreateDlg.DisplayRegime = rr;
            frmCreateDlg.regimes = getArrayAvailableRegimes(true);
            frmCreateDlg.ShowDialog(this);
			if (frmCreateDlg.DialogResult == DialogResult.OK)
			{
				// get the modified row back from the dialog
				rr = frmCreateDlg.DisplayRegime;
				// The tree is rebuilt so the new regime appears under the name the dialog left on
				// the row.
				InitialiseDisplay();
			
			}
			else
			{
				// cancel hit, so delete the regime we've created
				rr.RejectChanges();
			}
			
		}

		/// <summary>
		/// Remove the tier from the parent regime
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuItemRemove_Click(object sender, System.EventArgs e)
		{
			tblTierPriceRegimeRow[] trr = (tblTierPriceRegimeRow[])(td.tblTierPriceRegime.Select("ID = '" 
				+ treeViewRegimes.SelectedNode.Text + "." + treeViewRegimes.SelectedNode.Parent.Text.Replace("'", "''") + "'"));
			tblTierPriceRegimeRow rowToDelete = trr[0];
			rowToDelete.Delete();
			tblTierPricesRow[] ttrr = (tblTierPricesRow[])(td.tblTierPrices.Select("ID = '" 
				+ treeViewRegimes.SelectedNode.Text + "." + treeViewRegimes.SelectedNode.Parent.Text.Replace("'", "''") + "'"));
			tblTierPricesRow rowToDelete2 = ttrr[0];
			rowToDelete2.Delete();
			// The message reads SelectedNode and its Parent, so it must run before
			// InitialiseDisplay clears the tree.
			if (eventSrc!=null)
				eventSrc.FireMessageEvent("The tier - " + treeViewRegimes.SelectedNode.Text
					+ " has been removed from the regime - " + treeViewRegimes.SelectedNode.Parent.Text,
					RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO ); 
			InitialiseDisplay();
		}

		/// <summary>
		/// delete the currently selected regime - remove it completely
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void menuItemDelete_Click(object sender, System.EventArgs e)
		{
			tblTierPriceRegimeRow[] trr = (tblTierPriceRegimeRow[])(td.tblTierPriceRegime.Select("RegimeID='" +
				treeViewRegimes.SelectedNode.Text.Replace("'", "''") + "'"));
			// if any tier is associated, have to warn the user
			if (trr.Length>0)
			{
				DialogResult userInput = MessageBox.Show(this, "The regime you want to delete has tiers "
					+ "associated with it, do you still want to delete this regime?", "Regime Pricing", 
					MessageBoxButtons.YesNo );
				if(userInput == DialogResult.No)
					return;
			}
			// Links are removed first, then the tier prices whose IDs are their tier's ID and
			// ".regime", then the regime row itself. Delete marks loaded rows as Deleted so a later
			// save can apply the removal, and rows still in the Added state are removed outright.
			tblTierPriceRegimeRow[] trDel = (tblTierPriceRegimeRow[])(td.tblTierPriceRegime.Select("RegimeID='" +
				treeViewRegimes.SelectedNode.Text.Replace("'", "''") + "'"));
			foreach(tblTierPriceRegimeRow tRow in trDel)
				tRow.Delete();

			tblTierPricesRow[] tprr = (tblTierPricesRow[])(td.tblTierPrices.Select("ID = TierID + '." + treeViewRegimes.SelectedNode.Text.Replace("'", "''") + "'"));
			// remove all mathcing tier associations
			foreach(tblTierPricesRow tpRow in tprr)
				tpRow.Delete();

			tblRegimesRow[] trrRows = (tblRegimesRow[])(td.tblRegimes.Select("RegimeID = '" + treeViewRegimes.SelectedNode.Text.Replace("'", "''") + "'"));
			// Taking the first row throws if no regime row has the selected node's text.
			tblRegimesRow trrRego = trrRows[0];
			trrRego.Delete();

			// The message reads SelectedNode.Text, so it must be sent before InitialiseDisplay
			// clears and rebuilds the tree.
			if (eventSrc!=null)
				eventSrc.FireMessageEvent("The regime - " + treeViewRegimes.SelectedNode.Text +
					"has been deleted.",
					RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO ); 
			InitialiseDisplay();
		}

		private void rmbMenu_Popup(object sender, System.EventArgs e)
		{
			// With nothing selected, Create is the only action that does not need a node.
			if (treeViewRegimes.SelectedNode == null)
			{
				menuItemCreate.Enabled = true;
				menuItemDelete.Enabled = false;
				menuItemEdit.Enabled = false;
				menuItemRemove.Enabled = false;
				menuItemAdd.Enabled = false;
			}
			else
			{
				menuItemAdd.Enabled = true;
				// Tree nodes are told apart only by their ImageIndex. InitialiseDisplay gives root
				// regime nodes TVIMG_REGIME_NRM and child tier nodes TVIMG_TIER_NRM, so changing
				// either constant changes which menu items appear.
				if (treeViewRegimes.SelectedNode.ImageIndex == TVIMG_REGIME_NRM)
				{
				
					menuItemCreate.Enabled = true;
					menuItemDelete.Enabled = true;
					menuItemEdit.Enabled = true;
					menuItemRemove.Enabled = false;
				}
				else
				{
					menuItemCreate.Enabled = false;
					menuItemDelete.Enabled = false;
					menuItemEdit.Enabled = false;
					menuItemRemove.Enabled = true;
				}
			
			}
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// Data passed in through Tariff_Data belongs to the host application, so it is only
			// written back and saved here when this control loaded it itself.
			if (!m_bDataSentIn)
			{
				oRGFuncs.Regimes = td;
				oRGFuncs.UpdateRegimeValues();
			}
			if (eventSrc!=null)
			{
				eventSrc.FireMessageEvent("Regime changes saved",
					RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO ); 
				// false signals Close after saving. buttonCancel_Click passes true.
				eventSrc.FireButtonClickEvent(false);
			}
		}



		#region COM Register Methods
		/*
		 *	CClass LIbrary Registration 
		 */ 
		[ComRegisterFunction]
		public static void RegisterClass(string key) 
		{

			// Strip off HKEY_CLASSES_ROOT\ from the passed key as 
			// you don't need it
			StringBuilder sb = new StringBuilder(key); 
			// Registry.ClassesRoot is already the root, so the hive prefix must be stripped before
			// opening the subkey.
			sb.Replace(@"HKEY_CLASSES_ROOT\","");

			// Open the CLSID\{guid} key for write access
			RegistryKey k = Registry.ClassesRoot.OpenSubKey(sb.ToString(),true);  

			// And create the 'Control' SubKey
			RegistryKey ctrl = k.CreateSubKey("Control");     
			
			ctrl.Close(); 

			// Create the 'MiscStatus' 
			// key as required by controls
			RegistryKey misc = k.CreateSubKey("MiscStatus");
			misc.SetValue("", "131457");
			misc.Close();

			// Next open up InprocServer32
			RegistryKey serverKey = k.OpenSubKey("InprocServer32",true);

			// And set the CodeBase to the location of this assembly.
			serverKey.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase );
			serverKey.Close();

			// And create the 'Version' SubKey
			RegistryKey ver = k.CreateSubKey("Version");

			// the version needs to be something that makes sense
			Version vCurrent = Assembly.GetExecutingAssembly().GetName().Version;
			string sVersion = string.Format("{0}.{1}", vCurrent.Major, vCurrent.Minor);

			// just in case there is no version info - ie during build process,
			// then set it to some default value
			if (sVersion == "0.0")
				sVersion = "25.0.0.1";

			ver.SetValue("",sVersion);	
			ver.Close();

			// and the TypeLib key
			RegistryKey typeKey = k.CreateSubKey("TypeLib");
			// this should get us the place we want in the registry - it's as defined
			// in the idl file
			typeKey.SetValue("","{A2924479-7CCF-4448-AFE2-478FDB8B971E}");
			typeKey.Close();
			k.Close();
		}
		/// <summary>
		/// Class Unregisteration handles the removal of this control
		/// in the Registry.
		///</summary>

		[ComUnregisterFunction]
		public static void UnregisterClass(string key)
		{
		
			StringBuilder sb = new StringBuilder(key);   
				
			sb.Replace(@"HKEY_CLASSES_ROOT\","");   
			// Open HKCR\CLSID\{guid} for write access   
			RegistryKey k = Registry.ClassesRoot.OpenSubKey(sb.ToString(),true);   	
			// Delete the 'Control' SubKey   
			k.DeleteSubKey("Control",false);   

			// Delete the 'MiscStatus' SubKey   
			k.DeleteSubKey("MiscStatus",false);   
			
			// Open HKCR\CLSID\{guid}\InprocServer32 for write access   
			RegistryKey ipsk = k.OpenSubKey("InprocServer32",true);

			ipsk.DeleteValue("CodeBase",false);   
			ipsk.Close();
			// Delete the 'TypeLib' Key   
			k.DeleteSubKey("TypeLib",false);   

			// Delete the 'Version' SubKey   
			k.DeleteSubKey("Version",false);   

			// Close the key   
			k.Close();
		
		}
		#endregion

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			if (eventSrc!=null)
			{
				eventSrc.FireMessageEvent("Regime editor closed without saving changes",
					RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO ); 
				eventSrc.FireButtonClickEvent(true);
			}
		}

		private void treeViewRegimes_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// A right click selects the node under the pointer, so the menu and its handlers act
			// on it. Clicking empty space gives null, which clears the selection and leaves only
			// Create enabled.
			if (e.Button == MouseButtons.Right)
			{
				// don't do the Point = stuff, as it throws you off when you've scrolled the window
				treeViewRegimes.SelectedNode = treeViewRegimes.GetNodeAt(e.X, e.Y);
			}
		}
	}

        #endregion
}
