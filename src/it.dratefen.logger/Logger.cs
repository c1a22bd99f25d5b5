/*
 * Writes each log entry to standard error as one line: local time to the millisecond, level name,
 * message, and any exception's message in parentheses.
 */
using System;

namespace it.dratefen.logger
{
    public enum LogLevel
    {
        EXTREME,
        DEBUG,
        INFO,
        WARN,
        ERROR
    }

    public class Logger
    {
        public static void Add(LogLevel Level, string Message, Exception Ex = null)
        {
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, Level, Message);
            if (Ex != null)
                line += " (" + Ex.Message + ")";
            Console.Error.WriteLine(line);
        }
    }
}
