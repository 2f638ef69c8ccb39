/*
 * COM pricing interface: it connects, reads a tier's price at one instant or over a period,
 * returns the regimes as TariffData and looks up a contract's peak reset time.
 */
namespace BelneLia.AURegimePricing
{
    using BelneLia.ATUDataManager;
    using System;
    using System.Runtime.InteropServices;

    [Guid("16856E8F-2C15-4517-8D84-D7EC30359330"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRegimeFunctions
    {
        void Connect();
        double getPriceForTier(string sTierID, DateTime dt);
        /// <summary>
        /// Takes a start and end time, where getPriceForTier takes one instant.
        /// </summary>
        double getPeriodPriceForTier(string sTierID, DateTime startTime, DateTime endTime);
        void AddEventSink(RegimeEditorEvent eventSink);
        TariffData getRegimes();
        DateTime getPeakResetTime(string sContractID);
    }
}
