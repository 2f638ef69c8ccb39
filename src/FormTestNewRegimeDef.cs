using System;
using System.Windows.Forms;
using tblRegimesRow = BelneLia.ATUDataManager.TariffData.tblRegimesRow;

namespace BelneLia.AURegimePricing
{
	/// <summary>
	/// The dialog that Edit and Create open: a RegimeDefinition in regime mode. It closes with the
	/// DialogResult of the control's OK or Cancel; after OK the row holds the edited values, after
	/// Cancel it holds what it held before.
	/// </summary>
	public class FormTestNewRegimeDef : System.Windows.Forms.Form
	{
		#region Designer Stuff
		private RegimeDefinition regimeDefinition;
		private System.ComponentModel.Container components = null;
		#endregion

		private tblRegimesRow m_oRegime;
		/// <summary>
		/// The regime IDs offered as parent; set before ShowDialog.
		/// </summary>
		public string[] regimes;

		#region .NET methods
		public FormTestNewRegimeDef()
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
			this.regimeDefinition = new RegimeDefinition();
			this.SuspendLayout();
			// 
			// regimeDefinition
			// 
			this.regimeDefinition.Dock = System.Windows.Forms.DockStyle.Fill;
			this.regimeDefinition.Name = "regimeDefinition";
			this.regimeDefinition.TabIndex = 0;
			this.regimeDefinition.ExitControl += new ExitControlHandler(this.regimeDefinition_ExitControl);
			// 
			// FormTestNewRegimeDef
			// 
			this.ClientSize = new System.Drawing.Size(424, 340);
			this.Controls.Add(this.regimeDefinition);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormTestNewRegimeDef";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Regime Definition";
			this.Load += new System.EventHandler(this.FormTestNewRegimeDef_Load);
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

		#region Properties
		/// <summary>
		/// The regime row the dialog edits; set before ShowDialog.
		/// </summary>
		public tblRegimesRow DisplayRegime
		{
			get { return m_oRegime; }
			set { m_oRegime = value; }
		}
		#endregion

		#region private methods
		private void FormTestNewRegimeDef_Load(object sender, System.EventArgs e)
		{
			// Callers set DisplayRegime and regimes in either order, so the control is filled
			// only when the dialog opens.
			regimeDefinition.initialiseRegimeGUI(m_oRegime, regimes);
		}

		private void regimeDefinition_ExitControl(object Sender, DialogResult dResult, tblRegimesRow oRow)
		{
			// Setting DialogResult closes the modal dialog.
			this.DialogResult = dResult;
		}
		#endregion
	}
}
