using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BelneLia.AURegimePricing
{
    /// <summary>
    /// This class exposes the interface for the regime editor event. The regime
    /// editor fires this event when a button has been pressed or when a message
    /// needs to be sent to the parent application.
    /// </summary>
    [ProgId("BelneLia.AURegimePricing.RegimeEditorEvent")]
    [Guid("B498040B-E69D-4484-8ECB-C0B85550318F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IRegimeEditorEvent))]
    public class RegimeEditorEvent : IRegimeEditorEventExecuter
    {
        /// <summary>
        /// Event to receive when an ok or cancel button is pressed.
        /// </summary>
        public event BelneLia.AURegimePricing.ButtonClick OnClickButton;
        /// <summary>
        /// Event to receive when a message should be displayed.
        /// </summary>
        public event Message OnMessage;
        /// <summary>
        /// Method to raise an event for when the OK or Cancel button is pressed.
        /// </summary>
        public virtual void FireButtonClickEvent(bool CancelChanges)
        {
            // An event with no subscriber is not raised.
            OnClickButton?.Invoke(CancelChanges);
        }
        /// <summary>
        /// Method to raise an event for when we should display a message.
        /// </summary>
        public virtual void FireMessageEvent(string message, RegimeFunctions.ATEseverity severity)
        {
            OnMessage?.Invoke(message, severity);
        }
    }
}
