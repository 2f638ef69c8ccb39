/*
 * Prices the single tier T from regimes and tier prices added straight to an in-memory TariffData,
 * which RegimeFunctions is connected to in the constructor. Rows added or edited after Connect are
 * seen by the next price call, and the tests rely on this to change one field and ask again. A
 * price of 1E+35 means no regime fits. Warnings raised through the registered event sink are
 * gathered as text so that tests can compare them. Period prices are averages weighted by time,
 * and the breakdown into slices is read back through getCalculatedRegimeArrays.
 */
namespace BelneLia.AURegimePricing.Tests
{
	using System;
	using System.Collections.Generic;
	using BelneLia.ATUDataManager;
	using Xunit;

	/// <summary>
	/// getPriceForTier, getPeriodPriceForTier and getCalculatedRegimeArrays on tables filled here
	/// and handed in with Connect(TariffData). Expected prices and times are worked out by hand.
	/// </summary>
	public class PricingTests
	{
		/// <summary>
		/// Used as RangeEnd for an open-ended regime; the range test shows that a regime with this
		/// end still fits years later.
		/// </summary>
		private static readonly DateTime NO_END = new DateTime(1899, 12, 30);
		/// <summary>
		/// Every regime gets this RangeStart unless a test overrides it, and it lies before all the
		/// test dates.
		/// </summary>
		private static readonly DateTime RANGE_START = new DateTime(2020, 1, 1);

		private readonly TariffData m_oData = new TariffData();
		private readonly RegimeFunctions m_oFunctions = new RegimeFunctions();
		/// <summary>
		/// Each message is stored as severity, a colon and the text, which is the form the warning
		/// assertions match.
		/// </summary>
		private readonly List<string> m_aMessages = new List<string>();

		public PricingTests()
		{
			m_oFunctions.Connect(m_oData);
			RegimeEditorEvent oEvents = new RegimeEditorEvent();
			oEvents.OnMessage += (sMessage, eSeverity) => m_aMessages.Add(eSeverity + ": " + sMessage);
			m_oFunctions.AddEventSink(oEvents);
		}

		/// <summary>
		/// For repeating patterns only the time of day of dtStart and dtEnd counts, so 2020-01-01
		/// dates still fit in 2026. Yearly regimes also take their month and day from these dates.
		/// The description equals the ID, and there is no parent.
		/// </summary>
		private TariffData.tblRegimesRow Regime(string sID, DateTime dtStart, DateTime dtEnd, int nPattern, int nNumericDay, string sDay = "", string sOccurs = "")
		{
			return m_oData.tblRegimes.AddtblRegimesRow(sID, sID, dtStart, dtEnd, nPattern, nNumericDay, sDay, sOccurs, RANGE_START, NO_END, "none");
		}

		private TariffData.tblTierPricesRow Price(string sRegimeID, int nPrecedence, double dPrice)
		{
			// No tblTierPriceRegime rows are added in these tests. Each price has the ID "T."
			// followed by the regime ID and carries the regime ID in its last column.
			return m_oData.tblTierPrices.AddtblTierPricesRow("T." + sRegimeID, "T", nPrecedence, dPrice, sRegimeID);
		}

		private double At(int nYear, int nMonth, int nDay, int nHour, int nMinute = 0, int nSecond = 0)
		{
			return m_oFunctions.getPriceForTier("T", new DateTime(nYear, nMonth, nDay, nHour, nMinute, nSecond));
		}

		[Fact]
		public void PrecedenceDecidesBetweenRegimesThatBothFit()
		{
			Regime("A", new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), 0, 0);
			// A quote in a regime's name is part of the name.
			Regime("B's", new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), 0, 0);
			Price("A", 2, 1.0);
			TariffData.tblTierPricesRow oB = Price("B's", 1, 2.0);
			// A lower Precedence wins: B's at 1 beats A at 2 and gives 2.0, and once raised to 3
			// it loses, so A's 1.0 comes back.
			Assert.Equal(2.0, At(2026, 6, 1, 12));
			oB.Precedence = 3;
			Assert.Equal(1.0, At(2026, 6, 1, 12));
		}

		[Fact]
		public void ChildRegimeFitsBeforeItsParentPriceAndLowerRows()
		{
			// Pattern 1 with variant 1 fits weekdays only, so a Saturday lies outside Weekdays
			// itself.
			Regime("Weekdays", new DateTime(2020, 1, 1, 7, 0, 0), new DateTime(2020, 1, 1, 19, 0, 0), 1, 1);
			TariffData.tblRegimesRow oChild = Regime("SatMorning", new DateTime(2020, 1, 1, 8, 0, 0), new DateTime(2020, 1, 1, 12, 0, 0), 1, 2);
			oChild.ParentRegime = "Weekdays";
			Regime("Anytime", new DateTime(2026, 1, 1), new DateTime(2027, 1, 1), 0, 0);
			Price("Weekdays", 1, 20.0);
			Price("Anytime", 2, 5.0);
			// Saturday 2026-12-12 09:00 lies only in the child, which prices at its parent's row.
			Assert.Equal(20.0, At(2026, 12, 12, 9));
			// With no parent the child has no price of its own, so Anytime's row at 5 is the only
			// one left.
			oChild.ParentRegime = "none";
			Assert.Equal(5.0, At(2026, 12, 12, 9));
		}

		[Fact]
		public void OneOffRegimeHoldsBetweenItsInclusiveBounds()
		{
			Regime("Outage", new DateTime(2026, 3, 1, 8, 0, 0), new DateTime(2026, 3, 1, 12, 0, 0), 0, 0);
			Price("Outage", 1, 3.0);
			// Both the start second and the end second fit, while one second outside either bound
			// gives the sentinel.
			Assert.Equal(3.0, At(2026, 3, 1, 8));
			Assert.Equal(3.0, At(2026, 3, 1, 12));
			Assert.Equal(1E+35, At(2026, 3, 1, 12, 0, 1));
			Assert.Equal(1E+35, At(2026, 3, 1, 7, 59, 59));
		}

		[Fact]
		public void DailyRegimesFollowEveryDayWeekdaysAndWeekendDays()
		{
			Regime("Every", new DateTime(2020, 1, 1, 7, 0, 0), new DateTime(2020, 1, 1, 9, 0, 0), 1, 0);
			Regime("Weekday", new DateTime(2020, 1, 1, 10, 0, 0), new DateTime(2020, 1, 1, 12, 0, 0), 1, 1);
			Regime("Weekend", new DateTime(2020, 1, 1, 13, 0, 0), new DateTime(2020, 1, 1, 15, 0, 0), 1, 2);
			Price("Every", 1, 1.0);
			Price("Weekday", 2, 2.0);
			Price("Weekend", 3, 3.0);
			// 2026-12-12 is a Saturday, 2026-12-14 a Monday.
			Assert.Equal(1.0, At(2026, 12, 12, 8));
			Assert.Equal(1.0, At(2026, 12, 14, 8));
			// 09:30 falls between Every's end and Weekday's start, and no other regime covers it.
			Assert.Equal(1E+35, At(2026, 12, 14, 9, 30));
			Assert.Equal(2.0, At(2026, 12, 14, 11));
			Assert.Equal(2.0, At(2026, 12, 14, 10));
			// Each variant's hours on a day that the variant excludes give the sentinel.
			Assert.Equal(1E+35, At(2026, 12, 12, 11));
			Assert.Equal(3.0, At(2026, 12, 12, 14));
			Assert.Equal(1E+35, At(2026, 12, 14, 14));
		}

		[Fact]
		public void WeeklyRegimeFollowsItsDayMask()
		{
			// 4 is Wednesday and 64 Sunday.
			Regime("WedSun", new DateTime(2020, 1, 1, 9, 0, 0), new DateTime(2020, 1, 1, 17, 0, 0), 2, 4 + 64);
			Price("WedSun", 1, 7.0);
			// 2026-12-16 is a Wednesday and 2026-12-13 a Sunday. Thursday the 17th and Saturday
			// the 12th are not in the mask, and 18:00 is past the 17:00 end.
			Assert.Equal(7.0, At(2026, 12, 16, 10));
			Assert.Equal(7.0, At(2026, 12, 16, 9));
			Assert.Equal(7.0, At(2026, 12, 13, 10));
			Assert.Equal(1E+35, At(2026, 12, 17, 10));
			Assert.Equal(1E+35, At(2026, 12, 12, 10));
			Assert.Equal(1E+35, At(2026, 12, 16, 18));
		}

		[Fact]
		public void YearlyRegimesFollowTheirDateOrTheirRuleInTheMonth()
		{
			// Pattern 3 with NumericDay 0 repeats on the month and day of the start. NumericDay 1
			// picks the day within the start's month by the Day and Occurs words.
			Regime("Christmas", new DateTime(2020, 12, 25), new DateTime(2020, 12, 26), 3, 0);
			Regime("SecondTuesday", new DateTime(2020, 7, 1, 8, 0, 0), new DateTime(2020, 7, 1, 17, 0, 0), 3, 1, "Tuesday", "second");
			Regime("FirstWeekday", new DateTime(2020, 8, 1), new DateTime(2020, 8, 2), 3, 1, "weekday", "first");
			Regime("NewYearsEve", new DateTime(2026, 12, 31), new DateTime(2027, 1, 1), 3, 0).RangeStart = new DateTime(2026, 1, 1);
			Price("Christmas", 1, 1.0);
			Price("SecondTuesday", 2, 2.0);
			Price("FirstWeekday", 3, 3.0);
			Price("NewYearsEve", 4, 4.0);
			Assert.Equal(1.0, At(2026, 12, 25, 10));
			// The yearly date fits from midnight onward.
			Assert.Equal(1.0, At(2026, 12, 25, 0));
			Assert.Equal(1E+35, At(2026, 12, 24, 10));
			// The first occurrence is in RangeStart's own year.
			Assert.Equal(4.0, At(2026, 12, 31, 10));
			// July 2026 starts on a Wednesday: its Tuesdays are the 7th and the 14th. The rule keeps
			// the regime's hours, 08:00 to 17:00.
			Assert.Equal(2.0, At(2026, 7, 14, 10));
			Assert.Equal(1E+35, At(2026, 7, 7, 10));
			Assert.Equal(2.0, At(2026, 7, 14, 16));
			Assert.Equal(1E+35, At(2026, 7, 14, 7));
			// August 2026 starts on a Saturday: its first weekday is Monday the 3rd.
			Assert.Equal(3.0, At(2026, 8, 3, 10));
			Assert.Equal(1E+35, At(2026, 8, 1, 10));
		}

		[Fact]
		public void RangeStartAndEndBoundARegimeAndTheNoEndDateLeavesItOpen()
		{
			TariffData.tblRegimesRow oRow = Regime("March", new DateTime(2020, 1, 1, 7, 0, 0), new DateTime(2020, 1, 1, 19, 0, 0), 1, 0);
			// RangeStart and RangeEnd limit the dates on which the daily hours apply.
			oRow.RangeStart = new DateTime(2026, 3, 1);
			oRow.RangeEnd = new DateTime(2026, 3, 31);
			Price("March", 1, 4.0);
			Assert.Equal(4.0, At(2026, 3, 15, 10));
			Assert.Equal(1E+35, At(2026, 2, 27, 10));
			Assert.Equal(1E+35, At(2026, 4, 2, 10));
			oRow.RangeEnd = NO_END;
			Assert.Equal(4.0, At(2030, 4, 2, 10));
		}

		[Fact]
		public void NoFittingRegimeGivesTheSentinelAndAWarning()
		{
			Regime("Outage", new DateTime(2026, 3, 1, 8, 0, 0), new DateTime(2026, 3, 1, 12, 0, 0), 0, 0);
			Price("Outage", 1, 3.0);
			Assert.Equal(1E+35, At(2026, 3, 2, 8));
			// Exactly one warning is raised for the single miss, with this text.
			Assert.Equal(new[] { "ERROR_SEVERITY_WARNING: The date and time entered does not fit in a regime defined for this tier" }, m_aMessages);
			// A sink with no handlers: the warning is not raised.
			m_oFunctions.AddEventSink(null);
			// The call still returns the sentinel after the sink is replaced with null.
			Assert.Equal(1E+35, At(2026, 3, 2, 8));
		}

		[Fact]
		public void PeriodPriceIsTheTimeWeightedAverageWithItsBreakdown()
		{
			Regime("Peak", new DateTime(2020, 1, 1, 7, 0, 0), new DateTime(2020, 1, 1, 19, 0, 0), 1, 0);
			TariffData.tblRegimesRow oOffPeak = Regime("OffPeak", new DateTime(2020, 1, 1, 19, 0, 0), new DateTime(2020, 1, 2, 7, 0, 0), 1, 0);
			Price("Peak", 1, 20.0);
			Price("OffPeak", 2, 10.0);
			DateTime dtFrom = new DateTime(2026, 12, 14, 17, 0, 0);
			DateTime dtTo = new DateTime(2026, 12, 14, 21, 0, 0);

			// 2 hours at 20 and 2 hours at 10: 60 / 4.
			Assert.Equal(15.0, m_oFunctions.getPeriodPriceForTier("T", dtFrom, dtTo), 9);
			DateTime[] aStarts = null, aEnds = null;
			double[] aPrices = null;
			// The breakdown describes the last getPeriodPriceForTier call, one slice for each
			// regime, with start, end and price at the same index in the three arrays.
			Assert.True(m_oFunctions.getCalculatedRegimeArrays(ref aStarts, ref aEnds, ref aPrices));
			Assert.Equal(new[] { dtFrom, dtFrom.AddHours(2) }, aStarts);
			Assert.Equal(new[] { dtFrom.AddHours(2), dtTo }, aEnds);
			Assert.Equal(new[] { 20.0, 10.0 }, aPrices);
			// A fully covered period raises no warning.
			Assert.Empty(m_aMessages);

			// OffPeak all day, under Peak: 06:00 to 07:00 at 10 and 07:00 to 10:00 at 20.
			oOffPeak.StartDateTime = new DateTime(2020, 1, 1);
			oOffPeak.EndDateTime = new DateTime(2020, 1, 2);
			Assert.Equal(17.5, m_oFunctions.getPeriodPriceForTier("T", new DateTime(2026, 12, 14, 6, 0, 0), new DateTime(2026, 12, 14, 10, 0, 0)), 9);
			// Over the whole day OffPeak also runs past Peak: 12 hours at 20 and 12 at 10.
			Assert.Equal(15.0, m_oFunctions.getPeriodPriceForTier("T", new DateTime(2026, 12, 14), new DateTime(2026, 12, 15)), 9);

			// Two New Year's Eves at 5, 12 hours each, with a one-off at 1 for the 8736 hours between.
			m_oData.tblTierPrices.Clear();
			// Clearing the prices leaves Peak and OffPeak in tblRegimes, but without a price row
			// they no longer count.
			Regime("NewYearsEve", new DateTime(2020, 12, 31), new DateTime(2021, 1, 1), 3, 0);
			Regime("Between", new DateTime(2027, 1, 1), new DateTime(2027, 12, 31), 0, 0);
			Price("NewYearsEve", 1, 5.0);
			Price("Between", 2, 1.0);
			// The year from 2026-12-31 12:00 has 8760 hours: 12 of the first New Year's Eve, 8736
			// of Between from 2027-01-01 to 2027-12-31, and 12 of the next New Year's Eve.
			Assert.Equal((24 * 5.0 + 8736) / 8760, m_oFunctions.getPeriodPriceForTier("T", new DateTime(2026, 12, 31, 12, 0, 0), new DateTime(2027, 12, 31, 12, 0, 0)), 9);
			Assert.Empty(m_aMessages);

			// One-offs on 2026-12-14: Morning 08:00 to 12:00 at 1 and Evening 15:00 to 17:00 at 2, then
			// Mid 13:00 to 14:00 at 3, which starts between them, and Day all day at 4 beneath.
			m_oData.tblTierPrices.Clear();
			// Rows are added out of time order, with Mid after Evening, so the slicing is checked
			// against a table that is not sorted by time.
			DateTime dtDay = new DateTime(2026, 12, 14);
			Regime("Morning", dtDay.AddHours(8), dtDay.AddHours(12), 0, 0);
			Regime("Evening", dtDay.AddHours(15), dtDay.AddHours(17), 0, 0);
			Regime("Mid", dtDay.AddHours(13), dtDay.AddHours(14), 0, 0);
			Regime("Day", dtDay, dtDay.AddDays(1), 0, 0);
			Price("Morning", 1, 1.0);
			Price("Evening", 2, 2.0);
			Price("Mid", 3, 3.0);
			Price("Day", 4, 4.0);
			// Day fills 12:00 to 13:00 and 14:00 to 15:00: (4 + 4 + 3 + 4 + 4) / 9.
			Assert.Equal(19.0 / 9, m_oFunctions.getPeriodPriceForTier("T", dtDay.AddHours(8), dtDay.AddHours(17)), 9);
			// Day starts before Evening ends and runs past it to 20:00, 3 more hours at 4.
			Assert.Equal(31.0 / 12, m_oFunctions.getPeriodPriceForTier("T", dtDay.AddHours(8), dtDay.AddHours(20)), 9);
			// Overlapping one-offs are settled by precedence without raising warnings.
			Assert.Empty(m_aMessages);
		}

		[Fact]
		public void PeriodWithGapsGivesTheSentinelWarningsAndNoBreakdown()
		{
			Regime("Morning", new DateTime(2026, 3, 1, 8, 0, 0), new DateTime(2026, 3, 1, 10, 0, 0), 0, 0);
			Regime("Noon", new DateTime(2026, 3, 1, 12, 0, 0), new DateTime(2026, 3, 1, 14, 0, 0), 0, 0);
			Price("Morning", 1, 1.0);
			Price("Noon", 2, 2.0);

			// Uncovered: 07:00 to 08:00 and 10:00 to 12:00.
			Assert.Equal(1E+35, m_oFunctions.getPeriodPriceForTier("T", new DateTime(2026, 3, 1, 7, 0, 0), new DateTime(2026, 3, 1, 14, 0, 0)));
			// Each uncovered span gets its own warning, so two are expected, plus one more message
			// about insufficient regimes.
			Assert.Equal(2, m_aMessages.FindAll(sMessage => sMessage.StartsWith("ERROR_SEVERITY_WARNING: Time not covered - ")).Count);
			Assert.Contains(m_aMessages, sMessage => sMessage.Contains("insufficient regimes"));
			DateTime[] aStarts = null, aEnds = null;
			double[] aPrices = null;
			// When the period has gaps no breakdown is given: the call returns false and aStarts
			// stays null.
			Assert.False(m_oFunctions.getCalculatedRegimeArrays(ref aStarts, ref aEnds, ref aPrices));
			Assert.Null(aStarts);
		}
	}
}
