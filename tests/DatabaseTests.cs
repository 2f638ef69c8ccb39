/*
 * Runs RegimeFunctions against a tariff database that is created again for each test and seeded
 * with known rows. The tests check three things: that the three Connect overloads load the same
 * data, that UpdateRegimeValues writes inserts, edits and deletes in every table back, and that
 * setup faults come out as exceptions with fixed messages. Data that was written is checked by
 * reading the database again with Load(), apart from RegimeFunctions.
 */
namespace BelneLia.AURegimePricing.Tests
{
	using System;
	using System.Data.SqlClient;
	using BelneLia.ATUDataManager;
	using BelneLia.TariffDbServer;
	using Microsoft.Win32;
	using Xunit;

	/// <summary>
	/// Loading from and saving to the tariff database stand-in through the registry's connection.
	/// </summary>
	public class DatabaseTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance of this class for each test, so each test gets its own
		/// database from the default seed, and Dispose releases it after that test.
		/// </summary>
		private readonly TariffDatabase m_oDatabase = new TariffDatabase();

		public void Dispose()
		{
			m_oDatabase.Dispose();
		}

		/// <summary>
		/// These are the row counts of the default seed in each table, so any change to the seed
		/// file has to be matched here.
		/// </summary>
		private static void AssertSeed(TariffData oData)
		{
			Assert.Equal(2, oData.tblContracts.Rows.Count);
			Assert.Equal(3, oData.Tiers.Rows.Count);
			Assert.Equal(7, oData.tblRegimes.Rows.Count);
			Assert.Equal(8, oData.tblTierPrices.Rows.Count);
			Assert.Equal(8, oData.tblTierPriceRegime.Rows.Count);
			Assert.Single(oData.tblPeakReset.Rows);
		}

		[Fact]
		public void EachConnectLoadsTheSeedData()
		{
			RegimeFunctions oFunctions = new RegimeFunctions();
			// Without arguments, Connect takes its connection from the registry, and the last test
			// shows that it fails when that value is gone.
			oFunctions.Connect();
			AssertSeed(oFunctions.Regimes);
			// Monday 2026-12-14 10:00 is in Peak, which T1 prices at 20.
			Assert.Equal(20.0, oFunctions.getPriceForTier("T1", new DateTime(2026, 12, 14, 10, 0, 0)));

			oFunctions = new RegimeFunctions();
			// The same seed loads from a connection string, and here the result is reached through
			// getRegimes() rather than the Regimes property.
			oFunctions.Connect(m_oDatabase.ConnectionString);
			AssertSeed(oFunctions.getRegimes());
			// It saves as Connect() does.
			((TariffData.tblTierPricesRow)oFunctions.Regimes.tblTierPrices.Select("ID='T1.Peak'")[0]).Price = 22.5;
			// The edit is read back with a separate Load(), so only a real write to the database
			// passes the check.
			oFunctions.UpdateRegimeValues();
			Assert.Equal(22.5, ((TariffData.tblTierPricesRow)m_oDatabase.Load().tblTierPrices.Select("ID='T1.Peak'")[0]).Price);
			oFunctions = new RegimeFunctions();
			oFunctions.Connect(new SqlConnection(m_oDatabase.ConnectionString));
			AssertSeed(oFunctions.getRegimes());
		}

		[Fact]
		public void ChangesSavedWithUpdateRegimeValuesComeBackAfterANewConnect()
		{
			RegimeFunctions oFunctions = new RegimeFunctions();
			oFunctions.Connect();
			TariffData oData = oFunctions.Regimes;
			TariffData.tblRegimesRow oPeak = (TariffData.tblRegimesRow)oData.tblRegimes.Select("RegimeID='Peak'")[0];
			oPeak.EndDateTime = new DateTime(2020, 1, 1, 18, 30, 15);
			// The times carry seconds so that the save is shown to keep them. The 1899-12-30
			// RangeEnd is the value the pricing tests use for an open end, and the last argument
			// gives no parent, as in the pricing tests.
			oData.tblRegimes.AddtblRegimesRow("Night", "late", new DateTime(2020, 1, 1, 23, 15, 30), new DateTime(2020, 1, 2, 1, 0, 0), 1, 0, "", "", new DateTime(2021, 2, 3), new DateTime(1899, 12, 30), "none");
			oData.tblRegimes.Select("RegimeID='Outage'")[0].Delete();
			((TariffData.tblTierPricesRow)oData.tblTierPrices.Select("ID='T1.Peak'")[0]).Price = 22.5;
			oData.tblTierPrices.AddtblTierPricesRow("T3.Night", "T3", 2, 4.25, "Night for tier - T3");
			oData.tblTierPrices.Select("ID='T2.Outage'")[0].Delete();
			oData.tblTierPriceRegime.AddtblTierPriceRegimeRow("T3.Night", "T3", "Night", "T3.Night");
			((TariffData.tblTierPriceRegimeRow)oData.tblTierPriceRegime.Select("ID='T1.Weekend'")[0]).TierPriceID = "T1.Weekend2";
			((TariffData.tblPeakResetRow)oData.tblPeakReset.Select("ContractID='C1'")[0]).ResetDate = new DateTime(2021, 4, 5, 5, 45, 30);
			oData.tblPeakReset.AddtblPeakResetRow("C2", new DateTime(2022, 6, 7, 8, 9, 10), 2, 4, "", "");
			// This one call saves the changes to all four tables together.
			oFunctions.UpdateRegimeValues();

			TariffData oSaved = m_oDatabase.Load();
			// Sorted by RegimeID, Night comes first and Peak second. Outage was deleted, so a
			// length of 2 proves that the delete reached the database.
			TariffData.tblRegimesRow[] aRegimes = (TariffData.tblRegimesRow[])oSaved.tblRegimes.Select("RegimeID IN ('Peak', 'Night', 'Outage')", "RegimeID");
			Assert.Equal(2, aRegimes.Length);
			Assert.Equal(new DateTime(2020, 1, 1, 23, 15, 30), aRegimes[0].StartDateTime);
			Assert.Equal(new DateTime(2021, 2, 3), aRegimes[0].RangeStart);
			Assert.Equal(new DateTime(2020, 1, 1, 18, 30, 15), aRegimes[1].EndDateTime);
			Assert.Equal(22.5, ((TariffData.tblTierPricesRow)oSaved.tblTierPrices.Select("ID='T1.Peak'")[0]).Price);
			Assert.Equal(4.25, ((TariffData.tblTierPricesRow)oSaved.tblTierPrices.Select("ID='T3.Night'")[0]).Price);
			Assert.Empty(oSaved.tblTierPrices.Select("ID='T2.Outage'"));
			Assert.Single(oSaved.tblTierPriceRegime.Select("ID='T3.Night'"));
			// No link row is deleted directly above, yet none may remain for the deleted Outage
			// regime.
			Assert.Empty(oSaved.tblTierPriceRegime.Select("RegimeID='Outage'"));
			Assert.Equal("T1.Weekend2", ((TariffData.tblTierPriceRegimeRow)oSaved.tblTierPriceRegime.Select("ID='T1.Weekend'")[0]).TierPriceID);
			Assert.Equal(new DateTime(2021, 4, 5, 5, 45, 30), ((TariffData.tblPeakResetRow)oSaved.tblPeakReset.Select("ContractID='C1'")[0]).ResetDate);
			Assert.Equal(new DateTime(2022, 6, 7, 8, 9, 10), ((TariffData.tblPeakResetRow)oSaved.tblPeakReset.Select("ContractID='C2'")[0]).ResetDate);

			// A later change to the same dataset is saved by a second call, here a delete made
			// after an earlier save.
			oData.tblPeakReset.Select("ContractID='C1'")[0].Delete();
			oFunctions.UpdateRegimeValues();
			Assert.Empty(m_oDatabase.Load().tblPeakReset.Select("ContractID='C1'"));
		}

		[Fact]
		public void AMissingRegistryValueOrTableGivesTheCodesOwnMessage()
		{
			// The key is opened writable so that the value Connect() reads can be removed.
			RegistryKey oKey = Registry.CurrentUser.OpenSubKey(TariffDatabase.DATABASES_KEY, true);
			oKey.DeleteValue("TariffData");
			oKey.Close();
			Exception oError = Assert.Throws<Exception>(() => new RegimeFunctions().Connect());
			Assert.Equal("Missing registry key - unable to connect to TariffData.", oError.Message);

			// This second database is seeded from a file that lacks tables. Connect() gets past
			// the registry inside this block, and the SQL failure comes back wrapped in the code's
			// own message.
			using (new TariffDatabase(TariffServer.DefaultSeedPath.Replace("TariffSeed.txt", "MissingTables.txt")))
			{
				oError = Assert.Throws<Exception>(() => new RegimeFunctions().Connect());
				Assert.Equal("Required tables were missing in the database, please run the DB Updater and try again", oError.Message);
				Assert.IsType<SqlException>(oError.InnerException);
			}
		}
	}
}
