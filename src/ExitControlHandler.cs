/*
 * Delegate for leaving a control; it passes the sender, the dialog result and a tblRegimesRow.
 */
namespace BelneLia.AURegimePricing
{
    using BelneLia.ATUDataManager;
    using System.Windows.Forms;
    using static BelneLia.ATUDataManager.TariffData;

    public delegate void ExitControlHandler(object Sender, DialogResult dResult, tblRegimesRow oRow);
}
