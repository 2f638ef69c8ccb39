/*
 * Fills one set of date, recurrence and range widgets from a row, reads them back on OK, and
 * serves two modes chosen by which row is held. In regime mode, initialiseRegimeGUI takes a row
 * from the caller, and OK only writes the widgets into it, leaving saving to whoever handles
 * ExitControl. In peak reset mode, ContractID must come first; initialisePeakResetGUI then loads
 * the tariff data through its own RegimeFunctions and finds or adds the contract's row, and OK
 * saves it and tells the event sink. Both modes put values on the widgets through
 * displayRecurrence and read them back through getRecurrencePattern and getNumericDay, whose
 * button positions are the stored values.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using BelneLia.ATUDataManager;
using tblRegimesRow = BelneLia.ATUDataManager.TariffData.tblRegimesRow;
using tblPeakResetRow = BelneLia.ATUDataManager.TariffData.tblPeakResetRow;

namespace BelneLia.AURegimePricing
{
	/// <summary>
	/// Edits one recurrence definition: a regime (inside FormTestNewRegimeDef) or the peak reset of
	/// a contract (for a COM host, through IRegimeDefinition). The date, time and recurrence widgets
	/// are shared by both uses; the regime-only parts are hidden in peak reset mode.
	/// ClassInterfaceType.None exposes the control to COM only through IRegimeDefinition.
	/// </summary>
	[Guid("4F7615B0-0291-41BA-A84B-D6A8781B5A05")]
	[ClassInterface(ClassInterfaceType.None)]
	[ProgId("BelneLia.AURegimePricing.RegimeDefinition")]
	public class RegimeDefinition : System.Windows.Forms.UserControl, IRegimeDefinition
	{
		#region Designer Stuff
		private System.Windows.Forms.Panel panelRegime;
		private System.Windows.Forms.Label labelRegimeID;
		private System.Windows.Forms.TextBox textBoxRegimeID;
		private System.Windows.Forms.Label labelDescription;
		private System.Windows.Forms.TextBox textBoxDescription;
		private System.Windows.Forms.Label labelParent;
		private System.Windows.Forms.ComboBox comboBoxParent;
		private System.Windows.Forms.Panel panelTimes;
		private System.Windows.Forms.Label labelStart;
		private System.Windows.Forms.DateTimePicker dateTimePickerStart;
		private System.Windows.Forms.Label labelEnd;
		private System.Windows.Forms.DateTimePicker dateTimePickerEnd;
		private System.Windows.Forms.GroupBox groupBoxRecurrence;
		private System.Windows.Forms.RadioButton radioButtonOnce;
		private System.Windows.Forms.RadioButton radioButtonDaily;
		private System.Windows.Forms.RadioButton radioButtonWeekly;
		private System.Windows.Forms.RadioButton radioButtonYearly;
		private System.Windows.Forms.RadioButton radioButtonMonthly;
		private System.Windows.Forms.Panel panelDaily;
		private System.Windows.Forms.RadioButton radioButtonEveryDay;
		private System.Windows.Forms.RadioButton radioButtonWeekday;
		private System.Windows.Forms.RadioButton radioButtonWeekendDay;
		private System.Windows.Forms.Panel panelWeekly;
		private System.Windows.Forms.CheckBox checkBoxMonday;
		private System.Windows.Forms.CheckBox checkBoxTuesday;
		private System.Windows.Forms.CheckBox checkBoxWednesday;
		private System.Windows.Forms.CheckBox checkBoxThursday;
		private System.Windows.Forms.CheckBox checkBoxFriday;
		private System.Windows.Forms.CheckBox checkBoxSaturday;
		private System.Windows.Forms.CheckBox checkBoxSunday;
		private System.Windows.Forms.Panel panelDayOfMonth;
		private System.Windows.Forms.RadioButton radioButtonOnDate;
		private System.Windows.Forms.RadioButton radioButtonOnThe;
		private System.Windows.Forms.ComboBox comboBoxOccurs;
		private System.Windows.Forms.ComboBox comboBoxDay;
		private System.Windows.Forms.Label labelOfMonth;
		private System.Windows.Forms.GroupBox groupBoxRange;
		private System.Windows.Forms.Label labelRangeStart;
		private System.Windows.Forms.DateTimePicker dateTimePickerRangeStart;
		private System.Windows.Forms.Label labelRangeEnd;
		private System.Windows.Forms.DateTimePicker dateTimePickerRangeEnd;
		private System.Windows.Forms.CheckBox checkBoxNoEnd;
		private System.Windows.Forms.Panel panelButtons;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;
		#endregion

		#region Fields
		/// <summary>
		/// A RangeEnd of this date means the regime has no end (see determineWithinRange).
		/// </summary>
		private static readonly DateTime NO_END_DATE = new DateTime(1899, 12, 30);

		/// <summary>
		/// Pattern buttons by RecurrencePattern value: 0 once, 1 daily, 2 weekly, 3 yearly,
		/// 4 monthly (peak reset only).
		/// </summary>
		private RadioButton[] m_aPatternButtons;
		/// <summary>
		/// Daily buttons by NumericDay value: 0 every day, 1 every weekday, 2 every weekend day.
		/// </summary>
		private RadioButton[] m_aDailyButtons;
		/// <summary>
		/// Day boxes Monday to Sunday; box n stands for bit 1 &lt;&lt; n of the weekly NumericDay.
		/// </summary>
		private CheckBox[] m_aDayChecks;

		/// <summary>
		/// Set only by initialiseRegimeGUI; it is null in peak reset mode, and that null is what
		/// ExitControl passes then.
		/// </summary>
		private tblRegimesRow m_oRegime;
		/// <summary>
		/// Non-null only after initialisePeakResetGUI; buttonOK_Click and buttonCancel_Click test
		/// it to choose the peak reset path.
		/// </summary>
		private tblPeakResetRow m_oPeakReset;
		private string m_sContractID;
		/// <summary>
		/// Created, connected and used to load td by initialisePeakResetGUI; getPeakTime and the
		/// peak reset save both depend on it.
		/// </summary>
		private RegimeFunctions oRGFuncs;
		private TariffData td;
		/// <summary>
		/// Null until AddEventSink is called; events are fired only once it is set.
		/// </summary>
		private RegimeEditorEvent eventSrc;
		#endregion

		/// <summary>
		/// Raised on OK and on Cancel with the button's DialogResult and the regime row (null in
		/// peak reset mode).
		/// </summary>
		public event ExitControlHandler ExitControl;

		#region .NET methods
		public RegimeDefinition()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// Array order matters: the index of each button is the value stored in the row, so
			// reordering these changes how saved data reads back.
			m_aPatternButtons = new RadioButton[] { radioButtonOnce, radioButtonDaily, radioButtonWeekly, radioButtonYearly, radioButtonMonthly };
			m_aDailyButtons = new RadioButton[] { radioButtonEveryDay, radioButtonWeekday, radioButtonWeekendDay };
			m_aDayChecks = new CheckBox[] { checkBoxMonday, checkBoxTuesday, checkBoxWednesday, checkBoxThursday,
				checkBoxFriday, checkBoxSaturday, checkBoxSunday };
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
			this.panelRegime = new System.Windows.Forms.Panel();
			this.labelRegimeID = new System.Windows.Forms.Label();
			this.textBoxRegimeID = new System.Windows.Forms.TextBox();
			this.labelDescription = new System.Windows.Forms.Label();
			this.textBoxDescription = new System.Windows.Forms.TextBox();
			this.labelParent = new System.Windows.Forms.Label();
			this.comboBoxParent = new System.Windows.Forms.ComboBox();
			this.panelTimes = new System.Windows.Forms.Panel();
			this.labelStart = new System.Windows.Forms.Label();
			this.dateTimePickerStart = new System.Windows.Forms.DateTimePicker();
			this.labelEnd = new System.Windows.Forms.Label();
			this.dateTimePickerEnd = new System.Windows.Forms.DateTimePicker();
			this.groupBoxRecurrence = new System.Windows.Forms.GroupBox();
			this.radioButtonOnce = new System.Windows.Forms.RadioButton();
			this.radioButtonDaily = new System.Windows.Forms.RadioButton();
			this.radioButtonWeekly = new System.Windows.Forms.RadioButton();
			this.radioButtonYearly = new System.Windows.Forms.RadioButton();
			this.radioButtonMonthly = new System.Windows.Forms.RadioButton();
			this.panelDaily = new System.Windows.Forms.Panel();
			this.radioButtonEveryDay = new System.Windows.Forms.RadioButton();
			this.radioButtonWeekday = new System.Windows.Forms.RadioButton();
			this.radioButtonWeekendDay = new System.Windows.Forms.RadioButton();
			this.panelWeekly = new System.Windows.Forms.Panel();
			this.checkBoxMonday = new System.Windows.Forms.CheckBox();
			this.checkBoxTuesday = new System.Windows.Forms.CheckBox();
			this.checkBoxWednesday = new System.Windows.Forms.CheckBox();
			this.checkBoxThursday = new System.Windows.Forms.CheckBox();
			this.checkBoxFriday = new System.Windows.Forms.CheckBox();
			this.checkBoxSaturday = new System.Windows.Forms.CheckBox();
			this.checkBoxSunday = new System.Windows.Forms.CheckBox();
			this.panelDayOfMonth = new System.Windows.Forms.Panel();
			this.radioButtonOnDate = new System.Windows.Forms.RadioButton();
			this.radioButtonOnThe = new System.Windows.Forms.RadioButton();
			this.comboBoxOccurs = new System.Windows.Forms.ComboBox();
			this.comboBoxDay = new System.Windows.Forms.ComboBox();
			this.labelOfMonth = new System.Windows.Forms.Label();
			this.groupBoxRange = new System.Windows.Forms.GroupBox();
			this.labelRangeStart = new System.Windows.Forms.Label();
			this.dateTimePickerRangeStart = new System.Windows.Forms.DateTimePicker();
			this.labelRangeEnd = new System.Windows.Forms.Label();
			this.dateTimePickerRangeEnd = new System.Windows.Forms.DateTimePicker();
			this.checkBoxNoEnd = new System.Windows.Forms.CheckBox();
			this.panelButtons = new System.Windows.Forms.Panel();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.panelRegime.SuspendLayout();
			this.panelTimes.SuspendLayout();
			this.groupBoxRecurrence.SuspendLayout();
			this.panelDaily.SuspendLayout();
			this.panelWeekly.SuspendLayout();
			this.panelDayOfMonth.SuspendLayout();
			this.groupBoxRange.SuspendLayout();
			this.panelButtons.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelRegime
			// 
			this.panelRegime.Controls.Add(this.labelRegimeID);
			this.panelRegime.Controls.Add(this.textBoxRegimeID);
			this.panelRegime.Controls.Add(this.labelDescription);
			this.panelRegime.Controls.Add(this.textBoxDescription);
			this.panelRegime.Controls.Add(this.labelParent);
			this.panelRegime.Controls.Add(this.comboBoxParent);
			this.panelRegime.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelRegime.Name = "panelRegime";
			this.panelRegime.Size = new System.Drawing.Size(424, 84);
			this.panelRegime.TabIndex = 0;
			// 
			// labelRegimeID
			// 
			this.labelRegimeID.Location = new System.Drawing.Point(8, 11);
			this.labelRegimeID.Name = "labelRegimeID";
			this.labelRegimeID.Size = new System.Drawing.Size(88, 20);
			this.labelRegimeID.Text = "Regime ID:";
			// 
			// textBoxRegimeID
			// 
			this.textBoxRegimeID.Location = new System.Drawing.Point(104, 8);
			this.textBoxRegimeID.Name = "textBoxRegimeID";
			this.textBoxRegimeID.Size = new System.Drawing.Size(312, 20);
			this.textBoxRegimeID.TabIndex = 0;
			// 
			// labelDescription
			// 
			this.labelDescription.Location = new System.Drawing.Point(8, 37);
			this.labelDescription.Name = "labelDescription";
			this.labelDescription.Size = new System.Drawing.Size(88, 20);
			this.labelDescription.Text = "Description:";
			// 
			// textBoxDescription
			// 
			this.textBoxDescription.Location = new System.Drawing.Point(104, 34);
			this.textBoxDescription.Name = "textBoxDescription";
			this.textBoxDescription.Size = new System.Drawing.Size(312, 20);
			this.textBoxDescription.TabIndex = 1;
			// 
			// labelParent
			// 
			this.labelParent.Location = new System.Drawing.Point(8, 63);
			this.labelParent.Name = "labelParent";
			this.labelParent.Size = new System.Drawing.Size(88, 20);
			this.labelParent.Text = "Parent regime:";
			// 
			// comboBoxParent
			// 
			this.comboBoxParent.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxParent.Location = new System.Drawing.Point(104, 60);
			this.comboBoxParent.Name = "comboBoxParent";
			this.comboBoxParent.Size = new System.Drawing.Size(200, 21);
			this.comboBoxParent.TabIndex = 2;
			// 
			// panelTimes
			// 
			this.panelTimes.Controls.Add(this.labelStart);
			this.panelTimes.Controls.Add(this.dateTimePickerStart);
			this.panelTimes.Controls.Add(this.labelEnd);
			this.panelTimes.Controls.Add(this.dateTimePickerEnd);
			this.panelTimes.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelTimes.Name = "panelTimes";
			this.panelTimes.Size = new System.Drawing.Size(424, 32);
			this.panelTimes.TabIndex = 1;
			// 
			// labelStart
			// 
			this.labelStart.Location = new System.Drawing.Point(8, 9);
			this.labelStart.Name = "labelStart";
			this.labelStart.Size = new System.Drawing.Size(40, 20);
			this.labelStart.Text = "Start:";
			// 
			// dateTimePickerStart
			// 
			this.dateTimePickerStart.CustomFormat = "yyyy-MM-dd HH:mm";
			this.dateTimePickerStart.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dateTimePickerStart.Location = new System.Drawing.Point(56, 6);
			this.dateTimePickerStart.Name = "dateTimePickerStart";
			this.dateTimePickerStart.Size = new System.Drawing.Size(140, 20);
			this.dateTimePickerStart.TabIndex = 0;
			// 
			// labelEnd
			// 
			this.labelEnd.Location = new System.Drawing.Point(224, 9);
			this.labelEnd.Name = "labelEnd";
			this.labelEnd.Size = new System.Drawing.Size(40, 20);
			this.labelEnd.Text = "End:";
			// 
			// dateTimePickerEnd
			// 
			this.dateTimePickerEnd.CustomFormat = "yyyy-MM-dd HH:mm";
			this.dateTimePickerEnd.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dateTimePickerEnd.Location = new System.Drawing.Point(272, 6);
			this.dateTimePickerEnd.Name = "dateTimePickerEnd";
			this.dateTimePickerEnd.Size = new System.Drawing.Size(140, 20);
			this.dateTimePickerEnd.TabIndex = 1;
			// 
			// groupBoxRecurrence
			// 
			this.groupBoxRecurrence.Controls.Add(this.radioButtonOnce);
			this.groupBoxRecurrence.Controls.Add(this.radioButtonDaily);
			this.groupBoxRecurrence.Controls.Add(this.radioButtonWeekly);
			this.groupBoxRecurrence.Controls.Add(this.radioButtonYearly);
			this.groupBoxRecurrence.Controls.Add(this.radioButtonMonthly);
			this.groupBoxRecurrence.Controls.Add(this.panelDaily);
			this.groupBoxRecurrence.Controls.Add(this.panelWeekly);
			this.groupBoxRecurrence.Controls.Add(this.panelDayOfMonth);
			this.groupBoxRecurrence.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBoxRecurrence.Name = "groupBoxRecurrence";
			this.groupBoxRecurrence.Size = new System.Drawing.Size(424, 134);
			this.groupBoxRecurrence.TabIndex = 2;
			this.groupBoxRecurrence.TabStop = false;
			this.groupBoxRecurrence.Text = "Recurrence pattern";
			// 
			// radioButtonOnce
			// 
			this.radioButtonOnce.Location = new System.Drawing.Point(8, 18);
			this.radioButtonOnce.Name = "radioButtonOnce";
			this.radioButtonOnce.Size = new System.Drawing.Size(80, 22);
			this.radioButtonOnce.TabIndex = 0;
			this.radioButtonOnce.Text = "Once";
			this.radioButtonOnce.CheckedChanged += new System.EventHandler(this.radioButtonPattern_CheckedChanged);
			// 
			// radioButtonDaily
			// 
			this.radioButtonDaily.Location = new System.Drawing.Point(8, 40);
			this.radioButtonDaily.Name = "radioButtonDaily";
			this.radioButtonDaily.Size = new System.Drawing.Size(80, 22);
			this.radioButtonDaily.TabIndex = 1;
			this.radioButtonDaily.Text = "Daily";
			this.radioButtonDaily.CheckedChanged += new System.EventHandler(this.radioButtonPattern_CheckedChanged);
			// 
			// radioButtonWeekly
			// 
			this.radioButtonWeekly.Location = new System.Drawing.Point(8, 62);
			this.radioButtonWeekly.Name = "radioButtonWeekly";
			this.radioButtonWeekly.Size = new System.Drawing.Size(80, 22);
			this.radioButtonWeekly.TabIndex = 2;
			this.radioButtonWeekly.Text = "Weekly";
			this.radioButtonWeekly.CheckedChanged += new System.EventHandler(this.radioButtonPattern_CheckedChanged);
			// 
			// radioButtonYearly
			// 
			this.radioButtonYearly.Location = new System.Drawing.Point(8, 84);
			this.radioButtonYearly.Name = "radioButtonYearly";
			this.radioButtonYearly.Size = new System.Drawing.Size(80, 22);
			this.radioButtonYearly.TabIndex = 3;
			this.radioButtonYearly.Text = "Yearly";
			this.radioButtonYearly.CheckedChanged += new System.EventHandler(this.radioButtonPattern_CheckedChanged);
			// 
			// radioButtonMonthly
			// 
			this.radioButtonMonthly.Location = new System.Drawing.Point(8, 106);
			this.radioButtonMonthly.Name = "radioButtonMonthly";
			this.radioButtonMonthly.Size = new System.Drawing.Size(80, 22);
			this.radioButtonMonthly.TabIndex = 4;
			this.radioButtonMonthly.Text = "Monthly";
			this.radioButtonMonthly.CheckedChanged += new System.EventHandler(this.radioButtonPattern_CheckedChanged);
			// 
			// panelDaily
			// 
			this.panelDaily.Controls.Add(this.radioButtonEveryDay);
			this.panelDaily.Controls.Add(this.radioButtonWeekday);
			this.panelDaily.Controls.Add(this.radioButtonWeekendDay);
			this.panelDaily.Location = new System.Drawing.Point(96, 16);
			this.panelDaily.Name = "panelDaily";
			this.panelDaily.Size = new System.Drawing.Size(320, 110);
			this.panelDaily.TabIndex = 5;
			// 
			// radioButtonEveryDay
			// 
			this.radioButtonEveryDay.Location = new System.Drawing.Point(0, 2);
			this.radioButtonEveryDay.Name = "radioButtonEveryDay";
			this.radioButtonEveryDay.Size = new System.Drawing.Size(200, 22);
			this.radioButtonEveryDay.TabIndex = 0;
			this.radioButtonEveryDay.Text = "Every day";
			// 
			// radioButtonWeekday
			// 
			this.radioButtonWeekday.Location = new System.Drawing.Point(0, 24);
			this.radioButtonWeekday.Name = "radioButtonWeekday";
			this.radioButtonWeekday.Size = new System.Drawing.Size(200, 22);
			this.radioButtonWeekday.TabIndex = 1;
			this.radioButtonWeekday.Text = "Every weekday";
			// 
			// radioButtonWeekendDay
			// 
			this.radioButtonWeekendDay.Location = new System.Drawing.Point(0, 46);
			this.radioButtonWeekendDay.Name = "radioButtonWeekendDay";
			this.radioButtonWeekendDay.Size = new System.Drawing.Size(200, 22);
			this.radioButtonWeekendDay.TabIndex = 2;
			this.radioButtonWeekendDay.Text = "Every weekend day";
			// 
			// panelWeekly
			// 
			this.panelWeekly.Controls.Add(this.checkBoxMonday);
			this.panelWeekly.Controls.Add(this.checkBoxTuesday);
			this.panelWeekly.Controls.Add(this.checkBoxWednesday);
			this.panelWeekly.Controls.Add(this.checkBoxThursday);
			this.panelWeekly.Controls.Add(this.checkBoxFriday);
			this.panelWeekly.Controls.Add(this.checkBoxSaturday);
			this.panelWeekly.Controls.Add(this.checkBoxSunday);
			this.panelWeekly.Location = new System.Drawing.Point(96, 16);
			this.panelWeekly.Name = "panelWeekly";
			this.panelWeekly.Size = new System.Drawing.Size(320, 110);
			this.panelWeekly.TabIndex = 6;
			// 
			// checkBoxMonday
			// 
			this.checkBoxMonday.Location = new System.Drawing.Point(0, 2);
			this.checkBoxMonday.Name = "checkBoxMonday";
			this.checkBoxMonday.Size = new System.Drawing.Size(96, 22);
			this.checkBoxMonday.TabIndex = 0;
			this.checkBoxMonday.Text = "Monday";
			// 
			// checkBoxTuesday
			// 
			this.checkBoxTuesday.Location = new System.Drawing.Point(104, 2);
			this.checkBoxTuesday.Name = "checkBoxTuesday";
			this.checkBoxTuesday.Size = new System.Drawing.Size(96, 22);
			this.checkBoxTuesday.TabIndex = 1;
			this.checkBoxTuesday.Text = "Tuesday";
			// 
			// checkBoxWednesday
			// 
			this.checkBoxWednesday.Location = new System.Drawing.Point(208, 2);
			this.checkBoxWednesday.Name = "checkBoxWednesday";
			this.checkBoxWednesday.Size = new System.Drawing.Size(104, 22);
			this.checkBoxWednesday.TabIndex = 2;
			this.checkBoxWednesday.Text = "Wednesday";
			// 
			// checkBoxThursday
			// 
			this.checkBoxThursday.Location = new System.Drawing.Point(0, 24);
			this.checkBoxThursday.Name = "checkBoxThursday";
			this.checkBoxThursday.Size = new System.Drawing.Size(96, 22);
			this.checkBoxThursday.TabIndex = 3;
			this.checkBoxThursday.Text = "Thursday";
			// 
			// checkBoxFriday
			// 
			this.checkBoxFriday.Location = new System.Drawing.Point(104, 24);
			this.checkBoxFriday.Name = "checkBoxFriday";
			this.checkBoxFriday.Size = new System.Drawing.Size(96, 22);
			this.checkBoxFriday.TabIndex = 4;
			this.checkBoxFriday.Text = "Friday";
			// 
			// checkBoxSaturday
			// 
			this.checkBoxSaturday.Location = new System.Drawing.Point(208, 24);
			this.checkBoxSaturday.Name = "checkBoxSaturday";
			this.checkBoxSaturday.Size = new System.Drawing.Size(104, 22);
			this.checkBoxSaturday.TabIndex = 5;
			this.checkBoxSaturday.Text = "Saturday";
			// 
			// checkBoxSunday
			// 
			this.checkBoxSunday.Location = new System.Drawing.Point(0, 46);
			this.checkBoxSunday.Name = "checkBoxSunday";
			this.checkBoxSunday.Size = new System.Drawing.Size(96, 22);
			this.checkBoxSunday.TabIndex = 6;
			this.checkBoxSunday.Text = "Sunday";
			// 
			// panelDayOfMonth
			// 
			this.panelDayOfMonth.Controls.Add(this.radioButtonOnDate);
			this.panelDayOfMonth.Controls.Add(this.radioButtonOnThe);
			this.panelDayOfMonth.Controls.Add(this.comboBoxOccurs);
			this.panelDayOfMonth.Controls.Add(this.comboBoxDay);
			this.panelDayOfMonth.Controls.Add(this.labelOfMonth);
			this.panelDayOfMonth.Location = new System.Drawing.Point(96, 16);
			this.panelDayOfMonth.Name = "panelDayOfMonth";
			this.panelDayOfMonth.Size = new System.Drawing.Size(320, 110);
			this.panelDayOfMonth.TabIndex = 7;
			// 
			// radioButtonOnDate
			// 
			this.radioButtonOnDate.Location = new System.Drawing.Point(0, 2);
			this.radioButtonOnDate.Name = "radioButtonOnDate";
			this.radioButtonOnDate.Size = new System.Drawing.Size(200, 22);
			this.radioButtonOnDate.TabIndex = 0;
			this.radioButtonOnDate.Text = "On the date";
			// 
			// radioButtonOnThe
			// 
			this.radioButtonOnThe.Location = new System.Drawing.Point(0, 28);
			this.radioButtonOnThe.Name = "radioButtonOnThe";
			this.radioButtonOnThe.Size = new System.Drawing.Size(64, 22);
			this.radioButtonOnThe.TabIndex = 1;
			this.radioButtonOnThe.Text = "On the";
			this.radioButtonOnThe.CheckedChanged += new System.EventHandler(this.radioButtonOnThe_CheckedChanged);
			// 
			// comboBoxOccurs
			// 
			this.comboBoxOccurs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxOccurs.Items.AddRange(new object[] { "first", "second", "third", "fourth", "last" });
			this.comboBoxOccurs.Location = new System.Drawing.Point(64, 28);
			this.comboBoxOccurs.Name = "comboBoxOccurs";
			this.comboBoxOccurs.Size = new System.Drawing.Size(72, 21);
			this.comboBoxOccurs.TabIndex = 2;
			// 
			// comboBoxDay
			// 
			this.comboBoxDay.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxDay.Items.AddRange(new object[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday",
				"day", "weekday", "weekend day" });
			this.comboBoxDay.Location = new System.Drawing.Point(140, 28);
			this.comboBoxDay.Name = "comboBoxDay";
			this.comboBoxDay.Size = new System.Drawing.Size(100, 21);
			this.comboBoxDay.TabIndex = 3;
			// 
			// labelOfMonth
			// 
			this.labelOfMonth.Location = new System.Drawing.Point(244, 31);
			this.labelOfMonth.Name = "labelOfMonth";
			this.labelOfMonth.Size = new System.Drawing.Size(76, 20);
			this.labelOfMonth.Text = "of the month";
			// 
			// groupBoxRange
			// 
			this.groupBoxRange.Controls.Add(this.labelRangeStart);
			this.groupBoxRange.Controls.Add(this.dateTimePickerRangeStart);
			this.groupBoxRange.Controls.Add(this.labelRangeEnd);
			this.groupBoxRange.Controls.Add(this.dateTimePickerRangeEnd);
			this.groupBoxRange.Controls.Add(this.checkBoxNoEnd);
			this.groupBoxRange.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBoxRange.Name = "groupBoxRange";
			this.groupBoxRange.Size = new System.Drawing.Size(424, 52);
			this.groupBoxRange.TabIndex = 3;
			this.groupBoxRange.TabStop = false;
			this.groupBoxRange.Text = "Range of recurrence";
			// 
			// labelRangeStart
			// 
			this.labelRangeStart.Location = new System.Drawing.Point(8, 23);
			this.labelRangeStart.Name = "labelRangeStart";
			this.labelRangeStart.Size = new System.Drawing.Size(40, 20);
			this.labelRangeStart.Text = "Start:";
			// 
			// dateTimePickerRangeStart
			// 
			this.dateTimePickerRangeStart.Format = System.Windows.Forms.DateTimePickerFormat.Short;
			this.dateTimePickerRangeStart.Location = new System.Drawing.Point(48, 20);
			this.dateTimePickerRangeStart.Name = "dateTimePickerRangeStart";
			this.dateTimePickerRangeStart.Size = new System.Drawing.Size(100, 20);
			this.dateTimePickerRangeStart.TabIndex = 0;
			// 
			// labelRangeEnd
			// 
			this.labelRangeEnd.Location = new System.Drawing.Point(160, 23);
			this.labelRangeEnd.Name = "labelRangeEnd";
			this.labelRangeEnd.Size = new System.Drawing.Size(36, 20);
			this.labelRangeEnd.Text = "End:";
			// 
			// dateTimePickerRangeEnd
			// 
			this.dateTimePickerRangeEnd.Format = System.Windows.Forms.DateTimePickerFormat.Short;
			this.dateTimePickerRangeEnd.Location = new System.Drawing.Point(196, 20);
			this.dateTimePickerRangeEnd.Name = "dateTimePickerRangeEnd";
			this.dateTimePickerRangeEnd.Size = new System.Drawing.Size(100, 20);
			this.dateTimePickerRangeEnd.TabIndex = 1;
			// 
			// checkBoxNoEnd
			// 
			this.checkBoxNoEnd.Location = new System.Drawing.Point(308, 20);
			this.checkBoxNoEnd.Name = "checkBoxNoEnd";
			this.checkBoxNoEnd.Size = new System.Drawing.Size(108, 22);
			this.checkBoxNoEnd.TabIndex = 2;
			this.checkBoxNoEnd.Text = "No end date";
			this.checkBoxNoEnd.CheckedChanged += new System.EventHandler(this.checkBoxNoEnd_CheckedChanged);
			// 
			// panelButtons
			// 
			this.panelButtons.Controls.Add(this.buttonOK);
			this.panelButtons.Controls.Add(this.buttonCancel);
			this.panelButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelButtons.Name = "panelButtons";
			this.panelButtons.Size = new System.Drawing.Size(424, 36);
			this.panelButtons.TabIndex = 4;
			// 
			// buttonOK
			// 
			this.buttonOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonOK.Location = new System.Drawing.Point(260, 6);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 0;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonCancel.Location = new System.Drawing.Point(341, 6);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 1;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// RegimeDefinition
			// 
			// Docked controls are laid out from the last added, so this order stacks the panels
			// from the top: regime, times, recurrence, range, and the buttons at the bottom.
			this.Controls.Add(this.panelButtons);
			this.Controls.Add(this.groupBoxRange);
			this.Controls.Add(this.groupBoxRecurrence);
			this.Controls.Add(this.panelTimes);
			this.Controls.Add(this.panelRegime);
			this.Name = "RegimeDefinition";
			this.Size = new System.Drawing.Size(424, 340);
			this.panelRegime.ResumeLayout(false);
			this.panelTimes.ResumeLayout(false);
			this.groupBoxRecurrence.ResumeLayout(false);
			this.panelDaily.ResumeLayout(false);
			this.panelWeekly.ResumeLayout(false);
			this.panelDayOfMonth.ResumeLayout(false);
			this.groupBoxRange.ResumeLayout(false);
			this.panelButtons.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

		#region public methods
		/// <summary>
		/// Shows a regime row for editing. sRegimes are the regime IDs offered as parent, besides
		/// "none"; the regime itself is left out. Nothing is written to the row before OK.
		/// </summary>
		public void initialiseRegimeGUI(tblRegimesRow oRegime, string[] sRegimes)
		{
			m_oRegime = oRegime;
			textBoxRegimeID.Text = oRegime.RegimeID;
			textBoxDescription.Text = oRegime.Description;
			comboBoxParent.Items.Clear();
			comboBoxParent.Items.Add("none");
			foreach (string sRegime in sRegimes)
			{
				if (sRegime != oRegime.RegimeID)
					comboBoxParent.Items.Add(sRegime);
			}
			// "none" sits at index 0; a parent that is not in the list gives IndexOf -1, which
			// leaves nothing selected.
			comboBoxParent.SelectedIndex = comboBoxParent.Items.IndexOf(oRegime.ParentRegime);
			// The start picker is set in displayRecurrence because both modes share it; the end
			// time belongs to regimes only.
			dateTimePickerEnd.Value = oRegime.EndDateTime;
			dateTimePickerRangeStart.Value = oRegime.RangeStart;
			dateTimePickerRangeEnd.Value = oRegime.RangeEnd;
			// Checking the box raises checkBoxNoEnd_CheckedChanged, which disables the range end
			// picker.
			checkBoxNoEnd.Checked = oRegime.RangeEnd == NO_END_DATE;
			displayRecurrence(oRegime.StartDateTime, oRegime.RecurrencePattern, oRegime.NumericDay, oRegime.YearlyDay, oRegime.YearlyOccurs);
			showMode(false);
		}

		/// <summary>
		/// Names the contract whose peak reset initialisePeakResetGUI shows.
		/// </summary>
		public virtual void ContractID(string sContractID)
		{
			// Only stores the ID; nothing is loaded until initialisePeakResetGUI runs.
			m_sContractID = sContractID;
		}

		/// <summary>
		/// Loads the tariff data and shows the contract's peak reset row, adding one (a one-off reset
		/// today) when the contract has none. ContractID must be called first.
		/// </summary>
		public virtual void initialisePeakResetGUI()
		{
			oRGFuncs = new RegimeFunctions();
			oRGFuncs.Connect();
			// td is the TariffData that getRegimes returns; the edited row lives in its
			// tblPeakReset table, and OK hands td back to oRGFuncs to save.
			td = oRGFuncs.getRegimes();

			tblPeakResetRow[] oRows = (tblPeakResetRow[])td.tblPeakReset.Select("ContractID='" + m_sContractID + "'");
			if (oRows.Length == 0)
			{
				// Added rows are removed again by RejectChanges if the user cancels.
				m_oPeakReset = td.tblPeakReset.AddtblPeakResetRow(m_sContractID, DateTime.Today, 0, 0, "", "");
			}
			else
			{
				// If the contract has several rows, only the first is edited.
				m_oPeakReset = oRows[0];
			}
			displayRecurrence(m_oPeakReset.ResetDate, m_oPeakReset.RecurrencePattern, m_oPeakReset.NumericDay, m_oPeakReset.YearlyDay, m_oPeakReset.YearlyOccurs);
			showMode(true);
		}

		/// <summary>
		/// Returns the next peak reset of the contract as it stands in the data, so the values
		/// chosen count once OK has written them.
		/// </summary>
		public virtual DateTime getPeakTime()
		{
			// oRGFuncs is set only in initialisePeakResetGUI, so that call must come first.
			return oRGFuncs.getPeakResetTime(m_sContractID);
		}

		/// <summary>
		/// <para>Description	: Inherited interface method.</para>
		/// <para>Arguments		: None</para>
		/// <para>Return		: None</para>
		/// </summary>
		public virtual void AddEventSink(RegimeEditorEvent eventSink)
		{
			// A null sink is replaced by a fresh RegimeEditorEvent, as in the other controls.
			if (eventSink == null)
				eventSink = new RegimeEditorEvent();
			// The sink is used only in peak reset mode, by buttonOK_Click and buttonCancel_Click.
			eventSrc = eventSink;
		}
		#endregion

		#region private methods
		/// <summary>
		/// Shows the parts of one mode: the regime fields, end time and range for a regime, the
		/// monthly pattern for a peak reset.
		/// </summary>
		private void showMode(bool bPeakReset)
		{
			panelRegime.Visible = !bPeakReset;
			labelEnd.Visible = !bPeakReset;
			dateTimePickerEnd.Visible = !bPeakReset;
			groupBoxRange.Visible = !bPeakReset;
			// The monthly pattern is offered for peak resets only, so in regime mode the widgets
			// can give only patterns 0 to 3.
			radioButtonMonthly.Visible = bPeakReset;
			labelStart.Text = bPeakReset ? "Reset:" : "Start:";
		}

		/// <summary>
		/// Puts the shared recurrence fields on the widgets. NumericDay is read by the pattern:
		/// the daily choice, the weekly day mask, or 0 on the date / 1 on the YearlyOccurs
		/// YearlyDay of the month.
		/// </summary>
		private void displayRecurrence(DateTime dtStart, int nPattern, int nNumericDay, string sYearlyDay, string sYearlyOccurs)
		{
			dateTimePickerStart.Value = dtStart;
			m_aPatternButtons[nPattern].Checked = true;
			// NumericDay picks the daily button only for a daily pattern; every other pattern
			// preselects Every day, so switching to Daily starts there.
			m_aDailyButtons[nPattern == 1 ? nNumericDay : 0].Checked = true;
			for (int nDay = 0; nDay < m_aDayChecks.Length; nDay++)
			{
				// A box is checked only for a weekly pattern (2) whose mask has its bit; a
				// NumericDay of 17 (1 + 16) checks Monday and Friday.
				m_aDayChecks[nDay].Checked = nPattern == 2 && (nNumericDay & (1 << nDay)) != 0;
			}
			// Patterns 3 and 4, yearly and monthly, share the day-of-month panel, and NumericDay 1
			// selects the On the choice.
			if (nPattern >= 3 && nNumericDay == 1)
				radioButtonOnThe.Checked = true;
			else
				radioButtonOnDate.Checked = true;
			// The stored texts are matched against the combo items; a text not in the list, such
			// as an empty one, leaves the combo unselected.
			comboBoxOccurs.SelectedIndex = comboBoxOccurs.Items.IndexOf(sYearlyOccurs);
			comboBoxDay.SelectedIndex = comboBoxDay.Items.IndexOf(sYearlyDay);
			// Setting Checked to the value a button already has raises no CheckedChanged event, so
			// both handlers are called here to bring enabling and panel visibility in line.
			radioButtonOnThe_CheckedChanged(this, EventArgs.Empty);
			radioButtonPattern_CheckedChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// The RecurrencePattern of the checked pattern button.
		/// </summary>
		private int getRecurrencePattern()
		{
			// Gives -1 when no pattern button is checked.
			return Array.FindIndex(m_aPatternButtons, oButton => oButton.Checked);
		}

		/// <summary>
		/// The NumericDay that the widgets of the chosen pattern give; 0 for a one-off.
		/// </summary>
		private int getNumericDay()
		{
			int nNumericDay = 0;
			switch (getRecurrencePattern())
			{
				case 1:
					nNumericDay = Array.FindIndex(m_aDailyButtons, oButton => oButton.Checked);
					break;
				case 2:
					// Adds bit n for each checked box n; with Monday and Friday checked, 1 << 0
					// plus 1 << 4 gives 17.
					for (int nDay = 0; nDay < m_aDayChecks.Length; nDay++)
					{
						if (m_aDayChecks[nDay].Checked)
							nNumericDay += 1 << nDay;
					}
					break;
				case 3:
				case 4:
					nNumericDay = radioButtonOnThe.Checked ? 1 : 0;
					break;
			}
			return nNumericDay;
		}

		private void radioButtonPattern_CheckedChanged(object sender, System.EventArgs e)
		{
			int nPattern = getRecurrencePattern();
			// The three panels share one location, so only the one for the chosen pattern is
			// shown; a pattern of -1 or 0 hides them all.
			panelDaily.Visible = nPattern == 1;
			panelWeekly.Visible = nPattern == 2;
			panelDayOfMonth.Visible = nPattern == 3 || nPattern == 4;
		}

		private void radioButtonOnThe_CheckedChanged(object sender, System.EventArgs e)
		{
			// The occurrence and day combos apply only to the On the choice.
			comboBoxOccurs.Enabled = radioButtonOnThe.Checked;
			comboBoxDay.Enabled = radioButtonOnThe.Checked;
		}

		private void checkBoxNoEnd_CheckedChanged(object sender, System.EventArgs e)
		{
			dateTimePickerRangeEnd.Enabled = !checkBoxNoEnd.Checked;
		}

		/// <summary>
		/// Writes the widgets to the row. A peak reset is then saved and the host told; a regime is
		/// left for the caller of the dialog to save.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			if (m_oPeakReset != null)
			{
				// In this mode, the start picker's value is the reset date and time.
				m_oPeakReset.ResetDate = dateTimePickerStart.Value;
				m_oPeakReset.RecurrencePattern = getRecurrencePattern();
				m_oPeakReset.NumericDay = getNumericDay();
				// The combos' item texts are stored, so displayRecurrence can find them again by
				// IndexOf.
				m_oPeakReset.YearlyDay = comboBoxDay.Text;
				m_oPeakReset.YearlyOccurs = comboBoxOccurs.Text;
				// Hands back the data set holding the edited row before UpdateRegimeValues is
				// called.
				oRGFuncs.Regimes = td;
				oRGFuncs.UpdateRegimeValues();
				if (eventSrc != null)
				{
					eventSrc.FireMessageEvent("Peak reset saved for contract - " + m_sContractID,
						RegimeFunctions.ATEseverity.ERROR_SEVERITY_INFO);
					// false marks OK; buttonCancel_Click passes true.
					eventSrc.FireButtonClickEvent(false);
				}
			}
			else
			{
				m_oRegime.RegimeID = textBoxRegimeID.Text;
				m_oRegime.Description = textBoxDescription.Text;
				m_oRegime.StartDateTime = dateTimePickerStart.Value;
				m_oRegime.EndDateTime = dateTimePickerEnd.Value;
				m_oRegime.RecurrencePattern = getRecurrencePattern();
				m_oRegime.NumericDay = getNumericDay();
				m_oRegime.YearlyDay = comboBoxDay.Text;
				m_oRegime.YearlyOccurs = comboBoxOccurs.Text;
				m_oRegime.RangeStart = dateTimePickerRangeStart.Value;
				// When No end date is checked, the range end picker's value is ignored and
				// NO_END_DATE is stored instead.
				m_oRegime.RangeEnd = checkBoxNoEnd.Checked ? NO_END_DATE : dateTimePickerRangeEnd.Value;
				// Choosing none stores the text none, which initialiseRegimeGUI finds again at
				// index 0.
				m_oRegime.ParentRegime = comboBoxParent.Text;
			}
			// m_oRegime is null in peak reset mode; FormTestNewRegimeDef uses only the
			// DialogResult.
			if (ExitControl != null)
				ExitControl(this, DialogResult.OK, m_oRegime);
		}

		/// <summary>
		/// Leaves a regime row untouched; a peak reset row drops its unsaved changes (an added row
		/// leaves the table).
		/// </summary>
		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			if (m_oPeakReset != null)
			{
				m_oPeakReset.RejectChanges();
				if (eventSrc != null)
					eventSrc.FireButtonClickEvent(true);
			}
			// In regime mode the widgets were never copied to the row, so the row keeps its
			// earlier values.
			if (ExitControl != null)
				ExitControl(this, DialogResult.Cancel, m_oRegime);
		}
		#endregion
	}
}
