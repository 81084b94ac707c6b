using System;
using System.Globalization;

namespace Lanralin.Framework
{
    public static class DateTimeParser
    {
        private static readonly string[] s_Formats = { "yyyyMMdd", "dd/MM/yyyy" };

        /// <summary>
        /// Converts a value to a date: a DateTime passes as it is, and text (or a number's text)
        /// in the form yyyyMMdd or dd/MM/yyyy is parsed, culture-invariant.
        /// </summary>
        /// <returns>the date, or null for anything else</returns>
        public static DateTime? ToDateTime(object value)
        {
            if (value is DateTime)
                return (DateTime)value;

            DateTime result;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (DateTime.TryParseExact(text, s_Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            return null;
        }
    }
}
