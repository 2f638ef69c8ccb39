/*
 * COM view interface that sets up its display and accepts a RegimeEditorEvent sink.
 */
namespace BelneLia.AURegimePricing
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("DA5E8830-05B2-489B-830C-89275E20861B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRegimesView
    {
        void InitialiseDisplay();
        void AddEventSink(RegimeEditorEvent eventSink);
    }
}
