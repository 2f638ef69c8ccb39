/*
 * Prices tariff tiers from regime data loaded out of a SQL Server database into a TariffData
 * dataset, and works out when a contract's peak reset next falls. A Connect method or the Regimes
 * setter supplies the dataset. Loading through a connection also prepares the adapters that
 * UpdateRegimeValues passes to the data manager for saving. getPriceForTier and
 * getPeriodPriceForTier both walk a tier's tier-price rows in Precedence order and test each row's
 * regime, and its child regimes, against daily, weekly, yearly or single-span rules. The range
 * form collects priced sub-periods into shared fields, merges them, and leaves the result for
 * getCalculatedRegimeArrays, so those two calls must come in that order. Warnings go to the event
 * sink set by AddEventSink, and failures go to the logging function.
 */
namespace BelneLia.AURegimePricing
{
	using System;
	using System.Runtime.InteropServices;
	using System.Collections;
	using System.Windows.Forms;
	using System.Data.SqlClient;
	using System.Data;

	using Microsoft.Win32;

	using BelneLia.ATUDataManager;
	using BelneLia.ATULogger;
    /// <summary>
    /// The RegimeFunctions class provides calculations to obtain regime information as well as
    /// Connect to the Tariff Database in various ways
    /// </summary>
	[ProgId("BelneLia.AURegimePricing.RegimeFunctions"), Guid("A1A3265F-835C-4175-A69D-A5AAAEA16950"), ClassInterface(ClassInterfaceType.None)]
	public class RegimeFunctions : IRegimeFunctions
	{
        /// <summary>
        /// Severity attached to each message raised through the event sink. Every FireMessageEvent
        /// call in this class passes ERROR_SEVERITY_WARNING; messages sent through the logging
        /// function use ERR_SEVERITY instead.
        /// </summary>
        public enum ATEseverity
        {
           ERROR_SEVERITY_UNHANDLED,
           ERROR_SEVERITY_CRITICAL,
           ERROR_SEVERITY_WARNING,
           ERROR_SEVERITY_INFO
        }

        /// <summary>
        /// The registry key for database settings is ATUTILTYKEY, then
        /// ProductAttributes.sProductVersion, then ATDBKEY. Both ConnectionString overloads open it
        /// under the current user first and then under the local machine.
        /// </summary>
        private const string ATUTILTYKEY = @"Software\Belnelia\Aspen Utilities\";
        private const string ATDBKEY = @"\Databases";
		/// <summary>
		/// Receives the warnings raised while pricing. While this is null, warnings go nowhere, so
		/// call AddEventSink before pricing if they are needed.
		/// </summary>
		private RegimeEditorEvent eventSrc = null;
		/// <summary>
		/// Kept periods keyed by start time, rebuilt on every getPeriodPriceForTier call.
		/// SortedList.Add throws on a duplicate key, so no two kept periods can start at the same
		/// moment.
		/// </summary>
		private SortedList sortedPeriodsList=null;
		/// <summary>
		/// Raw sub-periods in production order, each priced as rate × hours, before merging. The
		/// merge inserts the pieces it hands back after the sub-period they came from.
		/// </summary>
		private ArrayList subPeriodsArray=null;
		/// <summary>
		/// Set true at the start of getPeriodPriceForTier. Set false when that call finds no
		/// sub-periods or a gap in coverage. getCalculatedRegimeArrays returns false while it is
		/// false.
		/// </summary>
		private bool StartToEndTimeCompleted;

		/// <summary>
		/// Taken from Logger in every constructor. Used for the critical failure in
		/// UpdateRegimeValues and for the warnings and errors in getPeakResetTime.
		/// </summary>
		private MessagingDelegate mdLoggingFunction;

	  /// <summary>
	  /// Every adapter built in PopulateDataSet and SetUpAdapters is created on this connection.
	  /// Replacing it later does not change adapters that already exist.
	  /// </summary>
	  private SqlConnection m_dbCon;
	  /// <summary>
	  /// The dataset every lookup reads. It is filled by PopulateDataSet, or supplied whole through
	  /// Connect(TariffData) or the Regimes setter.
	  /// </summary>
	  private TariffData m_TariffData;

	  /// <summary>
	  /// All six adapters are created in PopulateDataSet. The regime, tier-price-regime, tier-price
	  /// and peak-reset adapters also get insert, update and delete commands in SetUpAdapters and
	  /// are handed to the data manager for saving.
	  /// </summary>
	  private SqlDataAdapter oContractAdpt;
	  private SqlDataAdapter oTierAdpt;
	  private SqlDataAdapter oRegimeAdpt;
	  private SqlDataAdapter oRegimePriceAdpt;
	  private SqlDataAdapter oTierPriceAdpt;
	  private SqlDataAdapter oPeakResetAdpt;
	  /// <summary>
	  /// SetUpAdapters gives the contracts adapter no commands. This builder derives them from the
	  /// adapter's SELECT.
	  /// </summary>
	  private SqlCommandBuilder oContractCMDBuilder;

		/// <summary>
		/// Stores the connection but loads nothing; the dataset stays null until a Connect method
		/// is called. A null connection throws ApplicationException at once.
		/// </summary>
		public RegimeFunctions(SqlConnection oConnection, string sProductVersion)
		{
			mdLoggingFunction = Logger.GetLoggingFunction();
			if (oConnection == null)
			{
				throw new ApplicationException("Connection Object cannot be null");
			}
			m_dbCon = oConnection;
		}
		/// <summary>
		/// Leaves the connection null, so a later Connect() builds one from the registry values.
		/// </summary>
		public RegimeFunctions(string sProductVersion)
		{
			mdLoggingFunction = Logger.GetLoggingFunction();
		}
	  /// <summary>
	  /// Like the string constructor: no connection and no dataset until a Connect method runs.
	  /// </summary>
	  public RegimeFunctions()
	  {
			mdLoggingFunction = Logger.GetLoggingFunction();

	  }

	  /// <summary>
	  /// Setting this only swaps the stored field. Adapters already built keep the connection they
	  /// were created with, so call a Connect overload to rebuild them on the new one.
	  /// </summary>
	  public SqlConnection Connection
	  {
		  get
		  {
			  return m_dbCon;
		  }
		  set
		  {
		    m_dbCon = value;
		  }
	  }

	  /// <summary>
	  /// Setting this swaps the dataset the pricing methods read, as Connect(TariffData) does. The
	  /// adapters are not touched.
	  /// </summary>
	  public TariffData Regimes
	  {
			get
			{
				return m_TariffData;
			}
			set
			{
				m_TariffData = value;
			}
	  }

	  /// <summary>
	  /// Loads the dataset through the stored connection. If none was given, it first builds one
	  /// from the TariffProvider and TariffData registry values, and a missing value throws there.
	  /// PopulateDataSet must run before SetUpAdapters, because the adapters that SetUpAdapters
	  /// configures are created while loading.
	  /// </summary>
	  public virtual void Connect()
	  {
      if (m_dbCon == null)
      {
        m_dbCon = new SqlConnection(ConnectionString(ProductAttributes.sProductVersion, "TariffProvider", "TariffData"));
      }

	    try
	    {
		    m_TariffData = PopulateDataSet();
		    SetUpAdapters();
	    }
	    catch (SqlException oDBException)
	    {
        // A SqlException while filling, such as one for a missing table, is rewrapped with advice
        // to run the database updater. The original exception is kept as the inner exception.
        throw new Exception("Required tables were missing in the database, please run the DB Updater and try again", oDBException);
	    }
	    catch (Exception oException)
	    {
		    throw oException;
	    }
	  }

	  /// <summary>
	  /// Takes the given connection with no null check, reloads the dataset and rebuilds the
	  /// adapters on it, then returns the dataset.
	  /// </summary>
	  public TariffData Connect(SqlConnection oConnection)
	  {
		  m_dbCon = oConnection;
		  try
		  {
			  m_TariffData = PopulateDataSet();
			  SetUpAdapters();
		  }
		  catch (Exception oException)
		  {
			  throw oException;
		  }

		  return m_TariffData;
	  }


		/// <summary>
		/// A null or empty string falls back to the registry's TariffData value. The connection is
		/// opened and closed once before loading, so an unreachable server is reported here, before
		/// any table is read.
		/// </summary>
		public TariffData Connect(string sConnectionString)
		{
			if (sConnectionString == null)
			{
				sConnectionString = this.ConnectionString(ProductAttributes.sProductVersion);
			}
			else if (sConnectionString.Length == 0)
			{
				sConnectionString = this.ConnectionString(ProductAttributes.sProductVersion);
			}
			m_dbCon = new SqlConnection();
			m_dbCon.ConnectionString = sConnectionString;
			try
			{
				// Only ApplicationException is caught. A SqlException from Open does not derive
				// from it, so it propagates to the caller. The finally block closes the connection
				// either way.
				m_dbCon.Open();
			}
			catch (ApplicationException oException)
			{
				// The message goes to the console and loading carries on.
				System.Console.WriteLine(oException.Message);
			}
			finally
			{
				m_dbCon.Close();
			}

			// SqlDataAdapter.Fill opens a closed connection for the fill and closes it again, so
			// the connection can stay closed when this block starts.
			try
			{
				m_TariffData = PopulateDataSet();
				SetUpAdapters();
			}
			catch (Exception oException)
			{
				throw oException;
			}

			return m_TariffData;
		}

		/// <summary>
		/// Adopts an already loaded dataset without any connection. The adapters keep whatever
		/// state they had; the calculation methods need only the dataset.
		/// </summary>
		public TariffData Connect(TariffData td)
		{
			m_TariffData = td;
			return m_TariffData;
		}

		/// <summary>
		/// Hands the dataset and four adapters (regime, tier-price-regime, tier-price and
		/// peak-reset) to the DataManager singleton, then saves those four tables in that order.
		/// Any failure is logged as critical and not rethrown, so callers get no sign of a failed
		/// save.
		/// </summary>
		public void UpdateRegimeValues()
		{
			try
			{
				//Modify the tariff manager class with the data from the regimes tree
				DataManager oDataManager = DataManager.GetDataManager();
				// The contracts and tiers adapters are not passed, so those two tables are not
				// saved by this method.
				oDataManager.SetTariffData(m_TariffData, oRegimeAdpt, oRegimePriceAdpt, oTierPriceAdpt, oPeakResetAdpt);
				oDataManager.SaveTariffDataRegimesTable();
				oDataManager.SaveTariffDataTierPriceRegimeTable();
		    oDataManager.SaveTariffDataTierPricesTable();
		    oDataManager.SaveTariffDataPeakResetTable();
			}
			catch (Exception e)
			{
        mdLoggingFunction(this, e.ToString(), ERR_SEVERITY.ERROR_SEVERITY_CRITICAL);
			}
		}

		/// <summary>
		/// Returns the price of the first tier-price row, in ascending Precedence, whose regime or
		/// any regime below it contains dt. When no row matches, a warning is raised and 1E+35 is
		/// returned instead of a price.
		/// </summary>
		public double getPriceForTier(string sTierID, DateTime dt)
		{
            TariffData.tblTierPricesRow[] TierRows = (TariffData.tblTierPricesRow[]) m_TariffData.tblTierPrices.Select("TierID='" + sTierID + "'", "Precedence");
			TariffData.tblRegimesRow[] RegimeRows = null;
			TariffData.tblRegimesRow oRegimeRow = null;

            foreach (TariffData.tblTierPricesRow TierRow in TierRows)
			{
				// The regime ID is the part of the tier-price ID after its first dot, so "T1.Peak"
				// looks up regime "Peak". An ID with no dot makes IndexOf return -1, and the whole
				// ID is used. Single quotes are doubled so the value stays one string literal in
				// the DataTable filter.
				RegimeRows = (TariffData.tblRegimesRow[])m_TariffData.tblRegimes.Select("RegimeID = '" + TierRow.ID.Substring(TierRow.ID.IndexOf(".") + 1).Replace("'", "''") + "'");
				// A tier-price row whose regime row is missing is skipped here and does not fail
				// the lookup. If several regime rows share the ID, only the first is tested.
				if (RegimeRows.Length != 0)
				{
					oRegimeRow = RegimeRows[0];
				}
				else
				{
					oRegimeRow = null;
				}

				// testParentRegime checks the regime's children before the regime itself, so a
				// match anywhere in the tree makes this row's price win.
				if(oRegimeRow != null && testParentRegime(oRegimeRow, dt))
				{
					return TierRow.Price;
				}
			}
			if(eventSrc != null)
			{
				eventSrc.FireMessageEvent("The date and time entered does not fit in a regime defined for this tier", ATEseverity.ERROR_SEVERITY_WARNING);
			}
			return 1E+35;
		}

		/// <summary>
		/// Prices a tier over startTime to endTime as a time-weighted average. Each tier-price
		/// row's regime tree adds priced sub-periods. The merge keeps one period for each covered
		/// moment. The total of the kept prices divided by the request's hours is returned. A gap
		/// in coverage, or no sub-periods at all, raises a warning and returns 1E+35.
		/// </summary>
		public double getPeriodPriceForTier(string sTierID, DateTime startTime, DateTime endTime)
		{
			// Reset on every call, so getCalculatedRegimeArrays never reports the outcome of an
			// earlier call.
			StartToEndTimeCompleted = true;

			//Holds the periods of time and corresponding prices
			sortedPeriodsList = new SortedList();
			// Both collections are replaced on every call, so each calculation starts empty and
			// getCalculatedRegimeArrays sees only the latest one.
			subPeriodsArray = new ArrayList();

			TimeSpan ts; //Used to determine the number of hours between 2 dates/times

			// Rows come back in ascending Precedence. That order decides which sub-periods are
			// produced first, and so which win in the merge.
			TariffData.tblTierPricesRow[] TierRows = (TariffData.tblTierPricesRow[]) m_TariffData.tblTierPrices.Select("TierID='" + sTierID + "'", "Precedence");
			//Loop through the Tier/Regime/Price associations for this tier
			foreach (TariffData.tblTierPricesRow TierRow in TierRows)
			{
				//Get the regime row that corresponds with this association
				TariffData.tblRegimesRow[] RegimeRows = (TariffData.tblRegimesRow[])m_TariffData.tblRegimes.Select("RegimeID = '" + TierRow.ID.Substring(TierRow.ID.IndexOf(".") + 1).Replace("'", "''") + "'");
				// Each tier-price row must have a matching regime row. Taking the first row of an
				// empty result throws.
				TariffData.tblRegimesRow oRegimeRow = RegimeRows[0];

				//Determine if the regime row fits the time span we have entered
				testParentRegime(oRegimeRow, startTime, endTime, TierRow.Price);
			}

			if(subPeriodsArray.Count > 0)
			{
				PeriodPrice oPeriodPrice;
				// The first sub-period is kept unchanged and becomes the reference for the ones
				// that follow.
				oPeriodPrice = (PeriodPrice) subPeriodsArray[0];
				sortedPeriodsList.Add(oPeriodPrice.startDateTime, oPeriodPrice);

				// Count is read again on every pass because handBackSubPeriod can insert at i + 1
				// while the loop runs, and the inserted piece is merged on the next pass.
				for(int i = 1; i < subPeriodsArray.Count; i++)
				{
					oPeriodPrice = (PeriodPrice) subPeriodsArray[i];

					// Sub-periods are merged in the order they were produced, which follows
					// Precedence and then child regimes before parents. Periods already in the
					// list win, and a later period only fills the time they leave uncovered: each
					// branch keeps one piece and hands the part past the kept period that split it
					// back to this loop as the next sub-period.
					PeriodPrice periodPriceCheckerEarly = (PeriodPrice) sortedPeriodsList.GetByIndex(0);
					// Early and late are the kept periods with the smallest and the largest start.
					// The late one is also taken to hold the latest end.
					PeriodPrice periodPriceCheckerLate = (PeriodPrice) sortedPeriodsList.GetByIndex(sortedPeriodsList.Count - 1);

					// First branch: the sub-period starts before every kept period.
					if(DateTime.Compare(oPeriodPrice.startDateTime, periodPriceCheckerEarly.startDateTime) < 0)
					{
						// It ends at or before the first kept start, so it fits in front whole,
						// with no cutting.
						if(DateTime.Compare(oPeriodPrice.endDateTime, periodPriceCheckerEarly.startDateTime) <= 0)
						{
							sortedPeriodsList.Add(oPeriodPrice.startDateTime, oPeriodPrice);
						}
						else
						{
							//Get the hours between current regime's start and end dates/times
							ts = oPeriodPrice.endDateTime.Subtract(oPeriodPrice.startDateTime);
							// Dividing the total by the hours turns it back into an hourly rate,
							// so each remaining piece can be repriced by its own length. Example:
							// kept period 10:00–12:00 and sub-period 08:00–14:00 priced 60 give a
							// rate of 10. Then 12:00–14:00 is handed back at 20, and this piece is
							// cut to 08:00–10:00 and kept at 20.
							oPeriodPrice.price = (oPeriodPrice.price / ts.TotalHours);
							handBackSubPeriod(i + 1, periodPriceCheckerEarly.endDateTime, oPeriodPrice.endDateTime, oPeriodPrice.price);
							oPeriodPrice.endDateTime = periodPriceCheckerEarly.startDateTime;
							ts = oPeriodPrice.endDateTime.Subtract(oPeriodPrice.startDateTime);
							oPeriodPrice.price = ts.TotalHours * oPeriodPrice.price;
							if(ts.TotalHours>0)
							{
								sortedPeriodsList.Add(oPeriodPrice.startDateTime, oPeriodPrice);
							}

						}
					}
					else if(DateTime.Compare(oPeriodPrice.endDateTime, periodPriceCheckerLate.endDateTime) > 0)
					{
						// Second branch: the sub-period starts no earlier than the first kept
						// start and ends after the last kept end. If it starts at or after that
						// end, it is kept whole.
						if(DateTime.Compare(oPeriodPrice.startDateTime, periodPriceCheckerLate.endDateTime) >= 0)
						{
							sortedPeriodsList.Add(oPeriodPrice.startDateTime, oPeriodPrice);
						}
						else
						{
							//Get the hours between current regime's start and end dates/times
							ts = oPeriodPrice.endDateTime.Subtract(oPeriodPrice.startDateTime);
							// Example: kept period 08:00–10:00 and sub-period 09:00–12:00 priced
							// 30 give a rate of 10. The part before the last kept start would be
							// 09:00–08:00, which is empty and is not handed back. Then 10:00–12:00
							// is kept at 20.
							oPeriodPrice.price = (oPeriodPrice.price / ts.TotalHours);
							// The part before the last kept start is handed back so that a gap
							// earlier in the list can still be filled by it.
							handBackSubPeriod(i + 1, oPeriodPrice.startDateTime, periodPriceCheckerLate.startDateTime, oPeriodPrice.price);
							// This period runs past the latest kept period, so the part after that
							// period's end is kept here.
							oPeriodPrice.startDateTime = periodPriceCheckerLate.endDateTime;
							ts = oPeriodPrice.endDateTime.Subtract(oPeriodPrice.startDateTime);
							if (ts.TotalHours>0)
							{
								oPeriodPrice.price = ts.TotalHours * oPeriodPrice.price;
								sortedPeriodsList.Add(oPeriodPrice.startDateTime, oPeriodPrice);
							}
						}
					}
					else
					{
						//Get the hours between current regime's start and end dates/times
						ts = oPeriodPrice.endDateTime.Subtract(oPeriodPrice.startDateTime);
						// Third branch: the sub-period lies within the span from the first kept
						// start to the last kept end, so it can only fill gaps between kept
						// periods. The rate taken here is multiplied back after the cut.
						oPeriodPrice.price = (oPeriodPrice.price / ts.TotalHours);

						// Each pass looks at the pair j and j + 1, so the scan stops at Count - 1.
						// Setting j to Count after a keep ends it. If a piece is dropped, the scan
						// goes on with the later pairs, using the bounds already changed.
						for(int j = 0; j < sortedPeriodsList.Count - 1; j++)
						{
							PeriodPrice periodPriceChecker = (PeriodPrice) sortedPeriodsList.GetByIndex(j);
							PeriodPrice periodPriceChecker2 = (PeriodPrice) sortedPeriodsList.GetByIndex(j+1);

							// Finds the kept period j whose span, or the gap after it, holds this
							// period's start, with a gap or touching boundary before period j+1.
							if(DateTime.Compare(oPeriodPrice.startDateTime, periodPriceChecker.startDateTime) >= 0 &&
							   DateTime.Compare(oPeriodPrice.startDateTime, periodPriceChecker2.startDateTime) < 0 &&
							   DateTime.Compare(periodPriceChecker.endDateTime, periodPriceChecker2.startDateTime) <= 0)
							{
								// A start inside kept period j moves to j's end, so only the part
								// after j is considered.
								if(DateTime.Compare(oPeriodPrice.startDateTime, periodPriceChecker.endDateTime) < 0)
								{
									oPeriodPrice.startDateTime = periodPriceChecker.endDateTime;
								}
								// k starts at j + 1, so the first pass reads the same next kept
								// period again. If this piece reaches that period's start, the
								// part past that period's end is handed back, this piece stops at
								// its start, and the flag ends the loop.
								int k = j + 1;
								try
								{
									bool notFound = false;
									while((DateTime.Compare(oPeriodPrice.endDateTime, periodPriceChecker2.startDateTime) >= 0) && notFound == false)
									{
										periodPriceChecker2 = (PeriodPrice) sortedPeriodsList.GetByIndex(k);
										if(DateTime.Compare(oPeriodPrice.endDateTime, periodPriceChecker2.startDateTime) >= 0)
										{
											handBackSubPeriod(i + 1, periodPriceChecker2.endDateTime, oPeriodPrice.endDateTime, oPeriodPrice.price);
											oPeriodPrice.endDateTime = periodPriceChecker2.startDateTime;
											notFound = true;
										}
										k++;
									}
								}
								catch
								{
									// If reading index k throws, the piece is stretched to the
									// request's endTime.
									oPeriodPrice.endDateTime = endTime;
								}

								//Get the hours between current regime's start and end dates/times
								ts = oPeriodPrice.endDateTime.Subtract(oPeriodPrice.startDateTime);
								// The hourly rate set before the scan is multiplied by the piece's
								// final hours.
								oPeriodPrice.price = (oPeriodPrice.price) * ts.TotalHours;
								// A piece left with no length, such as one lying wholly inside
								// kept period j, is dropped here.
								if (oPeriodPrice.startDateTime < oPeriodPrice.endDateTime && ts.TotalHours>0)
								{
									sortedPeriodsList.Add(oPeriodPrice.startDateTime, oPeriodPrice);
									j = sortedPeriodsList.Count;
								}
							}
						}
					}
				}
				// Check for full coverage of the time
				if (!CheckAllTimeCovered(startTime, endTime, sortedPeriodsList))
				{
					if(eventSrc != null)
					{
						eventSrc.FireMessageEvent("The tier is associated with insufficient regimes for the start and end time entered", ATEseverity.ERROR_SEVERITY_WARNING);
					}
					// Marking the calculation incomplete stops getCalculatedRegimeArrays from
					// handing out a partial set of periods.
					StartToEndTimeCompleted = false;
					return 1E+35;
				}


				// The kept totals are summed and divided by the request's hours to give a
				// time-weighted average. Example: 2 hours at rate 10 and 2 hours at rate 20 total
				// 60, and 60 / 4 hours gives 15.
				double unweightedPrice = 0.0;

				foreach(PeriodPrice oPeriod in sortedPeriodsList.Values)
				{
					unweightedPrice += oPeriod.price;
				}

				// Coverage has passed at this point, so the request's length equals the combined
				// length of the kept periods.
				ts = endTime.Subtract(startTime);

				return (unweightedPrice / ts.TotalHours);
			}
			else
			{
				// No regime tree produced any sub-period inside the request.
				if(eventSrc != null)
				{
					eventSrc.FireMessageEvent("No regimes we're found for " + sTierID + " between " + startTime.ToString() + " and " + endTime.ToString(), ATEseverity.ERROR_SEVERITY_WARNING);
				}
				StartToEndTimeCompleted = false;
				return 1E+35;
			}
		}

		/// <summary>
		/// Inserts the part of a sub-period that a kept period cut off into subPeriodsArray at
		/// nIndex, at the same hourly rate, so the merge loop takes it next. An empty part is not
		/// handed back.
		/// </summary>
		private void handBackSubPeriod(int nIndex, DateTime startDateTime, DateTime endDateTime, double hourlyRate)
		{
			if(DateTime.Compare(startDateTime, endDateTime) < 0)
			{
				// The handed-back piece is priced as its hours times hourlyRate, so it re-enters
				// the merge in the same total-price form as a raw sub-period. Example: 2 hours at
				// rate 10 gives 20.
				subPeriodsArray.Insert(nIndex, new PeriodPrice(startDateTime, endDateTime, endDateTime.Subtract(startDateTime).TotalHours * hourlyRate));
			}
		}

		/// <summary>
		/// Returns true only when the kept periods run from exactly startTime to exactly endTime,
		/// each starting where the previous one ends. Every gap raises its own warning instead of
		/// the check stopping at the first one.
		/// </summary>
		private bool CheckAllTimeCovered (DateTime startTime, DateTime endTime, SortedList sortedSubPeriods)
		{
			bool timeCoveredCompletely = true;

			// The list is never empty here, because the caller reaches this only after keeping the
			// first sub-period.
			PeriodPrice oPeriodPriceEarly = (PeriodPrice) sortedPeriodsList.GetByIndex(0);
			PeriodPrice oPeriodPriceLate = (PeriodPrice) sortedPeriodsList.GetByIndex(sortedPeriodsList.Count - 1);

			if (oPeriodPriceEarly.startDateTime != startTime)
			{
				if(eventSrc != null)
				{
					eventSrc.FireMessageEvent("Time not covered - " + startTime.ToString() + " to " + oPeriodPriceEarly.startDateTime.ToString(), ATEseverity.ERROR_SEVERITY_WARNING);
				}
				timeCoveredCompletely = false;
			}
			if (oPeriodPriceLate.endDateTime != endTime)
			{
				if(eventSrc != null)
				{
					eventSrc.FireMessageEvent("Time not covered - " + oPeriodPriceLate.endDateTime.ToString() + " to " + endTime.ToString(), ATEseverity.ERROR_SEVERITY_WARNING);
				}
				timeCoveredCompletely = false;
			}

			DateTime theHandoffTime = oPeriodPriceEarly.endDateTime;

			for(int i = 1; i < sortedPeriodsList.Count; i++)
			{
				PeriodPrice oPeriodPrice = (PeriodPrice) sortedPeriodsList.GetByIndex(i);

				// The test needs exact equality, so an overlap fails it just as a gap does.
				if (! oPeriodPrice.startDateTime.Equals(theHandoffTime))
				{
					if(eventSrc != null)
					{
						eventSrc.FireMessageEvent("Time not covered - "+
							theHandoffTime.ToString() + " - " +
							oPeriodPrice.startDateTime.ToString(),
							ATEseverity.ERROR_SEVERITY_WARNING);
					}
					timeCoveredCompletely = false;
				}
				theHandoffTime = oPeriodPrice.endDateTime;
			}

			return timeCoveredCompletely;
		}

		/// <summary>
		/// Exposes the last getPeriodPriceForTier result as parallel arrays in start order. It must
		/// run after a getPeriodPriceForTier call, since the list is null before the first one.
		/// With no periods, or after an incomplete calculation, it returns false and leaves the
		/// arrays as they were.
		/// </summary>
		public bool getCalculatedRegimeArrays(ref DateTime[] startTimes, ref DateTime[] endTimes, ref double[] prices)
		{
			if (sortedPeriodsList.Count == 0)
			{
				return false;
			}
			if (StartToEndTimeCompleted == false)
			{
				return false;
			}

			startTimes = new DateTime[sortedPeriodsList.Count];
			endTimes = new DateTime[sortedPeriodsList.Count];
			prices = new double[sortedPeriodsList.Count];

			//Add the totals to the Sorted List and the Regime Hash Table
			int i = 0;
			foreach(PeriodPrice oPeriod in sortedPeriodsList.Values)
			{
				startTimes[i] = oPeriod.startDateTime;
				endTimes[i] = oPeriod.endDateTime;
        TimeSpan ts = oPeriod.endDateTime.Subtract(oPeriod.startDateTime);
				// Each stored total is divided by the period's hours to give back its hourly rate.
				// Example: a 2-hour period with total 20 yields 10.
				prices[i] = oPeriod.price/ts.TotalHours;
				i++;
			}
			return true;
		}

		/// <summary>
		/// Replaces any earlier sink. A null argument gets a fresh RegimeEditorEvent, so eventSrc
		/// is not null after this call.
		/// </summary>
		public virtual void AddEventSink(RegimeEditorEvent eventSink)
		{
			if (eventSink == null)
			{
				eventSink = new RegimeEditorEvent();
			}

			eventSrc = eventSink;
		}

		/// <summary>
		/// Returns the same dataset as the Regimes getter.
		/// </summary>
		public virtual TariffData getRegimes()
		{
			return m_TariffData;
		}

	  /// <summary>
	  /// Returns the next peak reset moment for a contract, from its tblPeakReset row, judged
	  /// against DateTime.Now. RecurrencePattern 0 is one time, 1 daily, 2 weekly, 4 monthly and 3
	  /// yearly. An unknown pattern, or a NumericDay that a pattern does not handle, is logged as
	  /// critical and throws.
	  /// </summary>
	  public virtual DateTime getPeakResetTime( string sContractID )
	  {
      TariffData.tblPeakResetRow[] PeakRows = (TariffData.tblPeakResetRow[])m_TariffData.tblPeakReset.Select("ContractID='" + sContractID + "'");
      // The contract must have exactly one row; zero rows and duplicate rows both throw.
      if( PeakRows.Length != 1 )
			{
        throw new Exception( "No peak reset information defined for contract " + sContractID );
			}

      TariffData.tblPeakResetRow oPeakRow = PeakRows[0];
      // Today's date at the row's reset time of day. The daily and weekly cases step forward from
      // here one day at a time.
      DateTime newDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, oPeakRow.ResetDate.Hour, oPeakRow.ResetDate.Minute, oPeakRow.ResetDate.Second);

      switch(oPeakRow.RecurrencePattern)
      {
        //One Time Only
        case 0:

          // A one-time reset is returned even when it has already passed; that case only logs a
          // warning.
          if (DateTime.Compare(DateTime.Now, oPeakRow.ResetDate) < 0)
            return oPeakRow.ResetDate;
          else
          {
            mdLoggingFunction(this, "The Peak Reset time specified for " + sContractID + " should be set to a time in the future.", ERR_SEVERITY.ERROR_SEVERITY_WARNING);
            return oPeakRow.ResetDate;
          }

        //Daily
        case 1:

          switch(oPeakRow.NumericDay)
          {
            //Every Day
            case 0:
              //Go forward from the beginning of this day
              if (DateTime.Compare(DateTime.Now, newDateTime) <= 0)
              {
                return newDateTime;
              }
              else
              {
                //Go forward to the next day
                return newDateTime.AddDays(1);
              }

            //Every Week Day
            case 1:
              //Go forward from the beginning of this day
              while(newDateTime.DayOfWeek == DayOfWeek.Saturday || newDateTime.DayOfWeek == DayOfWeek.Sunday)
              {
                newDateTime = newDateTime.AddDays(1);
              }
              // Example: on a Friday at 18:00 with a 09:00 reset, today's moment has passed, so
              // the search moves to Saturday, then skips the weekend to return Monday 09:00.
              if (DateTime.Compare(DateTime.Now, newDateTime) <= 0)
              {
                return newDateTime;
              }
              else
              {
                //Go forward to the next Week Day
                newDateTime = newDateTime.AddDays(1);
                while(newDateTime.DayOfWeek ==  DayOfWeek.Saturday || newDateTime.DayOfWeek == DayOfWeek.Sunday)
                {
                  newDateTime = newDateTime.AddDays(1);
                }
                return newDateTime;
              }

            //Every Weekend Day
            case 2:
              //Go forward from the beginning of this day
              while(newDateTime.DayOfWeek != DayOfWeek.Saturday && newDateTime.DayOfWeek != DayOfWeek.Sunday)
              {
                newDateTime = newDateTime.AddDays(1);
              }
              // Example: on a Sunday at 10:00 with a 09:00 reset, the moment has passed, and the
              // next weekend day found is the following Saturday.
              if (DateTime.Compare(DateTime.Now, newDateTime) <= 0)
              {
                return newDateTime;
              }
              else
              {
                //Go forward to the next Weekend Day
                newDateTime = newDateTime.AddDays(1);
                while(newDateTime.DayOfWeek !=  DayOfWeek.Saturday && newDateTime.DayOfWeek != DayOfWeek.Sunday)
                {
                  newDateTime = newDateTime.AddDays(1);
                }
                return newDateTime;
              }
          }
          // Reached only when NumericDay is not 0, 1 or 2. It ends in the unknown-pattern error
          // below.
          break;

        //Weekly
        case 2:

          //Convert it to a binary string of 1's and 0's
          string WeekBinarySeq = Convert.ToString(oPeakRow.NumericDay, 2);

          //Account for blank starting space if numeric day < 64
          while(WeekBinarySeq.Length < 7)
            WeekBinarySeq = WeekBinarySeq.Insert(0,"0");

          //Calculate the start time based on the day of week occurance set in the regime
          bool boolFound = false;

          // Starts a day back so that today is tested first; a set day whose reset time has passed
          // does not count. At least one bit must be set, or the loop never ends.
          newDateTime = newDateTime.AddDays(-1);
          while(boolFound == false)
          {
            newDateTime = newDateTime.AddDays(1);
            // NumericDay is read as a seven-bit day mask, with Monday in the lowest bit and Sunday
            // in the highest. Example: 5 is "101", padded to "0000101", which sets index 6
            // (Monday) and index 4 (Wednesday).
            switch(newDateTime.DayOfWeek)
            {
              //Monday
              case DayOfWeek.Monday:
                if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[6].ToString())))
                  boolFound = true;
                break;

              //Tuesday
              case DayOfWeek.Tuesday:
                if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[5].ToString())))
                  boolFound = true;
                break;

              //Wednesday
              case DayOfWeek.Wednesday:
                if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[4].ToString())))
                  boolFound = true;
                break;

              //Thursday
              case DayOfWeek.Thursday:
                if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[3].ToString())))
                  boolFound = true;
                break;

              //Friday
              case DayOfWeek.Friday:
                if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[2].ToString())))
                  boolFound = true;
                break;

              //Saturday
              case DayOfWeek.Saturday:
                if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[1].ToString())))
                  boolFound = true;
                break;

              //Sunday
              case DayOfWeek.Sunday:
                if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[0].ToString())))
                  boolFound = true;
                break;
            }
            // A set day counts only while its reset moment is still ahead; otherwise the loop goes
            // on to the next day.
            boolFound = boolFound && DateTime.Compare(DateTime.Now, newDateTime) <= 0;
          }

          return newDateTime;

        //Monthly
        case 4:

          switch(oPeakRow.NumericDay)
          {
            //On a Specific Date
            case 0:
              // ResetDate.Day must exist in the current month, or the DateTime constructor throws;
              // 31 in April is one example.
              DateTime mnthlyResetStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month,
                oPeakRow.ResetDate.Day, oPeakRow.ResetDate.Hour, oPeakRow.ResetDate.Minute, oPeakRow.ResetDate.Second);

              // Once this month's moment has passed, the next one is dt.AddMonths(1). AddMonths
              // clamps to shorter months, so the 31st of January gives the 28th or 29th of
              // February.
              if (DateTime.Compare(DateTime.Now, mnthlyResetStart) <= 0)
                return mnthlyResetStart;
              else
                return getNextMonthlyRegimeStart(oPeakRow, mnthlyResetStart, true);

            //On the (first, second, third, fourth, last) __ of the month
            case 1:
              // Starting from the 1st of the current month with goForward false finds this month's
              // nth day. The loop then steps month by month until the result is no longer in the
              // past.
              DateTime mnthlyResetStart2 = getNextMonthlyRegimeStart(oPeakRow, new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, oPeakRow.ResetDate.Hour,
                oPeakRow.ResetDate.Minute, oPeakRow.ResetDate.Second), false);
              while (DateTime.Compare(DateTime.Now, mnthlyResetStart2) > 0)
                mnthlyResetStart2 = getNextMonthlyRegimeStart(oPeakRow, mnthlyResetStart2, true);
              return mnthlyResetStart2;
          }
          break;

        //Yearly
        case 3:

          switch(oPeakRow.NumericDay)
          {
            //On a Specific Date
            case 0:
              //Calculate the start time based on the year, month, and day of month occurance set in the regime
              DateTime yrlyRegimeStart = new DateTime(DateTime.Now.Year, oPeakRow.ResetDate.Month,
                oPeakRow.ResetDate.Day, oPeakRow.ResetDate.Hour, oPeakRow.ResetDate.Minute, oPeakRow.ResetDate.Second);

              // Once this year's date has passed, the peak-reset overload of
              // getNextYearlyRegimeStart adds one year to it.
              if (DateTime.Compare(DateTime.Now, yrlyRegimeStart) <= 0)
                return yrlyRegimeStart;
              else
                return getNextYearlyRegimeStart(oPeakRow, yrlyRegimeStart, true);

            //On the (first, second, third, fourth, last) __ of ResetDate's month
            case 1:
              // Starting a year back with goForward true computes the nth day in this year's reset
              // month. The loop then steps a year at a time until the result is no longer in the
              // past.
              DateTime yrlyRegimeStart2 = getNextYearlyRegimeStart(oPeakRow, new DateTime(DateTime.Now.Year - 1, oPeakRow.ResetDate.Month, 1, oPeakRow.ResetDate.Hour,
                oPeakRow.ResetDate.Minute, oPeakRow.ResetDate.Second), true);
              while (DateTime.Compare(DateTime.Now, yrlyRegimeStart2) > 0)
                yrlyRegimeStart2 = getNextYearlyRegimeStart(oPeakRow, yrlyRegimeStart2, true);
              return yrlyRegimeStart2;
          }
          // Reached when NumericDay is neither 0 nor 1, leading to the error below.
          break;
      }

      // Also reached from the daily, monthly or yearly cases when NumericDay matched none of their
      // inner cases.
      mdLoggingFunction(this, "An unknown Regime Recurrance pattern has been found in contract: " + sContractID, ERR_SEVERITY.ERROR_SEVERITY_CRITICAL);
      throw new Exception("An unknown Regime Recurrance pattern has been found in contract: " + sContractID);
    }

	  /// <summary>
	  /// Builds the connection string from the TariffData value, trying the current user's key
	  /// first and then the local machine's. Only a missing key throws; the value read from it is
	  /// not checked.
	  /// </summary>
	  private string ConnectionString(string sProductVersion)
	  {
      string sRegistryKeyProductVersion = ATUTILTYKEY + ProductAttributes.sProductVersion + ATDBKEY;
      RegistryKey oRegistryKey;

	    oRegistryKey  = Registry.CurrentUser.OpenSubKey(sRegistryKeyProductVersion);
	    if (oRegistryKey == null)
	    {
	      oRegistryKey = Registry.LocalMachine.OpenSubKey(sRegistryKeyProductVersion);
	    }
	    if (oRegistryKey == null)
	    {
        throw new Exception("Registry Key " + sRegistryKeyProductVersion + " can not be found");
	    }
	    string sDataSource = (string) oRegistryKey.GetValue("TariffData");
	    // The key is closed before returning, since only the string read from it is needed.
	    oRegistryKey.Close();

	    return "Data Source=" + sDataSource;
	  }

	  /// <summary>
	  /// Creates one SELECT * adapter per table on m_dbCon and fills each into a new TariffData
	  /// under the matching table name. The adapters are kept in fields because SetUpAdapters adds
	  /// commands to them and UpdateRegimeValues hands them on. The dataset is also stored in
	  /// m_TariffData before it is returned.
	  /// </summary>
	  private TariffData PopulateDataSet()
	  {
		  TariffData oDataSet = new TariffData();


		  oContractAdpt = new SqlDataAdapter("Select * FROM tblContracts", m_dbCon);
		  oTierAdpt = new SqlDataAdapter("SELECT * FROM Tiers", m_dbCon);
		  oRegimeAdpt = new SqlDataAdapter("SELECT * FROM tblRegimes", m_dbCon);
		  oRegimePriceAdpt = new SqlDataAdapter("SELECT * FROM tblTierPriceRegime", m_dbCon);
		  oTierPriceAdpt = new SqlDataAdapter("SELECT * FROM tblTierPrices", m_dbCon);
		  oPeakResetAdpt = new SqlDataAdapter("SELECT * FROM tblPeakReset", m_dbCon);

		  oContractCMDBuilder = new SqlCommandBuilder(oContractAdpt);


		  try
		  {
		    // Fill opens and closes a closed connection itself, so no explicit Open is needed. A
		    // fill error such as a missing table propagates; Connect() turns a SqlException into
		    // its own message.
		    oContractAdpt.Fill(oDataSet, "tblContracts");
			oTierAdpt.Fill(oDataSet, "Tiers");
			oRegimeAdpt.Fill(oDataSet,"tblRegimes");
			oTierPriceAdpt.Fill(oDataSet,"tblTierPrices");
			oRegimePriceAdpt.Fill(oDataSet,"tblTierPriceRegime");
            oPeakResetAdpt.Fill(oDataSet, "tblPeakReset");
	      }
		  catch (Exception oException)
		  {
			  throw oException;
		  }

		  m_TariffData = oDataSet;
		  return oDataSet;
	  }

	  /// <summary>
	  /// Gives four adapters (regime, tier-price-regime, tier-price and peak-reset) insert, update
	  /// and delete commands on m_dbCon, with each parameter bound to a dataset column. It must run
	  /// after PopulateDataSet, which creates these adapter objects.
	  /// </summary>
	  private void SetUpAdapters()
	  {

      //Now Preload the insert and update commands with parameters
      oRegimeAdpt.InsertCommand = new SqlCommand( "INSERT INTO tblRegimes (RegimeID, Description, StartDateTime, EndDateTime, RecurrencePattern, NumericDay, YearlyDay, YearlyOccurs, RangeStart, RangeEnd, ParentRegime) VALUES(?,?,?,?,?,?,?,?,?,?,?)", m_dbCon);
      // Parameters are added in the order their columns appear in the statement.
      oRegimeAdpt.InsertCommand.Parameters.Add("@RegimeID", SqlDbType.VarChar) .SourceColumn = "RegimeID";
      oRegimeAdpt.InsertCommand.Parameters.Add("@Description", SqlDbType.VarChar).SourceColumn = "Description";
      oRegimeAdpt.InsertCommand.Parameters.Add("@StartDateTime", SqlDbType.DateTime).SourceColumn = "StartDateTime";
      oRegimeAdpt.InsertCommand.Parameters.Add("@EndDateTime", SqlDbType.DateTime).SourceColumn = "EndDateTime";
      oRegimeAdpt.InsertCommand.Parameters.Add("@RecurrencePattern", SqlDbType.Int ).SourceColumn ="RecurrencePattern";
      oRegimeAdpt.InsertCommand.Parameters.Add("@NumericDay", SqlDbType.BigInt ).SourceColumn ="NumericDay";
      oRegimeAdpt.InsertCommand.Parameters.Add("@YearlyDay", SqlDbType.VarChar ).SourceColumn ="YearlyDay";
      oRegimeAdpt.InsertCommand.Parameters.Add("@YearlyOccurs", SqlDbType.VarChar ).SourceColumn ="YearlyOccurs";
      oRegimeAdpt.InsertCommand.Parameters.Add("@RangeStart", SqlDbType.Date ).SourceColumn ="RangeStart";
      oRegimeAdpt.InsertCommand.Parameters.Add("@RangeEnd", SqlDbType.Date ).SourceColumn ="RangeEnd";
      oRegimeAdpt.InsertCommand.Parameters.Add("@ParentRegime", SqlDbType.VarChar ).SourceColumn ="ParentRegime";

      oRegimeAdpt.UpdateCommand = new SqlCommand( "UPDATE tblRegimes SET RegimeID = ?, Description = ?, StartDateTime = ?, EndDateTime = ?, RecurrencePattern = ?, NumericDay = ?, YearlyDay = ?, YearlyOccurs = ?, RangeStart = ?, RangeEnd = ?, ParentRegime = ? WHERE ID = ?", m_dbCon);
      oRegimeAdpt.UpdateCommand.Parameters.Add("@RegimeID", SqlDbType.VarChar) .SourceColumn = "RegimeID";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@Description", SqlDbType.VarChar).SourceColumn = "Description";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@StartDateTime", SqlDbType.DateTime).SourceColumn = "StartDateTime";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@EndDateTime", SqlDbType.DateTime).SourceColumn = "EndDateTime";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@RecurrencePattern", SqlDbType.Int ).SourceColumn ="RecurrencePattern";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@NumericDay", SqlDbType.BigInt ).SourceColumn ="NumericDay";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@YearlyDay", SqlDbType.VarChar ).SourceColumn ="YearlyDay";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@YearlyOccurs", SqlDbType.VarChar ).SourceColumn ="YearlyOccurs";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@RangeStart", SqlDbType.Date ).SourceColumn ="RangeStart";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@RangeEnd", SqlDbType.Date ).SourceColumn ="RangeEnd";
      oRegimeAdpt.UpdateCommand.Parameters.Add("@ParentRegime", SqlDbType.VarChar ).SourceColumn ="ParentRegime";
      // The key parameter takes the row's original value, so the row is matched by the ID stored
      // in the database even if the dataset row's ID was edited.
      oRegimeAdpt.UpdateCommand.Parameters.Add("@ID", SqlDbType.Int).SourceVersion=DataRowVersion.Original;
      oRegimeAdpt.UpdateCommand.Parameters["@ID"].SourceColumn ="ID";

      oRegimeAdpt.DeleteCommand = new SqlCommand( "DELETE * FROM tblRegimes WHERE RegimeID = @RegimeID", m_dbCon);
      // Delete matches on RegimeID as it was loaded, so an edit made before the delete does not
      // change which row is matched.
      oRegimeAdpt.DeleteCommand.Parameters.Add("@RegimeID", SqlDbType.VarChar).SourceVersion = DataRowVersion.Original;
      oRegimeAdpt.DeleteCommand.Parameters["@RegimeID"].SourceColumn = "RegimeID";

      oRegimePriceAdpt.InsertCommand = new SqlCommand( "INSERT INTO tblTierPriceRegime (ID, TierID, RegimeID, TierPriceID) VALUES(?,?,?,?)", m_dbCon);
      oRegimePriceAdpt.InsertCommand.Parameters.Add("@ID", SqlDbType.VarChar) .SourceColumn = "ID";
      oRegimePriceAdpt.InsertCommand.Parameters.Add("@TierID", SqlDbType.VarChar) .SourceColumn = "TierID";
      oRegimePriceAdpt.InsertCommand.Parameters.Add("@RegimeID", SqlDbType.VarChar) .SourceColumn = "RegimeID";
      oRegimePriceAdpt.InsertCommand.Parameters.Add("@TierPriceID", SqlDbType.VarChar) .SourceColumn = "TierPriceID";

      // The first parameter carries the current ID and the last carries the original ID, so a row
      // whose ID was changed is updated in place.
      oRegimePriceAdpt.UpdateCommand = new SqlCommand( "UPDATE tblTierPriceRegime SET ID=?, RegimeID=?, TierPriceID=? WHERE ID=?", m_dbCon);
      oRegimePriceAdpt.UpdateCommand.Parameters.Add("@ID", SqlDbType.VarChar).SourceColumn = "ID";
      oRegimePriceAdpt.UpdateCommand.Parameters.Add("@RegimeID", SqlDbType.VarChar).SourceColumn = "RegimeID";
      oRegimePriceAdpt.UpdateCommand.Parameters.Add("@TierPriceID", SqlDbType.VarChar).SourceColumn = "TierPriceID";
      oRegimePriceAdpt.UpdateCommand.Parameters.Add("@OriginalID", SqlDbType.VarChar).SourceColumn = "ID";
      oRegimePriceAdpt.UpdateCommand.Parameters["@OriginalID"].SourceVersion = DataRowVersion.Original;

      oRegimePriceAdpt.DeleteCommand = new SqlCommand( "DELETE * FROM tblTierPriceRegime WHERE ID = ?", m_dbCon);
      oRegimePriceAdpt.DeleteCommand.Parameters.Add("@ID", SqlDbType.VarChar) .SourceColumn = "ID";
      oRegimePriceAdpt.DeleteCommand.Parameters["@ID"].SourceVersion = DataRowVersion.Original;

      oTierPriceAdpt.InsertCommand = new SqlCommand( "INSERT INTO tblTierPrices (ID, TierID, Precedence, Price, Legend) VALUES(?,?,?,?,?)", m_dbCon);
      oTierPriceAdpt.InsertCommand.Parameters.Add("@ID", SqlDbType.VarChar) .SourceColumn = "ID";
      oTierPriceAdpt.InsertCommand.Parameters.Add("@TierID", SqlDbType.VarChar) .SourceColumn = "TierID";
      oTierPriceAdpt.InsertCommand.Parameters.Add("@Precedence", SqlDbType.Int) .SourceColumn = "Precedence";
      oTierPriceAdpt.InsertCommand.Parameters.Add("@Price", SqlDbType.Float) .SourceColumn = "Price";
      oTierPriceAdpt.InsertCommand.Parameters.Add("@Legend", SqlDbType.VarChar) .SourceColumn = "Legend";

      oTierPriceAdpt.UpdateCommand = new SqlCommand( "UPDATE tblTierPrices SET ID = ?, Legend = ?, Price = ?, Precedence = ? WHERE ID = ?", m_dbCon);
      oTierPriceAdpt.UpdateCommand.Parameters.Add("@ID", SqlDbType.VarChar).SourceColumn = "ID";
      oTierPriceAdpt.UpdateCommand.Parameters.Add("@Legend", SqlDbType.VarChar).SourceColumn = "Legend";
      oTierPriceAdpt.UpdateCommand.Parameters.Add("@Price", SqlDbType.Float).SourceColumn = "Price";
      oTierPriceAdpt.UpdateCommand.Parameters.Add("@Precedence", SqlDbType.Int).SourceColumn = "Precedence";
      // The same pattern: the current ID is written, and the original ID selects the row.
      oTierPriceAdpt.UpdateCommand.Parameters.Add("@OriginalID", SqlDbType.VarChar).SourceVersion = DataRowVersion.Original;
      oTierPriceAdpt.UpdateCommand.Parameters["@OriginalID"].SourceColumn = "ID";

      oTierPriceAdpt.DeleteCommand = new SqlCommand( "DELETE * FROM tblTierPrices WHERE ID=?", m_dbCon);
      oTierPriceAdpt.DeleteCommand.Parameters.Add("@ID", SqlDbType.VarChar).SourceVersion = DataRowVersion.Original;
      oTierPriceAdpt.DeleteCommand.Parameters["@ID"].SourceColumn = "ID";

      oPeakResetAdpt.InsertCommand = new SqlCommand( "INSERT INTO tblPeakReset (ContractID, ResetDate, RecurrencePattern, NumericDay, YearlyDay, YearlyOccurs) VALUES(?,?,?,?,?,?)", m_dbCon);
      oPeakResetAdpt.InsertCommand.Parameters.Add("@ContractID", SqlDbType.VarChar) .SourceColumn = "ContractID";
      oPeakResetAdpt.InsertCommand.Parameters.Add("@ResetDate", SqlDbType.DateTime) .SourceColumn = "ResetDate";
      oPeakResetAdpt.InsertCommand.Parameters.Add("@RecurrencePattern", SqlDbType.Int) .SourceColumn = "RecurrencePattern";
      oPeakResetAdpt.InsertCommand.Parameters.Add("@NumericDay", SqlDbType.Int) .SourceColumn = "NumericDay";
      oPeakResetAdpt.InsertCommand.Parameters.Add("@YearlyDay", SqlDbType.VarChar) .SourceColumn = "YearlyDay";
      oPeakResetAdpt.InsertCommand.Parameters.Add("@YearlyOccurs", SqlDbType.VarChar) .SourceColumn = "YearlyOccurs";

      // ContractID is written from its current value and matched through its original value, so a
      // contract ID edited in the dataset updates the existing row.
      oPeakResetAdpt.UpdateCommand = new SqlCommand("UPDATE tblPeakReset SET ContractID=?, ResetDate=?, RecurrencePattern=?, NumericDay=?, YearlyDay=?, YearlyOccurs=? WHERE ContractID=?", m_dbCon);
      oPeakResetAdpt.UpdateCommand.Parameters.Add("@ContractID", SqlDbType.VarChar).SourceColumn = "ContractID";
      oPeakResetAdpt.UpdateCommand.Parameters.Add("@ResetDate", SqlDbType.DateTime).SourceColumn = "ResetDate";
      oPeakResetAdpt.UpdateCommand.Parameters.Add("@RecurrencePattern", SqlDbType.Int).SourceColumn = "RecurrencePattern";
      oPeakResetAdpt.UpdateCommand.Parameters.Add("@NumericDay", SqlDbType.Int).SourceColumn = "NumericDay";
      oPeakResetAdpt.UpdateCommand.Parameters.Add("@YearlyDay", SqlDbType.VarChar) .SourceColumn = "YearlyDay";
      oPeakResetAdpt.UpdateCommand.Parameters.Add("@YearlyOccurs", SqlDbType.VarChar) .SourceColumn = "YearlyOccurs";
      oPeakResetAdpt.UpdateCommand.Parameters.Add("@OriginalContractID", SqlDbType.VarChar) .SourceVersion = DataRowVersion.Original;
      oPeakResetAdpt.UpdateCommand.Parameters["@OriginalContractID"].SourceColumn = "ContractID";

      oPeakResetAdpt.DeleteCommand = new SqlCommand( "DELETE * FROM tblPeakReset WHERE ContractID=?", m_dbCon);
      oPeakResetAdpt.DeleteCommand.Parameters.Add("ContractID", SqlDbType.VarChar) .SourceVersion = DataRowVersion.Original;
      oPeakResetAdpt.DeleteCommand.Parameters["ContractID"].SourceColumn = "ContractID";
	  }

		#region Calculating Regimes
		/// <summary>
		/// Tests whether dt falls in an occurrence of a daily regime. NumericDay 0 means every day,
		/// 1 weekdays only and 2 weekend days only, judged by the day the occurrence starts on.
		/// Each occurrence starts at StartDateTime's time of day and lasts EndDateTime minus
		/// StartDateTime. A match also needs dt inside RangeStart to RangeEnd. Any other NumericDay
		/// returns false.
		/// </summary>
		private bool TimeFitsRecurrenceDaily(TariffData.tblRegimesRow oRegimeRow, DateTime dt)
		{
			switch(oRegimeRow.NumericDay) //Every (n) __, (n) = NumericDay
			{
				//Every Day
				case 0:
					// The first occurrence is placed on the RangeStart date and then moved back a
					// day. That way an occurrence from the day before that runs past midnight is
					// still found.
					DateTime startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.RangeStart.Month, oRegimeRow.RangeStart.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);
		  
					TimeSpan oneDay = new TimeSpan(24, 0, 0);
					startDateTime = startDateTime.Subtract(oneDay);
		  
					// Example: for an occurrence from 22:00 to 06:00 and a dt of 03:00, skipping
					// whole days leaves the occurrence that started at 22:00 the evening before,
					// and dt falls inside it.
					TimeSpan timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
					DateTime endDateTime = startDateTime.Add(timeDif);

          // Whole days are skipped until the occurrence ends after dt. After this, dt either lies
          // inside the occurrence or before its start.
          while (DateTime.Compare(dt, endDateTime) >= 0)
					{
						startDateTime = startDateTime.Add(oneDay);
						endDateTime = endDateTime.Add(oneDay);
					}
		  
					DateTime periodChecker = startDateTime;
					// If dt lies before the current occurrence's start, the loop exits at once and
					// the method returns false.
					while(DateTime.Compare(periodChecker, dt) <= 0)
					{
						if(DateTime.Compare(dt, startDateTime) >= 0 && DateTime.Compare(dt, endDateTime) <= 0)
						{
							return determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, dt);
						}
						else
						{
							startDateTime = startDateTime.Add(oneDay);
							endDateTime = endDateTime.Add(oneDay);
							periodChecker = startDateTime;
						}
					}
		  
					break;

				//Every Week Day
				case 1:
					//Calculate the start time based on the day of week occurance set in the regime
					startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.RangeStart.Month, oRegimeRow.RangeStart.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);
		  
					oneDay = new TimeSpan(24, 0, 0);
					startDateTime = startDateTime.Subtract(oneDay);
		  
					timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
					endDateTime = startDateTime.Add(timeDif);

          while (DateTime.Compare(dt, endDateTime) >= 0)
					{
						startDateTime = startDateTime.Add(oneDay);
						endDateTime = endDateTime.Add(oneDay);
					}
		  
					periodChecker = startDateTime;
					while(DateTime.Compare(periodChecker, dt) <= 0)
					{
						// The weekday test looks at the occurrence's start. An occurrence from
						// Friday 22:00 to Saturday 06:00 therefore still matches at Saturday
						// 02:00.
						if(startDateTime.DayOfWeek != DayOfWeek.Sunday &&
						   startDateTime.DayOfWeek != DayOfWeek.Saturday)
						{
							if(DateTime.Compare(dt, startDateTime) >= 0 && DateTime.Compare(dt, endDateTime) <= 0)
							{
								return determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, dt);
							}
							else
							{
								startDateTime = startDateTime.Add(oneDay);
								endDateTime = endDateTime.Add(oneDay);
								periodChecker = startDateTime;
							}
						}
						else //Is a weekend day
						{
							startDateTime = startDateTime.Add(oneDay);
							endDateTime = endDateTime.Add(oneDay);
							periodChecker = startDateTime;
						}
					}
		  
					break;

				//Every Weekend Day
				case 2:
					//Calculate the start time based on the day of week occurance set in the regime
					startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.RangeStart.Month, oRegimeRow.RangeStart.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);
		  
					oneDay = new TimeSpan(24, 0, 0);
					startDateTime = startDateTime.Subtract(oneDay);
		  
					timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
					endDateTime = startDateTime.Add(timeDif);

          while (DateTime.Compare(dt, endDateTime) >= 0)
					{
						startDateTime = startDateTime.Add(oneDay);
						endDateTime = endDateTime.Add(oneDay);
					}
		  
					periodChecker = startDateTime;
					while(DateTime.Compare(periodChecker, dt) <= 0)
					{
						// Likewise, an occurrence starting on Sunday night still matches early on
						// Monday morning.
						if(startDateTime.DayOfWeek == DayOfWeek.Sunday ||
						   startDateTime.DayOfWeek == DayOfWeek.Saturday)
						{
							if(DateTime.Compare(dt, startDateTime) >= 0 && DateTime.Compare(dt, endDateTime) <= 0)
							{
								return determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, dt);
							}
							else
							{
								startDateTime = startDateTime.Add(oneDay);
								endDateTime = endDateTime.Add(oneDay);
								periodChecker = startDateTime;
							}
						}
						else //Is a weekday
						{
							startDateTime = startDateTime.Add(oneDay);
							endDateTime = endDateTime.Add(oneDay);
							periodChecker = startDateTime;
						}
					}
					break;
			}
			return false;
		}

		/// <summary>
		/// Works like the daily test, but an occurrence counts only when the bit for its start day
		/// is set in NumericDay.
		/// </summary>
		private bool TimeFitsRecurrenceWeekly(TariffData.tblRegimesRow oRegimeRow, DateTime dt)
		{
            // Example: NumericDay 96 is "1100000", which sets index 0 (Sunday) and index 1
            // (Saturday), so only weekend occurrences count.
            string WeekBinarySeq = Convert.ToString(oRegimeRow.NumericDay, 2);
			
            //Account for blank starting space if numeric day < 64
            while (WeekBinarySeq.Length < 7)
                WeekBinarySeq = WeekBinarySeq.Insert(0, "0");
			
			//Calculate the start time based on the day of week occurance set in the regime
            DateTime startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.RangeStart.Month, oRegimeRow.RangeStart.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute, oRegimeRow.StartDateTime.Second);
			
			TimeSpan oneDay = new TimeSpan(24,0,0);
			startDateTime = startDateTime.Subtract(oneDay);
			
			TimeSpan timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
            DateTime endDateTime = startDateTime.Add(timeDif);

            while (DateTime.Compare(dt, endDateTime) >= 0)
            {
                startDateTime = startDateTime.Add(oneDay);
                endDateTime = endDateTime.Add(oneDay);
            }
			
            DateTime periodChecker = startDateTime;
            while (DateTime.Compare(periodChecker, dt) <= 0)
            {
                bool boolFound = false;
                switch(startDateTime.DayOfWeek)
                {
                    //Monday
                    case DayOfWeek.Monday:
                        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[6].ToString())))
                            boolFound = true;
                        break;

                    //Tuesday
                    case DayOfWeek.Tuesday:
                        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[5].ToString())))
                            boolFound = true;
                        break;

                    //Wednesday
                    case DayOfWeek.Wednesday:
                        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[4].ToString())))
                            boolFound = true;
                        break;

                    //Thursday
                    case DayOfWeek.Thursday:
                        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[3].ToString())))
                            boolFound = true;
                        break;

                    //Friday
                    case DayOfWeek.Friday:
                        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[2].ToString())))
                            boolFound = true;
                        break;

                    //Saturday
                    case DayOfWeek.Saturday:
                        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[1].ToString())))
                            boolFound = true;
                        break;

                    //Sunday
                    case DayOfWeek.Sunday:
                        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[0].ToString())))
                            boolFound = true;
                        break;
                }

                if (boolFound)
                {
                    if (DateTime.Compare(dt, startDateTime) >= 0 && DateTime.Compare(dt, endDateTime) <= 0)
                    {
                        return determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, dt);
                    }
                    else
                    {
                        startDateTime = startDateTime.Add(oneDay);
                        endDateTime = endDateTime.Add(oneDay);
                        periodChecker = startDateTime;
                    }
                }
                else //Is not a valid day
                {
                    startDateTime = startDateTime.Add(oneDay);
                    endDateTime = endDateTime.Add(oneDay);
                    periodChecker = startDateTime;
                }
            }
			
			return false;
		}

		private bool TimeFitsRecurrenceYearly(TariffData.tblRegimesRow oRegimeRow, DateTime dt)
		{
			//Calculate the start time based on the month and day of month occurance set in the regime
			DateTime startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.StartDateTime.Month, oRegimeRow.StartDateTime.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);
			// The candidate is moved to the year before, so an occurrence that began then and runs
			// into this year is considered. For NumericDay 1, the day is recomputed from YearlyDay
			// and YearlyOccurs; only the month and time of this candidate carry over.
			startDateTime = this.getNextYearlyRegimeStart(oRegimeRow, startDateTime, false);
			
			//Calculate the end time based on the month and day of month occurance set in the regime
			TimeSpan timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
			DateTime endDateTime = startDateTime.Add(timeDif);

      // Each step computes the occurrence again in the following year, so an nth-weekday rule can
      // land on a different date each year.
      while (DateTime.Compare(dt, endDateTime) >= 0)
      {
        startDateTime = this.getNextYearlyRegimeStart(oRegimeRow, startDateTime, true);
        endDateTime = startDateTime.Add(timeDif);
      }

			DateTime periodChecker = startDateTime;
			while(DateTime.Compare(periodChecker, dt) <= 0)
			{
				if(DateTime.Compare(dt, startDateTime) >= 0 && DateTime.Compare(dt, endDateTime) <= 0)
				{
					return determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, dt);
				}
				else
				{
					startDateTime = this.getNextYearlyRegimeStart(oRegimeRow, startDateTime, true);
					endDateTime = startDateTime.Add(timeDif);
					periodChecker = startDateTime;
				}
			}
				
			return false;
		}

		/// <summary>
		/// Works out a regime's start in the year after dt (goForward) or the year before, in dt's
		/// month, at dt's time of day.
		/// </summary>
		private DateTime getNextYearlyRegimeStart(TariffData.tblRegimesRow oRegimeRow, DateTime dt, bool goForward)
		{
			DateTime firstOfThisMonth;
			DateTime lastOfThisMonth;
	
			if (goForward)
			{
				// Both month bounds keep dt's time of day, so a date returned from the month
				// search carries the regime's start time.
				firstOfThisMonth = new DateTime(dt.Year + 1, dt.Month, 1).Add(dt.TimeOfDay);
				lastOfThisMonth = new DateTime(dt.Year + 1, dt.Month, DateTime.DaysInMonth(dt.Year + 1, dt.Month)).Add(dt.TimeOfDay);
			}
			else
			{
				firstOfThisMonth = new DateTime(dt.Year - 1, dt.Month, 1).Add(dt.TimeOfDay);
				lastOfThisMonth = new DateTime(dt.Year - 1, dt.Month, DateTime.DaysInMonth(dt.Year - 1, dt.Month)).Add(dt.TimeOfDay);
			}
		
			// NumericDay 0 shifts dt by a whole year, and AddYears moves the 29th of February to
			// the 28th in a non-leap year. NumericDay 1 picks a day in the month from YearlyDay
			// and YearlyOccurs. Any other NumericDay, or an unmatched YearlyDay, gives
			// DateTime(0).
			switch(oRegimeRow.NumericDay) //Day of (month, year)
			{
				//On a Specific Date
				case 0:
					return dt.AddYears(goForward ? 1 : -1);

				//On the (first, second, third, fourth, last) __
				case 1: 
					int dayCount = 0;
					switch(oRegimeRow.YearlyDay)
					{
						case "Monday":
						case "Tuesday":
						case "Wednesday":
						case "Thursday":
						case "Friday":
						case "Saturday":
						case "Sunday":
							// YearlyDay is compared with DayOfWeek.ToString(), which returns the
							// English enum name whatever the culture. Stored names must match that
							// spelling exactly.
							while(firstOfThisMonth.DayOfWeek.ToString() != oRegimeRow.YearlyDay)
							{
								firstOfThisMonth = firstOfThisMonth.AddDays(1);
							}
					
							switch(oRegimeRow.YearlyOccurs)
							{
								case "first":
									return firstOfThisMonth;

								case "second":
									// The first match falls within the first seven days, so adding
									// 21 for the fourth lands on the 28th at the latest, still
									// inside the month.
									return firstOfThisMonth.AddDays(7);

								case "third":
									return firstOfThisMonth.AddDays(14);

								case "fourth":
									return firstOfThisMonth.AddDays(21);

								case "last":
									// Steps back from the month's last day to the latest day with
									// the wanted weekday name.
									while(lastOfThisMonth.DayOfWeek.ToString() != oRegimeRow.YearlyDay)
									{
										lastOfThisMonth = lastOfThisMonth.AddDays(-1);
									}
									return lastOfThisMonth;
							}
							break;

						// "day" counts plain calendar days, so the second day is the 2nd of the
						// month.
						case "day":
							switch(oRegimeRow.YearlyOccurs)
							{
								case "first":
									return firstOfThisMonth;

								case "second":
									return firstOfThisMonth.AddDays(1);

								case "third":
									return firstOfThisMonth.AddDays(2);

								case "fourth":
									return firstOfThisMonth.AddDays(3);

								case "last":
									return lastOfThisMonth;
							}
							break;

						case "weekday":
							switch(oRegimeRow.YearlyOccurs)
							{
								case "first":
									while(dayCount < 1)
									{
										if(firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
										   firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
										{
											dayCount++;
										}
										firstOfThisMonth = firstOfThisMonth.AddDays(1);
									}
									break;
							
								// Example: in a month whose 1st is a Saturday, the count reaches
								// Monday the 3rd and Tuesday the 4th and leaves the cursor on
								// Wednesday the 5th, so the 4th is returned.
								case "second":
									while(dayCount < 2)
									{
										if(firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
										   firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
										{
											dayCount++;
										}
										firstOfThisMonth = firstOfThisMonth.AddDays(1);
									}
									break;
							
								case "third":
									while(dayCount < 3)
									{
										if(firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
										   firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
										{
											dayCount++;
										}
										firstOfThisMonth = firstOfThisMonth.AddDays(1);
									}
									break;
							
								case "fourth":
									while(dayCount < 4)
									{
										if(firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
										   firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
										{
											dayCount++;
										}
										firstOfThisMonth = firstOfThisMonth.AddDays(1);
									}
									break;
							
								case "last":
									// Steps back over a trailing Saturday and Sunday to reach the
									// month's last weekday.
									while(lastOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
										  lastOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
									{
										lastOfThisMonth = lastOfThisMonth.AddDays(-1);
									}
									return lastOfThisMonth;
							}
							// The counting loop stops one day after the day it counted last, so the
							// day before is returned.
							return firstOfThisMonth.AddDays(-1);

						case "weekend day":
							switch(oRegimeRow.YearlyOccurs)
							{
								case "first":
									while(dayCount < 1)
									{
										// The same counting as for "weekday", with the test
										// reversed so that only Saturdays and Sundays count.
										if(firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
										   firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
										{
											dayCount++;
										}
										firstOfThisMonth = firstOfThisMonth.AddDays(1);
									}
									break;
							
								case "second":
									while(dayCount < 2)
									{
										if(firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
										   firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
										{
											dayCount++;
										}
										firstOfThisMonth = firstOfThisMonth.AddDays(1);
									}
									break;
							
								case "third":
									while(dayCount < 3)
									{
										if(firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
										   firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
										{
											dayCount++;
										}
										firstOfThisMonth = firstOfThisMonth.AddDays(1);
									}
									break;
							
								case "fourth":
									while(dayCount < 4)
									{
										if(firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
										   firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
										{
											dayCount++;
										}
										firstOfThisMonth = firstOfThisMonth.AddDays(1);
									}
									break;
							
								case "last":
									while(lastOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
										  lastOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
									{
										lastOfThisMonth = lastOfThisMonth.AddDays(-1);
									}
									return lastOfThisMonth;
							}
							// Reached after counting. It is also reached when YearlyOccurs matched
							// no case, and then it returns the last day of the previous month.
							return firstOfThisMonth.AddDays(-1);
					}
					break;
			}
			// Returned when NumericDay is not 0 or 1, or when the day name matched nothing.
			// DateTime(0) is the 1st of January of year 1.
			return new DateTime(0);
		}

    /// <summary>
    /// The peak-reset monthly search. goForward looks in the month after dt's; otherwise it looks
    /// in dt's own month, at dt's time of day either way. NumericDay 0 returns dt.AddMonths(1)
    /// whatever goForward says. NumericDay 1 follows the same YearlyDay and YearlyOccurs rules as
    /// the regime yearly search.
    /// </summary>
    private DateTime getNextMonthlyRegimeStart(TariffData.tblPeakResetRow oPeakRow, DateTime dt, bool goForward)
    {
      DateTime firstOfThisMonth;
      DateTime lastOfThisMonth;

      if (goForward)
      {
        firstOfThisMonth = new DateTime(dt.Year, dt.Month, 1).Add(dt.TimeOfDay);
        // The month is advanced from the 1st, so no clamping happens: the 1st of January moves to
        // the 1st of February, where the 31st would have become the 28th.
        firstOfThisMonth = firstOfThisMonth.AddMonths(1);
        lastOfThisMonth = new DateTime(firstOfThisMonth.Year, firstOfThisMonth.Month, DateTime.DaysInMonth(firstOfThisMonth.Year, firstOfThisMonth.Month)).Add(dt.TimeOfDay);
      }
      else
      {
        firstOfThisMonth = new DateTime(dt.Year, dt.Month, 1).Add(dt.TimeOfDay);
        lastOfThisMonth = new DateTime(dt.Year, dt.Month, DateTime.DaysInMonth(dt.Year, dt.Month)).Add(dt.TimeOfDay);
      }

      switch (oPeakRow.NumericDay) //Day of (month, year)
      {
        //On a Specific Date
        case 0:
          // AddMonths keeps the day when the new month has it and clamps it otherwise. The 31st of
          // March becomes the 30th of April, and later steps continue from the clamped day.
          return dt.AddMonths(1);

        //On the (first, second, third, fourth, last) __
        case 1:
          int dayCount = 0;
          switch (oPeakRow.YearlyDay)
          {
            case "Monday":
            case "Tuesday":
            case "Wednesday":
            case "Thursday":
            case "Friday":
            case "Saturday":
            case "Sunday":
              // Example: for "third" Tuesday in a month that starts on a Thursday, the cursor
              // walks to Tuesday the 6th, and adding 14 days gives the 20th.
              while (firstOfThisMonth.DayOfWeek.ToString() != oPeakRow.YearlyDay)
              {
                firstOfThisMonth = firstOfThisMonth.AddDays(1);
              }

              switch (oPeakRow.YearlyOccurs)
              {
                case "first":
                  return firstOfThisMonth;

                case "second":
                  return firstOfThisMonth.AddDays(7);

                case "third":
                  return firstOfThisMonth.AddDays(14);

                case "fourth":
                  return firstOfThisMonth.AddDays(21);

                case "last":
                  while (lastOfThisMonth.DayOfWeek.ToString() != oPeakRow.YearlyDay)
                  {
                    lastOfThisMonth = lastOfThisMonth.AddDays(-1);
                  }
                  return lastOfThisMonth;
              }
              break;

            case "day":
              switch (oPeakRow.YearlyOccurs)
              {
                case "first":
                  return firstOfThisMonth;

                case "second":
                  return firstOfThisMonth.AddDays(1);

                case "third":
                  return firstOfThisMonth.AddDays(2);

                case "fourth":
                  return firstOfThisMonth.AddDays(3);

                case "last":
                  // "last" with "day" is simply the final day of the month.
                  return lastOfThisMonth;
              }
              break;

            case "weekday":
              switch (oPeakRow.YearlyOccurs)
              {
                case "first":
                  while (dayCount < 1)
                  {
                    if (firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                      firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "second":
                  while (dayCount < 2)
                  {
                    if (firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                      firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "third":
                  while (dayCount < 3)
                  {
                    if (firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                      firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "fourth":
                  while (dayCount < 4)
                  {
                    if (firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                      firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "last":
                  while (lastOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                    lastOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                  {
                    lastOfThisMonth = lastOfThisMonth.AddDays(-1);
                  }
                  return lastOfThisMonth;
              }
              // The counting loop leaves the cursor one day past the day it counted last, so the
              // day before is returned.
              return firstOfThisMonth.AddDays(-1);

            case "weekend day":
              switch (oPeakRow.YearlyOccurs)
              {
                case "first":
                  while (dayCount < 1)
                  {
                    if (firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                      firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "second":
                  while (dayCount < 2)
                  {
                    if (firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                      firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "third":
                  while (dayCount < 3)
                  {
                    if (firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                      firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "fourth":
                  while (dayCount < 4)
                  {
                    if (firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                      firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "last":
                  while (lastOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                    lastOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                  {
                    lastOfThisMonth = lastOfThisMonth.AddDays(-1);
                  }
                  return lastOfThisMonth;
              }
              return firstOfThisMonth.AddDays(-1);
          }
          break;
      }
      return new DateTime(0);
    }

    /// <summary>
    /// The peak-reset yearly search, looking in dt's month of the year after (goForward) or the
    /// year before. Its NumericDay 0 case adds one year whatever goForward says. The NumericDay 1
    /// rules match the regime version.
    /// </summary>
    private DateTime getNextYearlyRegimeStart(TariffData.tblPeakResetRow oPeakRow, DateTime dt, bool goForward)
    {
      DateTime firstOfThisMonth;
      DateTime lastOfThisMonth;

      if (goForward)
      {
        firstOfThisMonth = new DateTime(dt.Year + 1, dt.Month, 1).Add(dt.TimeOfDay);
        lastOfThisMonth = new DateTime(dt.Year + 1, dt.Month, DateTime.DaysInMonth(dt.Year + 1, dt.Month)).Add(dt.TimeOfDay);
      }
      else
      {
        firstOfThisMonth = new DateTime(dt.Year - 1, dt.Month, 1).Add(dt.TimeOfDay);
        lastOfThisMonth = new DateTime(dt.Year - 1, dt.Month, DateTime.DaysInMonth(dt.Year - 1, dt.Month)).Add(dt.TimeOfDay);
      }

      switch (oPeakRow.NumericDay) //Day of (month, year)
      {
        //On a Specific Date
        case 0:
          // AddYears clamps the 29th of February to the 28th in a non-leap year.
          return dt.AddYears(1);

        //On the (first, second, third, fourth, last) __
        case 1:
          int dayCount = 0;
          switch (oPeakRow.YearlyDay)
          {
            case "Monday":
            case "Tuesday":
            case "Wednesday":
            case "Thursday":
            case "Friday":
            case "Saturday":
            case "Sunday":
              while (firstOfThisMonth.DayOfWeek.ToString() != oPeakRow.YearlyDay)
              {
                firstOfThisMonth = firstOfThisMonth.AddDays(1);
              }

              switch (oPeakRow.YearlyOccurs)
              {
                case "first":
                  return firstOfThisMonth;

                case "second":
                  return firstOfThisMonth.AddDays(7);

                case "third":
                  return firstOfThisMonth.AddDays(14);

                case "fourth":
                  return firstOfThisMonth.AddDays(21);

                case "last":
                  while (lastOfThisMonth.DayOfWeek.ToString() != oPeakRow.YearlyDay)
                  {
                    lastOfThisMonth = lastOfThisMonth.AddDays(-1);
                  }
                  return lastOfThisMonth;
              }
              break;

            case "day":
              switch (oPeakRow.YearlyOccurs)
              {
                case "first":
                  return firstOfThisMonth;

                case "second":
                  return firstOfThisMonth.AddDays(1);

                case "third":
                  return firstOfThisMonth.AddDays(2);

                case "fourth":
                  return firstOfThisMonth.AddDays(3);

                case "last":
                  return lastOfThisMonth;
              }
              break;

            case "weekday":
              switch (oPeakRow.YearlyOccurs)
              {
                case "first":
                  while (dayCount < 1)
                  {
                    if (firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                      firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "second":
                  while (dayCount < 2)
                  {
                    if (firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                      firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "third":
                  while (dayCount < 3)
                  {
                    if (firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                      firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "fourth":
                  while (dayCount < 4)
                  {
                    if (firstOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                      firstOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "last":
                  while (lastOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                    lastOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                  {
                    lastOfThisMonth = lastOfThisMonth.AddDays(-1);
                  }
                  return lastOfThisMonth;
              }
              return firstOfThisMonth.AddDays(-1);

            case "weekend day":
              switch (oPeakRow.YearlyOccurs)
              {
                case "first":
                  while (dayCount < 1)
                  {
                    if (firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                      firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "second":
                  while (dayCount < 2)
                  {
                    if (firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                      firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "third":
                  while (dayCount < 3)
                  {
                    if (firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                      firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "fourth":
                  while (dayCount < 4)
                  {
                    if (firstOfThisMonth.DayOfWeek == DayOfWeek.Sunday ||
                      firstOfThisMonth.DayOfWeek == DayOfWeek.Saturday)
                    {
                      dayCount++;
                    }
                    firstOfThisMonth = firstOfThisMonth.AddDays(1);
                  }
                  break;

                case "last":
                  while (lastOfThisMonth.DayOfWeek != DayOfWeek.Sunday &&
                    lastOfThisMonth.DayOfWeek != DayOfWeek.Saturday)
                  {
                    lastOfThisMonth = lastOfThisMonth.AddDays(-1);
                  }
                  return lastOfThisMonth;
              }
              return firstOfThisMonth.AddDays(-1);
          }
          break;
      }
      return new DateTime(0);
    }

		/// <summary>
		/// Splits the request into priced sub-periods covered by a daily regime's occurrences. Each
		/// is appended to subPeriodsArray as price times its clipped hours. NumericDay picks every
		/// day, weekdays or weekend days by the occurrence's start day. A piece is added only when
		/// its start lies within RangeStart to RangeEnd. It always returns false; the list it fills
		/// is its output.
		/// </summary>
		private bool TimeFitsRecurrenceDaily(TariffData.tblRegimesRow oRegimeRow, DateTime startTime, DateTime endTime, double price)
		{
			switch(oRegimeRow.NumericDay) //Every (n) __, (n) = NumericDay
			{
				//Every Day
			  case 0:
			    // periodChecker is the cursor: the earliest moment of the request not yet handled.
			    DateTime periodChecker = startTime;
					//Calculate the start time based on the day of week occurance set in the regime
					DateTime startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.RangeStart.Month, oRegimeRow.RangeStart.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);

					TimeSpan oneDay = new TimeSpan(24, 0, 0);
					startDateTime = startDateTime.Subtract(oneDay);
					TimeSpan timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
					DateTime endDateTime = startDateTime.Add(timeDif);

          // Skips occurrences that end at or before the start of the request.
          while (DateTime.Compare(startTime, endDateTime) >= 0)
					{
						startDateTime = startDateTime.Add(oneDay);
						endDateTime = endDateTime.Add(oneDay);
					}
					// Example: for an every-day 09:00–17:00 regime at rate 10 and a request from
					// Monday 12:00 to Tuesday 10:00, Monday 12:00–17:00 is added at 50. The cursor
					// then jumps to Tuesday 09:00, and Tuesday 09:00–10:00 is added at 10. The
					// hours from 17:00 to 09:00 are left for other regimes.
					while(DateTime.Compare(periodChecker, endTime) < 0)
					{
						if(DateTime.Compare(periodChecker, startDateTime) >= 0)
						{
							// The request ends inside this occurrence, so the piece stops at
							// endTime and the cursor moves there, which ends the loop.
							if(DateTime.Compare(endTime, endDateTime) <= 0)
							{
								timeDif = endTime.Subtract(periodChecker);
								PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker, endTime, price * timeDif.TotalHours);
								if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
								{
									subPeriodsArray.Add(oPeriodPrice);
								}
								periodChecker = endTime;
							}
							else
							{
								// Otherwise the piece runs to the occurrence's end, and the next
								// day's occurrence is taken.
								timeDif = endDateTime.Subtract(periodChecker);
								PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker, endDateTime, price * timeDif.TotalHours);
								if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
								{
									subPeriodsArray.Add(oPeriodPrice);
								}
								startDateTime = startDateTime.Add(oneDay);
								endDateTime = endDateTime.Add(oneDay);
								periodChecker = startDateTime;
							}
						}
						else
						{
							// The cursor is before this occurrence, so it jumps to the
							// occurrence's start. The gap before it gets no sub-period from this
							// regime.
							periodChecker = startDateTime;
						}
					}
					break;
            
				//Every Week Day
			  case 1:
			    periodChecker = startTime;
					//Calculate the start time based on the day of week occurance set in the regime
					startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.RangeStart.Month, oRegimeRow.RangeStart.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);

					oneDay = new TimeSpan(24, 0, 0);
					startDateTime = startDateTime.Subtract(oneDay);
					timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
					endDateTime = startDateTime.Add(timeDif);

          while (DateTime.Compare(startTime, endDateTime) >= 0)
					{
						startDateTime = startDateTime.Add(oneDay);
						endDateTime = endDateTime.Add(oneDay);
					}
			    while(DateTime.Compare(periodChecker, endTime) < 0)
			    {
			      // Occurrences that start on a Saturday or Sunday are skipped whole.
			      if(startDateTime.DayOfWeek != DayOfWeek.Sunday && startDateTime.DayOfWeek != DayOfWeek.Saturday)
			      {
			        if(DateTime.Compare(periodChecker, startDateTime) >= 0)
			        {
			          if(DateTime.Compare(endTime, endDateTime) <= 0)
			          {
			            timeDif = endTime.Subtract(periodChecker);
			            PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker, endTime, price * timeDif.TotalHours);
			            if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
			            {
			              subPeriodsArray.Add(oPeriodPrice);
			            }
			            periodChecker = endTime;
			          }
			          else
			          {
			            timeDif = endDateTime.Subtract(periodChecker);
			            PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker, endDateTime, price * timeDif.TotalHours);
			            if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
			            {
			              subPeriodsArray.Add(oPeriodPrice);
			            }
			            startDateTime = startDateTime.Add(oneDay);
			            endDateTime = endDateTime.Add(oneDay);
			            periodChecker = startDateTime;
			          }
			        }
			        else
			        {
			          periodChecker = startDateTime;
			        }
			      }
			      else //is weekend day
			      {
			        startDateTime = startDateTime.Add(oneDay);
			        endDateTime = endDateTime.Add(oneDay);
			        periodChecker = startDateTime;
			      }
			    }
					break;
            
				//Every Weekend Day
			  case 2:
			    periodChecker = startTime;
					//Calculate the start time based on the day of week occurance set in the regime
					startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.RangeStart.Month, oRegimeRow.RangeStart.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);

					oneDay = new TimeSpan(24, 0, 0);
					startDateTime = startDateTime.Subtract(oneDay);
					timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
					endDateTime = startDateTime.Add(timeDif);
          
          while (DateTime.Compare(startTime, endDateTime) >= 0)
					{
						startDateTime = startDateTime.Add(oneDay);
						endDateTime = endDateTime.Add(oneDay);
					}

			    while(DateTime.Compare(periodChecker, endTime) < 0)
			    {
			      // Occurrences that start on a weekday are skipped whole.
			      if(startDateTime.DayOfWeek == DayOfWeek.Sunday || startDateTime.DayOfWeek == DayOfWeek.Saturday)
			      {
			        if(DateTime.Compare(periodChecker, startDateTime) >= 0)
			        {
			          if(DateTime.Compare(endTime, endDateTime) <= 0)
			          {
			            timeDif = endTime.Subtract(periodChecker);
			            PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker, endTime, price * timeDif.TotalHours);
			            if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
			            {
			              subPeriodsArray.Add(oPeriodPrice);
			            }
			            periodChecker = endTime;
			          }
			          else
			          {
			            timeDif = endDateTime.Subtract(periodChecker);
			            PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker, endDateTime, price * timeDif.TotalHours);
			            if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
			            {
			              subPeriodsArray.Add(oPeriodPrice);
			            }
			            startDateTime = startDateTime.Add(oneDay);
			            endDateTime = endDateTime.Add(oneDay);
			            periodChecker = startDateTime;
			          }
			        }
			        else
			      	{
			      		periodChecker = startDateTime;
			      	}
			      }
			      else //Is a weekday
			      {
			        startDateTime = startDateTime.Add(oneDay);
			        endDateTime = endDateTime.Add(oneDay);
			        periodChecker = startDateTime;
			      }
			    }
					break;
			}
			return false;
		}

		/// <summary>
		/// The same cursor walk as the daily form, but an occurrence counts only when its start
		/// day's bit is set in NumericDay, read the same way as in the single-moment weekly test.
		/// </summary>
		private bool TimeFitsRecurrenceWeekly(TariffData.tblRegimesRow oRegimeRow, DateTime startTime, DateTime endTime, double price)
		{
			string WeekBinarySeq = Convert.ToString(oRegimeRow.NumericDay, 2);
			
            //Account for blank starting space if numeric day < 64
		  while(WeekBinarySeq.Length < 7)
		    WeekBinarySeq = WeekBinarySeq.Insert(0,"0");

			//Calculate the start time based on the day of week occurance set in the regime
		  DateTime periodChecker = startTime;
		  DateTime startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.RangeStart.Month, oRegimeRow.RangeStart.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);

			TimeSpan oneDay = new TimeSpan(24,0,0);
			startDateTime = startDateTime.Subtract(oneDay);
			
			TimeSpan timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
		  DateTime endDateTime = startDateTime.Add(timeDif);
		  
			  while(DateTime.Compare(startTime, endDateTime) >= 0)
			  {
			    startDateTime = startDateTime.Add(oneDay);
			    endDateTime = endDateTime.Add(oneDay);
	      }
			
		  while(DateTime.Compare(periodChecker, endTime) < 0)
		  {
		    bool boolFound = false;
		    switch(startDateTime.DayOfWeek)
		    {
		      //Monday
		      case DayOfWeek.Monday:
		        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[6].ToString())))
		          boolFound = true;
		        break;

		      //Tuesday
		      case DayOfWeek.Tuesday:
		        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[5].ToString())))
		          boolFound = true;
		        break;

		      //Wednesday
		      case DayOfWeek.Wednesday:
		        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[4].ToString())))
		          boolFound = true;
		        break;

		      //Thursday
		      case DayOfWeek.Thursday:
		        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[3].ToString())))
		          boolFound = true;
		        break;

		      //Friday
		      case DayOfWeek.Friday:
		        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[2].ToString())))
		          boolFound = true;
		        break;

		      //Saturday
		      case DayOfWeek.Saturday:
		        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[1].ToString())))
		          boolFound = true;
		        break;

		      //Sunday
		      case DayOfWeek.Sunday:
		        if (Convert.ToBoolean(Convert.ToInt32(WeekBinarySeq[0].ToString())))
		          boolFound = true;
		        break;
		    }
		    if(boolFound)
		    {
		      if(DateTime.Compare(periodChecker, startDateTime) >= 0)
		      {
		        if(DateTime.Compare(endTime, endDateTime) <= 0)
		        {
		          timeDif = endTime.Subtract(periodChecker);
		          PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker,endTime, price * timeDif.TotalHours);
		          if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
		          {
		            subPeriodsArray.Add(oPeriodPrice);
		          }
		          periodChecker = endTime;
		        }
		        else
		        {
		          timeDif = endDateTime.Subtract(periodChecker);
		          PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker, endDateTime, price * timeDif.TotalHours);
		          if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
		          {
		            subPeriodsArray.Add(oPeriodPrice);
		          }
		          startDateTime = startDateTime.Add(oneDay);
		          endDateTime = endDateTime.Add(oneDay);
		          periodChecker = startDateTime;
		        }
		      }
		      else
		      {
		        periodChecker = startDateTime;
		      }
		    }
		    else
		    {
		      // The start day's bit is not set, so the cursor moves to the next day's occurrence.
		      startDateTime = startDateTime.Add(oneDay);
		      endDateTime = endDateTime.Add(oneDay);
		      periodChecker = startDateTime;
		    }
		  }
		  return false;
		}

		/// <summary>
		/// The same cursor walk with one occurrence a year, each found by getNextYearlyRegimeStart
		/// from the previous one.
		/// </summary>
		private bool TimeFitsRecurrenceYearly(TariffData.tblRegimesRow oRegimeRow, DateTime startTime, DateTime endTime, double price)
		{
			
			//Calculate the start time based on the month and day of month occurance set in the regime
		  DateTime periodChecker = startTime;
		  DateTime startDateTime = new DateTime(oRegimeRow.RangeStart.Year, oRegimeRow.StartDateTime.Month, oRegimeRow.StartDateTime.Day, oRegimeRow.StartDateTime.Hour, oRegimeRow.StartDateTime.Minute,oRegimeRow.StartDateTime.Second);
		  startDateTime = this.getNextYearlyRegimeStart(oRegimeRow, startDateTime, false);
			
			//Calculate the end time based on the month and day of month occurance set in the regime
			TimeSpan timeDif = oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime);
		  DateTime endDateTime = startDateTime.Add(timeDif);

      while(DateTime.Compare(startTime, endDateTime) >= 0)
		  {
		    startDateTime = this.getNextYearlyRegimeStart(oRegimeRow, startDateTime, true);
		    endDateTime = startDateTime.Add(timeDif);
		  }

		  while(DateTime.Compare(periodChecker, endTime) < 0)
		  {
		    if(DateTime.Compare(periodChecker, startDateTime) >= 0)
		    {
		      if(DateTime.Compare(endTime, endDateTime) <= 0)
		      {
		        timeDif = endTime.Subtract(periodChecker);
		        PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker,endTime, price * timeDif.TotalHours);
		        if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
		        {
		          subPeriodsArray.Add(oPeriodPrice);
		        }
		        periodChecker = endTime;
		      }
		      else
		      {
		        timeDif = endDateTime.Subtract(periodChecker);
		        PeriodPrice oPeriodPrice =  new PeriodPrice(periodChecker, endDateTime, price * timeDif.TotalHours);
		        if(determineWithinRange(oRegimeRow.RangeStart, oRegimeRow.RangeEnd, periodChecker))
		        {
		          subPeriodsArray.Add(oPeriodPrice);
		        }
		        startDateTime = this.getNextYearlyRegimeStart(oRegimeRow, startDateTime, true);
		        // timeDif now holds the clipped piece's length, so the occurrence length is taken
		        // again from the row.
		        endDateTime = startDateTime.Add(oRegimeRow.EndDateTime.Subtract(oRegimeRow.StartDateTime));
		        periodChecker = startDateTime;
		      }
		    }
		    else
		    {
		      periodChecker = startDateTime;
		    }
		  }
		  return false;
		}

		/// <summary>
		/// True when dt falls in this regime or in any regime below it. Child rows, whose
		/// ParentRegime equals this RegimeID, are searched depth first before the regime itself.
		/// The ParentRegime links must not form a loop, or the recursion never ends.
		/// </summary>
		private bool testParentRegime (TariffData.tblRegimesRow oRegime, DateTime dt)
		{
			//Query for any files with parent regime that involves the current regime	
            TariffData.tblRegimesRow[] ChildRegimeRows = (TariffData.tblRegimesRow[])m_TariffData.tblRegimes.Select("ParentRegime='" + oRegime.RegimeID.Replace("'", "''") + "'");

			foreach(TariffData.tblRegimesRow oChildRegimeRow in ChildRegimeRows)
			{
				//Check the regime's (and its children) time period
				if(testParentRegime(oChildRegimeRow, dt))
				{
					return true;
				}
				//if not within the parent regime, test the current.
				if(testThisRegime(oChildRegimeRow, dt))
				{
					return true;
				}
			}
			return testThisRegime(oRegime, dt);
		}

		/// <summary>
		/// Dispatches on RecurrencePattern: 1 daily, 2 weekly, 3 yearly. Any other value, including
		/// 0, is one span from StartDateTime to EndDateTime with both ends included; RangeStart and
		/// RangeEnd are not checked for that span.
		/// </summary>
		private bool testThisRegime(TariffData.tblRegimesRow oRegime, DateTime dt)
		{
			switch(oRegime.RecurrencePattern)
			{
				case 1:
					if(this.TimeFitsRecurrenceDaily(oRegime, dt))
						return true;
					break;
				case 2:
					if(this.TimeFitsRecurrenceWeekly(oRegime, dt))
						return true;
					break;
				case 3:
					if(this.TimeFitsRecurrenceYearly(oRegime, dt))
						return true;
					break;
				default:
          if (DateTime.Compare(dt, oRegime.StartDateTime) >= 0 && DateTime.Compare(dt, oRegime.EndDateTime) <= 0)
		      	return true;
					break;
			}
			return false;
		}

		/// <summary>
		/// Walks the same tree in the same order, so each regime adds its sub-periods to
		/// subPeriodsArray. The range form of testThisRegime always returns false, so no early
		/// return is taken and the whole tree is visited, deeper regimes first. That is the order
		/// the merge in getPeriodPriceForTier receives them in.
		/// </summary>
		private bool testParentRegime (TariffData.tblRegimesRow oRegime, DateTime startTime, DateTime endTime, double price)
		{
			//Query for any files with parent regime that involves the current regime
            TariffData.tblRegimesRow[] ChildRegimeRows = (TariffData.tblRegimesRow[])m_TariffData.tblRegimes.Select("ParentRegime='" + oRegime.RegimeID.Replace("'", "''") + "'");
			
			foreach(TariffData.tblRegimesRow oChildRegimeRow in ChildRegimeRows)
			{
				//Check the regime's (and its children) time period
				if(testParentRegime(oChildRegimeRow, startTime, endTime, price))
				{
					return true;
				}
				//if not within the parent regime, test the current.
				if(testThisRegime(oChildRegimeRow, startTime, endTime, price))
				{
					return true;
				}
			}
			return testThisRegime(oRegime, startTime, endTime, price);
		}

		/// <summary>
		/// Adds this regime's sub-periods over startTime to endTime and always returns false.
		/// Recurring patterns are handed to their TimeFitsRecurrence form; any other pattern is one
		/// span clipped to the request. A span wholly outside the request adds nothing.
		/// </summary>
		private bool testThisRegime(TariffData.tblRegimesRow oRegime, DateTime startTime, DateTime endTime, double price)
		{
			switch(oRegime.RecurrencePattern)
			{
			  case 1:
			    this.TimeFitsRecurrenceDaily(oRegime, startTime, endTime, price);
			    break;
			  case 2:
			    this.TimeFitsRecurrenceWeekly(oRegime, startTime, endTime, price);
			    break;
			  case 3:
			    this.TimeFitsRecurrenceYearly(oRegime, startTime, endTime, price);
			    break;
			  default:
			    // The request starts strictly inside the span, so the piece runs from startTime to
			    // endTime, or to the span's end if the request outlasts it.
			    if(DateTime.Compare(startTime, oRegime.StartDateTime) > 0 && DateTime.Compare(startTime, oRegime.EndDateTime) < 0)
			    {
			      if(DateTime.Compare(endTime, oRegime.StartDateTime) >= 0 && DateTime.Compare(endTime, oRegime.EndDateTime) <= 0)
			      {
			        TimeSpan ts = endTime.Subtract(startTime);
			        PeriodPrice oPeriodPrice =  new PeriodPrice(startTime, endTime, ts.TotalHours * price);
			        subPeriodsArray.Add(oPeriodPrice);
			      }
			      else
			      {
			        TimeSpan ts = oRegime.EndDateTime.Subtract(startTime);
			        PeriodPrice oPeriodPrice =  new PeriodPrice(startTime, oRegime.EndDateTime, ts.TotalHours * price);
			        subPeriodsArray.Add(oPeriodPrice);
			      }
			    }
			    else if(DateTime.Compare(endTime, oRegime.StartDateTime) > 0 && DateTime.Compare(endTime, oRegime.EndDateTime) < 0)
			    {
			      // The request starts at or before the span and ends strictly inside it, so the
			      // piece runs from the span's start to endTime.
			      TimeSpan ts = endTime.Subtract(oRegime.StartDateTime);
			      PeriodPrice oPeriodPrice =  new PeriodPrice(oRegime.StartDateTime, endTime, ts.TotalHours * price);
			      subPeriodsArray.Add(oPeriodPrice);
			    }
			    else if(DateTime.Compare(oRegime.StartDateTime, startTime) >= 0 && DateTime.Compare(endTime, oRegime.EndDateTime) >= 0)
			    {
			      // The span lies wholly inside the request and is priced in full. Example: a span
			      // from 10:00 to 12:00 at rate 5, in a request from 08:00 to 14:00, gives
			      // 10:00–12:00 priced 10.
			      TimeSpan ts = oRegime.EndDateTime.Subtract(oRegime.StartDateTime);
			      PeriodPrice oPeriodPrice =  new PeriodPrice(oRegime.StartDateTime, oRegime.EndDateTime, ts.TotalHours * price);
			      subPeriodsArray.Add(oPeriodPrice);
			    }
			    break;
			}
			return false;
		}
    
		#endregion

		/// <summary>
		/// True when dt lies between startRange and endRange, both ends included. With the special
		/// end date, only the start bound is checked.
		/// </summary>
		private bool determineWithinRange (DateTime startRange, DateTime endRange, DateTime dt)
		{
			DateTime defaultMinTime = new DateTime(1899,12,30);
			if(endRange.Equals(defaultMinTime)) //Account for a one time only regime that has no end date
			{
				if(DateTime.Compare(dt, startRange) >= 0)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				if(DateTime.Compare(dt, startRange) >= 0 && DateTime.Compare(dt, endRange) <= 0)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

    /// <summary>
    /// Reads the data and provider values from the current user's key. If that key is missing, or
    /// either value is empty there, both are read again from the local machine's key. It throws
    /// when either value is still missing or empty.
    /// </summary>
    private string ConnectionString(string sProductVersion, string ProviderValue, string DataValue)
    {
      string sDataSource = "";
      string sProvider = "";

      // The version segment is always ProductAttributes.sProductVersion, so the sProductVersion
      // passed in does not affect which key is read.
      string sRegistryKeyProductVersion = ATUTILTYKEY + ProductAttributes.sProductVersion + ATDBKEY;
      RegistryKey oRegistryKey;

      oRegistryKey = Registry.CurrentUser.OpenSubKey(sRegistryKeyProductVersion);
      if (oRegistryKey == null)
      {
        oRegistryKey = Registry.LocalMachine.OpenSubKey(sRegistryKeyProductVersion);
        if (oRegistryKey != null)
        {
          sDataSource = (string)oRegistryKey.GetValue(DataValue);
          sProvider =   (string)oRegistryKey.GetValue(ProviderValue);
        }
      }
      else
      {
        sDataSource = (string)oRegistryKey.GetValue(DataValue);
        sProvider = (string)oRegistryKey.GetValue(ProviderValue);
        // Both values are read again from the same local machine key, so a partial current-user
        // entry is not mixed with local machine values.
        if (sDataSource == null || sDataSource.Length == 0 || sProvider == null || sProvider.Length == 0)
        {
          // The current-user key is closed before the variable is reused for the local machine
          // key.
          oRegistryKey.Close();
          oRegistryKey = Registry.LocalMachine.OpenSubKey(sRegistryKeyProductVersion);
          if (oRegistryKey != null)
          {
            sDataSource = (string)oRegistryKey.GetValue(DataValue);
            sProvider =  (string)oRegistryKey.GetValue(ProviderValue);
          }
        }
      }
      if (oRegistryKey != null)
        oRegistryKey.Close();
      if (sDataSource == null || sDataSource.Length == 0 || sProvider == null || sProvider.Length == 0)
      {
        throw new Exception("Missing registry key - unable to connect to " + DataValue + ".");
      }

      // SqlClient names no provider, so the provider value is only required to be set.
      return "Data Source=" + sDataSource;
    } 
  }
}
