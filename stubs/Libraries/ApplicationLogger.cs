// Stand-in for the maker's application logger library, which is not served by any registry here:
// it writes each line, with its time and level, to standard error.
using System;

namespace com.honeywell.guardian.applicationlogger
{
    public class ApplicationLogger
    {
        public static ApplicationLogger Instance { get; } = new ApplicationLogger();

        public void LogDEBUGInformation(string message)
        {
            Write("DEBUG", message);
        }

        public void LogINFOString(string message)
        {
            Write("INFO", message);
        }

        public void LogERRORInformation(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
        }
    }
}
