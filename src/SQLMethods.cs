using System;
using System.Globalization;

namespace Alveren.Feanor.Biz
{
    /// <summary>
    /// A set of static methods that provide useful extensions for the POCO classes
    /// </summary>
    public static class SQLMethods
    {
        /// <summary>
        /// Converts a nullable DateTime object into a string format that can be used in SQL strings
        /// </summary>
        /// <param name="dt">The DateTime object to format</param>
        /// <returns>A correctly formatted SQL compatible DateTime string.</returns>
        public static string FormatSQL(this DateTime? dt)
        {
            // Returns null for a null date. SqlValue in Projects then stores it as an empty
            // string.
            if (dt == null) { return null; }
            // Example: 2021-03-04 05:06:07.089 becomes "2021-03-04 05:06:07:089". A colon, not a
            // dot, separates the milliseconds.
            return String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss:fff}", dt);
        }

        /// <summary>
        /// Converts a DateTime object into a string format that can be used in SQL strings
        /// </summary>
        /// <param name="dt">The DateTime object to format</param>
        /// <returns>A correctly formatted SQL compatible DateTime string.</returns>
        public static string FormatSQL(this DateTime dt)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss:fff}", dt);
        }

        /// <summary>
        /// Polls about once a second until a query on Chambers succeeds or TimeOutSec has elapsed.
        /// With zero or a negative timeout it returns false without trying.
        /// </summary>
        public static bool DatabaseOnline(int TimeOutSec)
        {
            DateTime endTime = DateTime.Now.AddSeconds(TimeOutSec);
            while (DateTime.Now < endTime)
            {
                try
                {
                    Chambers cb = new Chambers();
                    // Any exception counts as "not online yet". The error itself is discarded.
                    cb.GetAllActive();
                    return true;
                }
                catch
                {

                }
                // The deadline is checked only between attempts, so one slow attempt can run past
                // it.
                System.Threading.Thread.Sleep(1000);
            }
            return false;
        }
    }// End Class
}// End Namespace
