// Stand-in for the maker's logging library (DRAVEVIO.Robotics.Paint.Logging), which no registry
// serves: the members IO.FileServices calls, writing each message with its severity to standard
// error.
using System;

namespace DRAVEVIO.Robotics.Paint.Logging
{
    /// <summary>
    /// Writes log messages to standard error.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// How serious a message is.
        /// </summary>
        public enum Severity
        {
            Error,
            Warning
        }

        public static void Exception(Exception exception)
        {
            Msg(Severity.Error, exception.ToString());
        }

        public static void Msg(Severity severity, string message)
        {
            Console.Error.WriteLine(severity + ": " + message);
        }
    }
}
