// Stand-in for the maker's Sellevan.Logging.Abstractions library: the logging interface the
// driver's loggers implement and call.
using System;

namespace Sellevan.Logging.Abstractions
{
    /// <summary>Severity, rising. Info and Information are one level under two names.</summary>
    public enum LogEventLevel
    {
        Verbose = 0,
        Debug = 1,
        Information = 2,
        Info = Information,
        Warning = 3,
        Error = 4,
        Fatal = 5,
    }

    public enum SinkConditionType { Console, File }

    public interface ILog
    {
        LogEventLevel LogLevel { get; set; }
        ILog ForContext(string context);
        ILog ForContext(string context, string value);
        bool IsEnabledForLevel(LogEventLevel level);
        object GetUnderlyingLogger();
        void SetCondition(SinkConditionType condition, bool enabled);
        void Activity(string message);
        void Activity(string message, string context, params object[] args);
        void Event(LogEventLevel level, string message);
        void Event(LogEventLevel level, string message, params object[] args);
        void Exception(Exception exception, string message);
        void Exception(Exception exception, string message, params object[] args);
    }
}
