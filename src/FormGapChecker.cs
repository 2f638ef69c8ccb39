using System;
using System.Collections;
using System.Windows.Forms;

namespace BelneLia.AURegimePricing
{
	/// <summary>
	/// The dialog that Test... opens: prices a tier over a chosen period and shows the average
	/// price with its breakdown, or the warnings about the time the tier's regimes leave uncovered.
	/// </summary>
	public class FormGapChecker : System.Windows.Forms.Form
	{
		#region Designer Stuff
		private System.Windows.Forms.Label labelStart;
		private System.Windows.Forms.DateTimePicker dateTimePickerStart;
		private System.Windows.Forms.Label labelEnd;
		private System.Windows.Forms.DateTimePicker dateTimePickerEnd;
		private System.Windows.Forms.Button buttonCheck;
		private System.Windows.Forms.Label labelResult;
		private System.Windows.Forms.ListBox listBoxDetails;
		private System.Windows.Forms.Button buttonClose;
		private System.ComponentModel.Container components = null;
		#endregion

		private RegimeFunctions m_oRegimeFunctions;
		private string m_sTierID;
		/// <summary>
		/// The sink attached to Regime_Functions; its messages are collected in m_oMessages.
		/// </summary>
		private RegimeEditorEvent m_oEventSink;
		private ArrayList m_oMessages = new ArrayList();

		#region .NET methods
		public FormGapChecker()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// Default period: today.
			dateTimePickerStart.Value = DateTime.Today;
			dateTimePickerEnd.Value = DateTime.Today.AddDays(1);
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
			this.labelStart = new System.Windows.Forms.Label();
			this.dateTimePickerStart = new System.Windows.Forms.DateTimePicker();
			this.labelEnd = new System.Windows.Forms.Label();
			this.dateTimePickerEnd = new System.Windows.Forms.DateTimePicker();
			this.buttonCheck = new System.Windows.Forms.Button();
			this.labelResult = new System.Windows.Forms.Label();
			this.listBoxDetails = new System.Windows.Forms.ListBox();
			this.buttonClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelStart
			// 
			this.labelStart.Location = new System.Drawing.Point(8, 11);
			this.labelStart.Name = "labelStart";
			this.labelStart.Size = new System.Drawing.Size(40, 20);
			this.labelStart.TabIndex = 0;
			this.labelStart.Text = "Start:";
			// 
			// dateTimePickerStart
			// 
			this.dateTimePickerStart.CustomFormat = "yyyy-MM-dd HH:mm";
			this.dateTimePickerStart.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dateTimePickerStart.Location = new System.Drawing.Point(48, 8);
			this.dateTimePickerStart.Name = "dateTimePickerStart";
			this.dateTimePickerStart.Size = new System.Drawing.Size(140, 20);
			this.dateTimePickerStart.TabIndex = 1;
			// 
			// labelEnd
			// 
			this.labelEnd.Location = new System.Drawing.Point(200, 11);
			this.labelEnd.Name = "labelEnd";
			this.labelEnd.Size = new System.Drawing.Size(36, 20);
			this.labelEnd.TabIndex = 2;
			this.labelEnd.Text = "End:";
			// 
			// dateTimePickerEnd
			// 
			this.dateTimePickerEnd.CustomFormat = "yyyy-MM-dd HH:mm";
			this.dateTimePickerEnd.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dateTimePickerEnd.Location = new System.Drawing.Point(236, 8);
			this.dateTimePickerEnd.Name = "dateTimePickerEnd";
			this.dateTimePickerEnd.Size = new System.Drawing.Size(140, 20);
			this.dateTimePickerEnd.TabIndex = 3;
			// 
			// buttonCheck
			// 
			this.buttonCheck.Location = new System.Drawing.Point(389, 6);
			this.buttonCheck.Name = "buttonCheck";
			this.buttonCheck.Size = new System.Drawing.Size(75, 23);
			this.buttonCheck.TabIndex = 4;
			this.buttonCheck.Text = "Check";
			this.buttonCheck.Click += new System.EventHandler(this.buttonCheck_Click);
			// 
			// labelResult
			// 
			this.labelResult.Location = new System.Drawing.Point(8, 40);
			this.labelResult.Name = "labelResult";
			this.labelResult.Size = new System.Drawing.Size(456, 20);
			this.labelResult.TabIndex = 5;
			// 
			// listBoxDetails
			// 
			this.listBoxDetails.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			this.listBoxDetails.HorizontalScrollbar = true;
			this.listBoxDetails.Location = new System.Drawing.Point(8, 64);
			this.listBoxDetails.Name = "listBoxDetails";
			this.listBoxDetails.Size = new System.Drawing.Size(456, 173);
			this.listBoxDetails.TabIndex = 6;
			// 
			// buttonClose
			// 
			this.buttonClose.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonClose.Location = new System.Drawing.Point(389, 248);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new System.Drawing.Size(75, 23);
			this.buttonClose.TabIndex = 7;
			this.buttonClose.Text = "Close";
			// 
			// FormGapChecker
			// 
			this.AcceptButton = this.buttonCheck;
			this.CancelButton = this.buttonClose;
			this.ClientSize = new System.Drawing.Size(472, 280);
			this.Controls.Add(this.labelStart);
			this.Controls.Add(this.dateTimePickerStart);
			this.Controls.Add(this.labelEnd);
			this.Controls.Add(this.dateTimePickerEnd);
			this.Controls.Add(this.buttonCheck);
			this.Controls.Add(this.labelResult);
			this.Controls.Add(this.listBoxDetails);
			this.Controls.Add(this.buttonClose);
			this.MinimizeBox = false;
			this.Name = "FormGapChecker";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Test regimes";
			this.Load += new System.EventHandler(this.FormGapChecker_Load);
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

		#region Properties
		/// <summary>
		/// The connected RegimeFunctions that prices the tier; set before ShowDialog.
		/// </summary>
		public RegimeFunctions Regime_Functions
		{
			get { return m_oRegimeFunctions; }
			set { m_oRegimeFunctions = value; }
		}

		/// <summary>
		/// The tier to check; set before ShowDialog.
		/// </summary>
		public string TierID
		{
			get { return m_sTierID; }
			set { m_sTierID = value; }
		}
		#endregion

		#region private methods
		private void FormGapChecker_Load(object sender, System.EventArgs e)
		{
			this.Text = "Test regimes for tier - " + m_sTierID;
			// The handler only collects, so messages fired after the dialog has closed do no harm.
			m_oEventSink = new RegimeEditorEvent();
			m_oEventSink.OnMessage += new Message(this.eventSink_OnMessage);
			m_oRegimeFunctions.AddEventSink(m_oEventSink);
		}

		private void eventSink_OnMessage(string message, RegimeFunctions.ATEseverity severity)
		{
			m_oMessages.Add(message);
		}

		/// <summary>
		/// Prices the tier over the chosen period. A full cover lists each period with its hourly
		/// price; the no-price result 1E+35 lists the warnings instead.
		/// </summary>
		private void buttonCheck_Click(object sender, System.EventArgs e)
		{
			m_oMessages.Clear();
			listBoxDetails.Items.Clear();
			double dPrice = m_oRegimeFunctions.getPeriodPriceForTier(m_sTierID, dateTimePickerStart.Value, dateTimePickerEnd.Value);
			if (dPrice == 1E+35)
			{
				labelResult.Text = "No price: the regimes of tier " + m_sTierID + " do not cover the period.";
				foreach (string sMessage in m_oMessages)
				{
					listBoxDetails.Items.Add(sMessage);
				}
			}
			else
			{
				labelResult.Text = "Average price: " + dPrice.ToString("0.####");
				DateTime[] dtStarts = null;
				DateTime[] dtEnds = null;
				double[] dPrices = null;
				m_oRegimeFunctions.getCalculatedRegimeArrays(ref dtStarts, ref dtEnds, ref dPrices);
				for (int nPeriod = 0; nPeriod < dtStarts.Length; nPeriod++)
				{
					listBoxDetails.Items.Add(dtStarts[nPeriod].ToString("yyyy-MM-dd HH:mm") + " to "
						+ dtEnds[nPeriod].ToString("yyyy-MM-dd HH:mm") + "   " + dPrices[nPeriod].ToString("0.####") + " per hour");
				}
			}
		}
		#endregion
	}
}
