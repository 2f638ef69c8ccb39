/*
 * COM interface whose two methods fire the button click and message events, with the same
 * arguments as the two IRegimeEditorEvent callbacks.
 */
namespace BelneLia.AURegimePricing
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("FCD0BDDF-65B2-425C-B6BF-64E3F15C4076"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRegimeEditorEventExecuter
    {
        void FireButtonClickEvent(bool CancelChanges);
        void FireMessageEvent(string message, RegimeFunctions.ATEseverity severity);
    }
}
