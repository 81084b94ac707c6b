using System;

namespace Lanralin
{
    /// <summary>
    /// Writes the provider's log lines, one line each with its level, to standard error.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Writes an information line.
        /// </summary>
        public static void WriteInfo(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        /// <summary>
        /// Writes an error line.
        /// </summary>
        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        /// <summary>
        /// Writes an error line with the message and the exception's type and message.
        /// </summary>
        public static void WriteException(Exception ex, string message)
        {
            Write("ERROR", message + ": " + ex.GetType().Name + ": " + ex.Message);
        }

        private static void Write(string level, string text)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, text);
        }
    }
}
