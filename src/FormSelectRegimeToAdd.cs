using System;
using System.Windows.Forms;

namespace BelneLia.AURegimePricing
{
	/// <summary>
	/// The dialog that Associate opens: picks one entry from Regimes. RegimesView passes tier IDs
	/// and TierRegimesControl regime IDs; entries already associated come as BLANK_REGIME_ID and
	/// are not offered.
	/// </summary>
	public class FormSelectRegimeToAdd : System.Windows.Forms.Form
	{
		#region Designer Stuff
		private System.Windows.Forms.Label labelSelect;
		private System.Windows.Forms.ListBox listBoxEntries;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;
		#endregion

		/// <summary>
		/// Marks an entry that is already associated, so its slot stays in the array.
		/// </summary>
		const string BLANK_REGIME_ID = "-99999999.000000001";
		private string[] m_sRegimes;
		private string m_sSelectedRegime;

		#region .NET methods
		public FormSelectRegimeToAdd()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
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
			this.labelSelect = new System.Windows.Forms.Label();
			this.listBoxEntries = new System.Windows.Forms.ListBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelSelect
			// 
			this.labelSelect.Location = new System.Drawing.Point(8, 8);
			this.labelSelect.Name = "labelSelect";
			this.labelSelect.Size = new System.Drawing.Size(224, 20);
			this.labelSelect.TabIndex = 0;
			this.labelSelect.Text = "Select an entry to associate:";
			// 
			// listBoxEntries
			// 
			this.listBoxEntries.Location = new System.Drawing.Point(8, 32);
			this.listBoxEntries.Name = "listBoxEntries";
			this.listBoxEntries.Size = new System.Drawing.Size(224, 173);
			this.listBoxEntries.TabIndex = 1;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(76, 216);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(157, 216);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			// 
			// FormSelectRegimeToAdd
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(240, 248);
			this.Controls.Add(this.labelSelect);
			this.Controls.Add(this.listBoxEntries);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormSelectRegimeToAdd";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Associate";
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

		#region Properties
		/// <summary>
		/// The entries to choose from, BLANK_REGIME_ID for those already associated.
		/// </summary>
		public string[] Regimes
		{
			get { return m_sRegimes; }
			set { m_sRegimes = value; }
		}

		/// <summary>
		/// The entry chosen with OK; null after Cancel.
		/// </summary>
		public string SelectedRegime
		{
			get { return m_sSelectedRegime; }
		}
		#endregion

		#region public methods
		/// <summary>
		/// Lists the entries of Regimes that are not yet associated.
		/// </summary>
		public void InitialiseDisplay()
		{
			listBoxEntries.Items.Clear();
			foreach (string sRegime in m_sRegimes)
			{
				if (sRegime != BLANK_REGIME_ID)
					listBoxEntries.Items.Add(sRegime);
			}
		}
		#endregion

		#region private methods
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			m_sSelectedRegime = (string)listBoxEntries.SelectedItem;
		}
		#endregion
	}
}
