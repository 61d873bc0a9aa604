// Stand-in for Velneto.RetailPlatform.Logging, the platform's logging library: each logger writes
// timestamped lines with its name and level to the standard error stream.
using System;

namespace Velneto.RetailPlatform.Logging
{
    /// <summary>
    /// The log calls the platform's code makes.
    /// </summary>
    public interface ILoggingHelper
    {
        void LogErr(string format, params object[] args);
        void LogWarn(string format, params object[] args);
        void LogInfo(string format, params object[] args);
        void LogDebug(string format, params object[] args);
    }

    /// <summary>
    /// The severity of a logged event.
    /// </summary>
    public enum EventSeverity
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// What a logged event is about.
    /// </summary>
    public enum EventCategory
    {
        DeviceStatus
    }

    /// <summary>
    /// A named logger.
    /// </summary>
    public class LoggingHelper : ILoggingHelper
    {
        private readonly string _name;

        public LoggingHelper(string name)
        {
            _name = name;
        }

        public void LogErr(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void LogWarn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public void LogInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public void LogDebug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        /// <summary>
        /// Logs a device event at its severity.
        /// </summary>
        public void LogEvent(EventSeverity severity, EventCategory category, string format, params object[] args)
        {
            Write(severity.ToString().ToUpperInvariant() + " " + category, format, args);
        }

        /// <summary>
        /// Writes one line: the time, the logger's name, the level and the formatted message. A
        /// message given without arguments is written as it is, braces and all.
        /// </summary>
        protected void Write(string level, string format, object[] args)
        {
            string message = format ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try
                {
                    message = string.Format(format, args);
                }
                catch (FormatException)
                {
                    message = format + " " + string.Join(", ", args);
                }
            }
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, _name, level, message);
        }
    }
}
