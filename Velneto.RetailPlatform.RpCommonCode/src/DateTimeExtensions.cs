using System;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Provides extension methods that are intended to act as extensions to .NET frameworks implementations of DateTime.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Compares two DateTime structs with the operative assumption that the DateTime values can be converted to strings for 
        /// comparison such that greater precision may be obtained.
        /// </summary>
        /// <param name="t1">The first DateTime struct to compare with t2.</param>
        /// <param name="t2">The second DateTime struct to compare with t1.</param>
        /// <returns>-1 if t1 is earlier than t2, 0 if they are equal, 1 if t1 is later than t2.</returns>
        public static int CompareDateTimeAsStrings(this DateTime t1, DateTime t2)
        {
            // ToString() uses the current culture's default format, which omits fractions of a
            // second, so values that differ only in milliseconds count as equal and return 0.
            if (0 == String.Compare(t1.ToString(), t2.ToString(), true))
            {
                return 0;
            }
            
            // Reached only when the text differs. DateTime.Compare orders by ticks and ignores
            // Kind.
            return DateTime.Compare(t1, t2);
        }
    }
}
