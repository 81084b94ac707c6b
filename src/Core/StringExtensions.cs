namespace Lanralin.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// Gets the string lower-cased, culture-invariant.
        /// </summary>
        public static string FastToLower(this string s)
        {
            return s.ToLowerInvariant();
        }
    }
}
