using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>Maps each verb a client is asked to run to the parser that recognises its output.</summary>
    /// <remarks>
    /// Parsers are keyed by the exact command they were written against,
    /// never by the words the response happens to contain: <c>ipt -p:0</c>
    /// has a parser, <c>ipt</c> on its own does not.
    /// </remarks>
    public sealed class CommandParserRegistry
    {
        /// <summary>
        /// Ordinal keys mean "IPT -p:0" or an extra space finds no parser.
        /// </summary>
        private readonly Dictionary<string, ICommandOutputParser> _parsers = new Dictionary<string, ICommandOutputParser>(StringComparer.Ordinal);

        public CommandParserRegistry(IEnumerable<ICommandOutputParser> parsers)
        {
            if (parsers == null)
            {
                throw new ArgumentNullException("parsers");
            }
            foreach (ICommandOutputParser parser in parsers)
            {
                // Null entries are skipped quietly, while a duplicate command throws so that one
                // parser never silently replaces another.
                if (parser == null)
                {
                    continue;
                }
                if (_parsers.ContainsKey(parser.Command))
                {
                    throw new ArgumentException("Two parsers registered for '" + parser.Command + "'.", "parsers");
                }
                _parsers.Add(parser.Command, parser);
            }
        }

        /// <summary>A registry holding every parser the engine knows about.</summary>
        public static CommandParserRegistry CreateDefault()
        {
            return new CommandParserRegistry(new ICommandOutputParser[]
            {
                new CpuLoadParser(),
                new RamFreeParser(),
                new UptimeParser(),
                new ErrParser(),
                new IptParser(),
                new SntpParser(),
            });
        }

        /// <summary>The commands that have a parser, in no particular order.</summary>
        public IReadOnlyList<string> Commands { get { return _parsers.Keys.ToList(); } }

        /// <summary>The parser for a command, or null when there is none.</summary>
        public ICommandOutputParser Find(string command)
        {
            ICommandOutputParser parser;
            return command != null && _parsers.TryGetValue(command, out parser) ? parser : null;
        }
    }
}
