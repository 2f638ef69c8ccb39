/*
 * Delegate for a button click, carrying whether changes are cancelled; it is hidden from COM.
 */
namespace BelneLia.AURegimePricing
{
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public delegate void ButtonClick(bool CancelChanges);
}
