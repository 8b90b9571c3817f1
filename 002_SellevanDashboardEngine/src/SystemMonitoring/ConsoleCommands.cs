using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Polling;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>One console command the system monitor asks, and the poll group that asks it.</summary>
    public sealed class ConsoleCommand
    {
        public ConsoleCommand(string command, string group)
        {
            Command = command;
            Group = group;
        }

        /// <summary>The exact text sent to the console; the key its parser is registered under.</summary>
        public string Command { get; private set; }

        /// <summary>One of <see cref="PollGroupNames.System"/> or <see cref="PollGroupNames.SystemSlow"/>.</summary>
        public string Group { get; private set; }
    }

    /// <summary>The console commands the system monitor polls, in the order they are reported.</summary>
    public static class ConsoleCommands
    {
        /// <summary>
        /// The gauges that move (load, memory, uptime, errors) are read on the system group; the
        /// device table, the clock and the banner change seldom and are read on the slower one.
        /// </summary>
        public static readonly IReadOnlyList<ConsoleCommand> Polled = new[]
        {
            new ConsoleCommand("cpuload", PollGroupNames.System),
            new ConsoleCommand("ramfree", PollGroupNames.System),
            new ConsoleCommand("uptime", PollGroupNames.System),
            new ConsoleCommand("err", PollGroupNames.System),
            new ConsoleCommand(IptParser.CommandText, PollGroupNames.SystemSlow),
            new ConsoleCommand("sntp", PollGroupNames.SystemSlow),
            new ConsoleCommand(VerParser.Command, PollGroupNames.SystemSlow),
        };
    }
}
