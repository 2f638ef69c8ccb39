/*
 * COM interface for a tier regimes control: it sets the tier by ID, sets up its GUI and accepts a
 * RegimeEditorEvent sink.
 */
namespace BelneLia.AURegimePricing
{
    using System;
    using System.Runtime.InteropServices;
    using BelneLia.ATUDataManager;
    using static BelneLia.ATUDataManager.TariffData;

    [Guid("12E6EAB9-AB8A-46C4-B477-9644791544D4"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITierRegimesControl
    {
        void initialiseGUI();
        void TierID(string sTierID);
        void AddEventSink(RegimeEditorEvent eventSink);
    }
}
