using System;

namespace Common.Helper
{
    public static class Logger
    {
        /// <summary>
        /// Writes one line to standard error with the time and the exception.
        /// </summary>
        public static void Error(Exception ex)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ERROR {ex.GetType().Name}: {ex.Message}");
        }
    }
}
