namespace BelneLia.AURegimePricing.Tests
{
	using System;
	using BelneLia.ATUDataManager;
	using Xunit;

	/// <summary>
	/// getPeakResetTime for each pattern. The expected time is found from DateTime.Now in the test
	/// by walking the days (or months, or years) forward to the first one the rule allows.
	/// </summary>
	public class PeakResetTests
	{
		private readonly TariffData m_oData = new TariffData();
		private readonly RegimeFunctions m_oFunctions = new RegimeFunctions();

		public PeakResetTests()
		{
			m_oFunctions.Connect(m_oData);
		}

		private DateTime Next(DateTime dtReset, int nPattern, int nNumericDay, string sDay = "", string sOccurs = "")
		{
			m_oData.tblPeakReset.Clear();
			m_oData.tblPeakReset.AddtblPeakResetRow("C1", dtReset, nPattern, nNumericDay, sDay, sOccurs);
			return m_oFunctions.getPeakResetTime("C1");
		}

		/// <summary>
		/// The first day from today on at 06:30 that is not past and that the rule allows.
		/// </summary>
		private static DateTime FirstDay(Func<DayOfWeek, bool> fAllowed)
		{
			DateTime dtDay = DateTime.Today.AddHours(6.5);
			while (dtDay < DateTime.Now || !fAllowed(dtDay.DayOfWeek))
			{
				dtDay = dtDay.AddDays(1);
			}
			return dtDay;
		}

		private static bool IsWeekend(DayOfWeek eDay)
		{
			return eDay == DayOfWeek.Saturday || eDay == DayOfWeek.Sunday;
		}

		[Fact]
		public void OnceGivesTheStoredTime()
		{
			DateTime dtReset = new DateTime(2031, 5, 6, 7, 8, 9);
			Assert.Equal(dtReset, Next(dtReset, 0, 0));
		}

		[Fact]
		public void DailyGivesTheNextDayThatTheVariantAllows()
		{
			DateTime dtTime = new DateTime(2020, 1, 1, 6, 30, 0);
			Assert.Equal(FirstDay(eDay => true), Next(dtTime, 1, 0));
			Assert.Equal(FirstDay(eDay => !IsWeekend(eDay)), Next(dtTime, 1, 1));
			Assert.Equal(FirstDay(IsWeekend), Next(dtTime, 1, 2));
		}

		[Fact]
		public void WeeklyGivesTheNextMaskedDayFromToday()
		{
			// 4 is Wednesday and 64 Sunday.
			Assert.Equal(FirstDay(eDay => eDay == DayOfWeek.Wednesday || eDay == DayOfWeek.Sunday),
				Next(new DateTime(2020, 1, 1, 6, 30, 0), 2, 4 + 64));
			// Today's bit (1 is Monday) with its reset time still ahead: today.
			DateTime dtLate = DateTime.Today.AddSeconds(86399);
			Assert.Equal(dtLate, Next(dtLate, 2, 1 << ((int)dtLate.DayOfWeek + 6) % 7));
		}

		[Fact]
		public void MonthlyAndYearlyOnTheDateGiveTheNextSuchDate()
		{
			DateTime dtThisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 10, 6, 30, 0);
			Assert.Equal(dtThisMonth >= DateTime.Now ? dtThisMonth : dtThisMonth.AddMonths(1), Next(new DateTime(2020, 1, 10, 6, 30, 0), 4, 0));
			DateTime dtThisYear = new DateTime(DateTime.Now.Year, 3, 10, 6, 30, 0);
			Assert.Equal(dtThisYear >= DateTime.Now ? dtThisYear : dtThisYear.AddYears(1), Next(new DateTime(2020, 3, 10, 6, 30, 0), 3, 0));
		}

		[Fact]
		public void MonthlyAndYearlyOnTheRuleGiveTheNextRuleDayAhead()
		{
			// The first day of the month: this month's has passed, so the next month's (or, yearly,
			// the next year's in this month) is the next reset.
			DateTime dtFirst = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
			Assert.Equal(dtFirst.AddMonths(1), Next(dtFirst, 4, 1, "day", "first"));
			Assert.Equal(dtFirst.AddYears(1), Next(dtFirst, 3, 1, "day", "first"));
			// The last day of this month at 23:59:59 is still ahead, and keeps its time of day.
			DateTime dtLast = dtFirst.AddMonths(1).AddSeconds(-1);
			Assert.Equal(dtLast, Next(dtLast, 4, 1, "day", "last"));
			Assert.Equal(dtLast, Next(dtLast, 3, 1, "day", "last"));
		}

		[Fact]
		public void ContractWithoutARowThrows()
		{
			m_oData.tblPeakReset.AddtblPeakResetRow("C1", DateTime.Today, 0, 0, "", "");
			Exception oError = Assert.Throws<Exception>(() => m_oFunctions.getPeakResetTime("C2"));
			Assert.Equal("No peak reset information defined for contract C2", oError.Message);
		}
	}
}
