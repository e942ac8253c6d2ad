using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BELMEVEL.Analytics.Logging
{
    /// <summary>
    /// Writes the method log of the analytics classes. The settings are static, so they hold for
    /// every class in the process. Each call appends one line to LogFileName; calls from several
    /// threads are written one at a time.
    /// </summary>
    public static class LogClass
    {
        private static readonly object writeLock = new object();

        public static bool ServerLogRequired { get; set; }

        public static string LogFileName { get; set; }

        /// <summary>
        /// Writes the start of a method with the values it was given, and returns the start time
        /// that the end and exception lines measure from.
        /// </summary>
        public static DateTime WriteMethodStart(string ClassName, string MethodName, params object[] Values)
        {
            DateTime startTime = DateTime.Now;
            WriteLine(ClassName, MethodName, "Start (" + string.Join(", ", Values.Select(v => v ?? "null")) + ")");
            return startTime;
        }

        /// <summary>
        /// Writes the end of a method with the time it took since StartTime.
        /// </summary>
        public static void WriteMethodEnd(string ClassName, string MethodName, DateTime StartTime)
        {
            WriteLine(ClassName, MethodName, "End" + Elapsed(StartTime));
        }

        /// <summary>
        /// Writes the message of an exception that ended a method, with the time it took since
        /// StartTime.
        /// </summary>
        public static void WriteMethodException(string ClassName, string MethodName, string Message, DateTime StartTime)
        {
            WriteLine(ClassName, MethodName, "Exception" + Elapsed(StartTime) + ": " + Message);
        }

        /// <summary>
        /// Writes a message from inside a method.
        /// </summary>
        public static void WriteMethodMessage(string ClassName, string MethodName, string Message)
        {
            WriteLine(ClassName, MethodName, "Message: " + Message);
        }

        private static string Elapsed(DateTime StartTime)
        {
            return string.Format(CultureInfo.InvariantCulture, " after {0:0} ms", (DateTime.Now - StartTime).TotalMilliseconds);
        }

        private static void WriteLine(string ClassName, string MethodName, string Text)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1}.{2} {3}{4}",
                DateTime.Now, ClassName, MethodName, Text, Environment.NewLine);

            lock (writeLock)
            {
                File.AppendAllText(LogFileName, line);
            }
        }
    }
}
