/*
 * COM interface, called by name through IDispatch, for a regime definition component: it takes a
 * contract ID, sets up a peak reset GUI and returns a peak time.
 */
namespace BelneLia.AURegimePricing
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("BB50E7A5-9F3C-4E3C-AF66-79103FAB72BA"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRegimeDefinition
    {
        void initialisePeakResetGUI();
        void ContractID(string sContractID);
        DateTime getPeakTime();
        void AddEventSink(RegimeEditorEvent eventSink);
    }
}
