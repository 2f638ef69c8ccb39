namespace BelneLia.AURegimePricing
{
	using System.Windows.Forms;

	/// <summary>
	/// The text box that TierRegimesControl lays over a grid cell to edit it. Tab is taken as input,
	/// so it reaches KeyPress and moves the edit to the next cell instead of leaving the control.
	/// </summary>
	public class EditTextBox : TextBox
	{
		protected override bool IsInputKey(Keys keyData)
		{
			if ((keyData & Keys.KeyCode) == Keys.Tab)
			{
				return true;
			}
			return base.IsInputKey(keyData);
		}
	}
}
