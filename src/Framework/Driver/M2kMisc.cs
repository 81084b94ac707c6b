namespace Lanralin.Framework.Driver
{
    /// <summary>
    /// Forms of a foreign security code in the symbols of the foreign feeds.
    /// </summary>
    public static class M2kMisc
    {
        /// <summary>
        /// The code in the real-time Reuters feed: the code with the suffix ".RT".
        /// </summary>
        public static string GetReutersRTSecCode(string code)
        {
            return code + ".RT";
        }

        /// <summary>
        /// The code in the ComStock feed: the code with the suffix ".CS".
        /// </summary>
        public static string GetComStockSecCode(string code)
        {
            return code + ".CS";
        }

        /// <summary>
        /// The code in the delayed Reuters feed: the code with the suffix ".RD".
        /// </summary>
        public static string GetReutersDelaySecCode(string code)
        {
            return code + ".RD";
        }
    }
}
