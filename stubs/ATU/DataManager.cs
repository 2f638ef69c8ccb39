// Stand-in for the maker's BelneLia.ATUDataManager.DataManager, which can't be had here: it keeps
// the tariff data and the adapters that RegimeFunctions hands on, and saves each table through its
// adapter.
namespace BelneLia.ATUDataManager
{
	using System.Data.SqlClient;

	/// <summary>
	/// Saves the tariff tables back to the database.
	/// </summary>
	public class DataManager
	{
		private static DataManager m_oDataManager;

		private TariffData m_oTariffData;
		private SqlDataAdapter m_oRegimeAdpt;
		private SqlDataAdapter m_oTierPriceRegimeAdpt;
		private SqlDataAdapter m_oTierPriceAdpt;
		private SqlDataAdapter m_oPeakResetAdpt;

		/// <summary>
		/// Returns the one data manager of the process.
		/// </summary>
		public static DataManager GetDataManager()
		{
			if (m_oDataManager == null)
			{
				m_oDataManager = new DataManager();
			}
			return m_oDataManager;
		}

		/// <summary>
		/// Takes the tariff data to save and the adapters whose commands write each table.
		/// </summary>
		public void SetTariffData(TariffData oTariffData, SqlDataAdapter oRegimeAdpt, SqlDataAdapter oTierPriceRegimeAdpt, SqlDataAdapter oTierPriceAdpt, SqlDataAdapter oPeakResetAdpt)
		{
			m_oTariffData = oTariffData;
			m_oRegimeAdpt = oRegimeAdpt;
			m_oTierPriceRegimeAdpt = oTierPriceRegimeAdpt;
			m_oTierPriceAdpt = oTierPriceAdpt;
			m_oPeakResetAdpt = oPeakResetAdpt;
		}

		public void SaveTariffDataRegimesTable()
		{
			m_oRegimeAdpt.Update(m_oTariffData.tblRegimes);
		}

		public void SaveTariffDataTierPriceRegimeTable()
		{
			m_oTierPriceRegimeAdpt.Update(m_oTariffData.tblTierPriceRegime);
		}

		public void SaveTariffDataTierPricesTable()
		{
			m_oTierPriceAdpt.Update(m_oTariffData.tblTierPrices);
		}

		public void SaveTariffDataPeakResetTable()
		{
			m_oPeakResetAdpt.Update(m_oTariffData.tblPeakReset);
		}
	}
}
