/*
 * Callback interface, called through IDispatch, for a button click with a cancel flag and for a
 * message with a severity; the two members match the ButtonClick and Message delegates.
 */
namespace BelneLia.AURegimePricing
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("6D17A1C0-18B2-465B-A515-6DF3E79653FA"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRegimeEditorEvent
    {
        void OnClickButton(bool CancelChanges);
        void OnMessage(string message, RegimeFunctions.ATEseverity severity);
    }
}
