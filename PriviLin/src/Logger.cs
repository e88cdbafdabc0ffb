using System;

namespace PriviLin
{
    public static class Logger
    {
        public enum LogType
        {
            Info,
            Error
        }

        /// <summary>
        /// Writes one timestamped line to the console, e.g. "2026-01-31 12:00:00 [Error] text".
        /// </summary>
        public static void Log(string message, LogType type)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{type}] {message}");
        }
    }
}
