using System;
using System.Linq;

namespace BelneLia.AURegimePricing
{
    /// <summary>
    /// This class represents price applies (or in effect) from the start date to
    /// the end date.
    /// </summary>
    public class PeriodPrice
    {
        private DateTime m_startDateTime;
        private DateTime m_endDateTime;
        private double m_price;
        /// <summary>
        /// PeriodPrice constructor.
        /// </summary>
        /// <param name="startDateTime">Date From</param>
        /// <param name="endDateTime">Date To</param>
        /// <param name="Price">Price</param>
        public PeriodPrice(DateTime startDateTime, DateTime endDateTime, double Price)
        {
            // Values are stored exactly as given, with no check that the start comes before the
            // end, so callers must keep that order themselves.
            m_startDateTime = startDateTime;
            m_endDateTime = endDateTime;
            m_price = Price;
        }

        /// <summary>
        /// Start Date/Time
        /// </summary>
        public DateTime startDateTime
        {
            get { return m_startDateTime; }
            set { m_startDateTime = value; }
        }
        /// <summary>
        /// End Date/Time
        /// </summary>
        public DateTime endDateTime
        {
            get { return m_endDateTime; }
            set { m_endDateTime = value; }
        }
        /// <summary>
        /// Price
        /// </summary>
        public double price
        {
            // The price has no unit or range attached here, so its meaning is set by whoever
            // builds the period.
            get { return m_price; }
            set { m_price = value; }
        }
    }
}
