// Stand-in for the maker's BelneLia.ATUDataManager.TariffData typed data set, which can't be had
// here: the six tariff tables with the typed rows, columns and Add...Row methods that the regime
// pricing library uses.
namespace BelneLia.ATUDataManager
{
	using System;
	using System.Data;

	/// <summary>
	/// The tariff tables: contracts, tiers, regimes, tier prices, their links and peak resets.
	/// </summary>
	public class TariffData : DataSet
	{
		public TariffData()
		{
			DataSetName = "TariffData";
			Tables.Add(tblContracts = new tblContractsDataTable());
			Tables.Add(Tiers = new TiersDataTable());
			Tables.Add(tblRegimes = new tblRegimesDataTable());
			Tables.Add(tblTierPrices = new tblTierPricesDataTable());
			Tables.Add(tblTierPriceRegime = new tblTierPriceRegimeDataTable());
			Tables.Add(tblPeakReset = new tblPeakResetDataTable());
			// A link row follows its regime when the regime is renamed.
			Relations.Add("tblRegimes_tblTierPriceRegime", tblRegimes.Columns["RegimeID"], tblTierPriceRegime.Columns["RegimeID"]);
		}

		public tblContractsDataTable tblContracts { get; private set; }
		public TiersDataTable Tiers { get; private set; }
		public tblRegimesDataTable tblRegimes { get; private set; }
		public tblTierPricesDataTable tblTierPrices { get; private set; }
		public tblTierPriceRegimeDataTable tblTierPriceRegime { get; private set; }
		public tblPeakResetDataTable tblPeakReset { get; private set; }

		/// <summary>
		/// A table whose Select returns arrays of its typed row.
		/// </summary>
		public abstract class TariffTable : DataTable
		{
			protected TariffTable(string sName, params object[] aColumns) : base(sName)
			{
				for (int nColumn = 0; nColumn < aColumns.Length; nColumn += 2)
				{
					Columns.Add((string)aColumns[nColumn], (Type)aColumns[nColumn + 1]);
				}
			}
		}

		public class tblContractsDataTable : TariffTable
		{
			public tblContractsDataTable() : base("tblContracts", "ContractID", typeof(string)) { }
		}

		public class TiersDataTable : TariffTable
		{
			public TiersDataTable() : base("Tiers", "TierID", typeof(string)) { }
			protected override Type GetRowType() { return typeof(TiersRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder oBuilder) { return new TiersRow(oBuilder); }
		}

		public class tblRegimesDataTable : TariffTable
		{
			public tblRegimesDataTable() : base("tblRegimes", "ID", typeof(int), "RegimeID", typeof(string), "Description", typeof(string),
				"StartDateTime", typeof(DateTime), "EndDateTime", typeof(DateTime), "RecurrencePattern", typeof(int), "NumericDay", typeof(int),
				"YearlyDay", typeof(string), "YearlyOccurs", typeof(string), "RangeStart", typeof(DateTime), "RangeEnd", typeof(DateTime),
				"ParentRegime", typeof(string))
			{
				// The database fills ID; rows added here count down from -1 until they are saved.
				Columns["ID"].AutoIncrement = true;
				Columns["ID"].AutoIncrementSeed = -1;
				Columns["ID"].AutoIncrementStep = -1;
				PrimaryKey = new DataColumn[] { Columns["ID"] };
			}
			protected override Type GetRowType() { return typeof(tblRegimesRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder oBuilder) { return new tblRegimesRow(oBuilder); }

			public tblRegimesRow AddtblRegimesRow(string RegimeID, string Description, DateTime StartDateTime, DateTime EndDateTime, int RecurrencePattern,
				int NumericDay, string YearlyDay, string YearlyOccurs, DateTime RangeStart, DateTime RangeEnd, string ParentRegime)
			{
				return (tblRegimesRow)Rows.Add(null, RegimeID, Description, StartDateTime, EndDateTime, RecurrencePattern, NumericDay,
					YearlyDay, YearlyOccurs, RangeStart, RangeEnd, ParentRegime);
			}
		}

		public class tblTierPricesDataTable : TariffTable
		{
			public tblTierPricesDataTable() : base("tblTierPrices", "ID", typeof(string), "TierID", typeof(string), "Precedence", typeof(int),
				"Price", typeof(double), "Legend", typeof(string)) { }
			protected override Type GetRowType() { return typeof(tblTierPricesRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder oBuilder) { return new tblTierPricesRow(oBuilder); }

			public tblTierPricesRow AddtblTierPricesRow(string ID, string TierID, int Precedence, double Price, string Legend)
			{
				return (tblTierPricesRow)Rows.Add(ID, TierID, Precedence, Price, Legend);
			}
		}

		public class tblTierPriceRegimeDataTable : TariffTable
		{
			public tblTierPriceRegimeDataTable() : base("tblTierPriceRegime", "ID", typeof(string), "TierID", typeof(string),
				"RegimeID", typeof(string), "TierPriceID", typeof(string)) { }
			protected override Type GetRowType() { return typeof(tblTierPriceRegimeRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder oBuilder) { return new tblTierPriceRegimeRow(oBuilder); }

			public tblTierPriceRegimeRow AddtblTierPriceRegimeRow(string ID, string TierID, string RegimeID, string TierPriceID)
			{
				return (tblTierPriceRegimeRow)Rows.Add(ID, TierID, RegimeID, TierPriceID);
			}
		}

		public class tblPeakResetDataTable : TariffTable
		{
			public tblPeakResetDataTable() : base("tblPeakReset", "ContractID", typeof(string), "ResetDate", typeof(DateTime),
				"RecurrencePattern", typeof(int), "NumericDay", typeof(int), "YearlyDay", typeof(string), "YearlyOccurs", typeof(string)) { }
			protected override Type GetRowType() { return typeof(tblPeakResetRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder oBuilder) { return new tblPeakResetRow(oBuilder); }

			public tblPeakResetRow AddtblPeakResetRow(string ContractID, DateTime ResetDate, int RecurrencePattern, int NumericDay, string YearlyDay, string YearlyOccurs)
			{
				return (tblPeakResetRow)Rows.Add(ContractID, ResetDate, RecurrencePattern, NumericDay, YearlyDay, YearlyOccurs);
			}
		}

		public class TiersRow : DataRow
		{
			internal TiersRow(DataRowBuilder oBuilder) : base(oBuilder) { }
			public string TierID { get { return (string)this["TierID"]; } set { this["TierID"] = value; } }
		}

		public class tblRegimesRow : DataRow
		{
			internal tblRegimesRow(DataRowBuilder oBuilder) : base(oBuilder) { }
			public string RegimeID { get { return (string)this["RegimeID"]; } set { this["RegimeID"] = value; } }
			public string Description { get { return (string)this["Description"]; } set { this["Description"] = value; } }
			public DateTime StartDateTime { get { return (DateTime)this["StartDateTime"]; } set { this["StartDateTime"] = value; } }
			public DateTime EndDateTime { get { return (DateTime)this["EndDateTime"]; } set { this["EndDateTime"] = value; } }
			public int RecurrencePattern { get { return (int)this["RecurrencePattern"]; } set { this["RecurrencePattern"] = value; } }
			public int NumericDay { get { return (int)this["NumericDay"]; } set { this["NumericDay"] = value; } }
			public string YearlyDay { get { return (string)this["YearlyDay"]; } set { this["YearlyDay"] = value; } }
			public string YearlyOccurs { get { return (string)this["YearlyOccurs"]; } set { this["YearlyOccurs"] = value; } }
			public DateTime RangeStart { get { return (DateTime)this["RangeStart"]; } set { this["RangeStart"] = value; } }
			public DateTime RangeEnd { get { return (DateTime)this["RangeEnd"]; } set { this["RangeEnd"] = value; } }
			public string ParentRegime { get { return (string)this["ParentRegime"]; } set { this["ParentRegime"] = value; } }
		}

		public class tblTierPricesRow : DataRow
		{
			internal tblTierPricesRow(DataRowBuilder oBuilder) : base(oBuilder) { }
			public string ID { get { return (string)this["ID"]; } set { this["ID"] = value; } }
			public string TierID { get { return (string)this["TierID"]; } set { this["TierID"] = value; } }
			public int Precedence { get { return (int)this["Precedence"]; } set { this["Precedence"] = value; } }
			public double Price { get { return (double)this["Price"]; } set { this["Price"] = value; } }
			public string Legend { get { return (string)this["Legend"]; } set { this["Legend"] = value; } }
		}

		public class tblTierPriceRegimeRow : DataRow
		{
			internal tblTierPriceRegimeRow(DataRowBuilder oBuilder) : base(oBuilder) { }
			public string ID { get { return (string)this["ID"]; } set { this["ID"] = value; } }
			public string TierID { get { return (string)this["TierID"]; } set { this["TierID"] = value; } }
			public string RegimeID { get { return (string)this["RegimeID"]; } set { this["RegimeID"] = value; } }
			public string TierPriceID { get { return (string)this["TierPriceID"]; } set { this["TierPriceID"] = value; } }
		}

		public class tblPeakResetRow : DataRow
		{
			internal tblPeakResetRow(DataRowBuilder oBuilder) : base(oBuilder) { }
			public string ContractID { get { return (string)this["ContractID"]; } set { this["ContractID"] = value; } }
			public DateTime ResetDate { get { return (DateTime)this["ResetDate"]; } set { this["ResetDate"] = value; } }
			public int RecurrencePattern { get { return (int)this["RecurrencePattern"]; } set { this["RecurrencePattern"] = value; } }
			public int NumericDay { get { return (int)this["NumericDay"]; } set { this["NumericDay"] = value; } }
			public string YearlyDay { get { return (string)this["YearlyDay"]; } set { this["YearlyDay"] = value; } }
			public string YearlyOccurs { get { return (string)this["YearlyOccurs"]; } set { this["YearlyOccurs"] = value; } }
		}
	}
}
