/*
 * An ILog that prints to the Crestron console with a "[Dashboard] " prefix, filtering Event by
 * LogLevel and filling message templates by position. ForContext returns this same object, so
 * context names are dropped, and the activity and sink-condition calls do nothing.
 */
using Crestron.SimplSharp;
using Sellevan.Logging.Abstractions;
using System;
using System.Text.RegularExpressions;

namespace Sellevan.Selvilin.Dashboard.Licensing
{
    public class CrestronConsoleLog : ILog, IDisposable
    {
        private const string Prefix = "[Dashboard] ";
        /// <summary>
        /// Matches any brace pair holding at least one non-brace character, e.g. "{Path}" or "{0}";
        /// only position matters, never the name.
        /// </summary>
        private static readonly Regex TemplateToken = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);

        public LogEventLevel LogLevel { get; set; } = LogEventLevel.Info;

        public ILog ForContext(string context) { return this; }
        public ILog ForContext(string context, string value) { return this; }

        public bool IsEnabledForLevel(LogEventLevel level)
        {
            // A level passes when its numeric value is at or above LogLevel's.
            return (int)level >= (int)LogLevel;
        }

        public object GetUnderlyingLogger() { return null; }

        public void SetCondition(SinkConditionType condition, bool enabled) { }

        public void Activity(string message) { }
        public void Activity(string message, string context, params object[] args) { }

        public void Event(LogEventLevel level, string message)
        {
            if (IsEnabledForLevel(level))
                CrestronConsole.PrintLine(Prefix + message);
        }

        public void Event(LogEventLevel level, string message, params object[] args)
        {
            Event(level, SafeFormat(message, args));
        }

        /// <summary>
        /// Printed regardless of LogLevel.
        /// </summary>
        public void Exception(Exception exception, string message)
        {
            CrestronConsole.PrintLine(Prefix + message + " : " + exception);
        }

        public void Exception(Exception exception, string message, params object[] args)
        {
            Exception(exception, SafeFormat(message, args));
        }

        public void Dispose() { }

        private static string SafeFormat(string message, object[] args)
        {
            // With no arguments the message is printed as written, braces included.
            if (args == null || args.Length == 0)
                return message;

            int index = 0;
            string substituted = TemplateToken.Replace(message, m =>
            {
                // Tokens beyond the arguments stay as written: "{A} {B}" with one argument "x"
                // gives "x {B}".
                if (index >= args.Length)
                    return m.Value;
                object arg = args[index];
                index++;
                return arg == null ? "(null)" : arg.ToString();
            });

            // A message without tokens gets its arguments appended: "done" with 1 and null gives
            // "done [1, (null)]". Arguments beyond the tokens are dropped.
            if (index == 0)
            {
                string joined = string.Join(", ", Array.ConvertAll(args, a => a == null ? "(null)" : a.ToString()));
                return message + " [" + joined + "]";
            }

            return substituted;
        }
    }
}
