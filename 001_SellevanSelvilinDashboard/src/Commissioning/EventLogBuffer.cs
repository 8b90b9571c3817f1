using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Selvilin.Dashboard.Commissioning
{
    /// <summary>
    /// The driver's own record of what it has seen, newest first, kept in memory and lost on
    /// restart.
    /// </summary>
    public sealed class EventLogBuffer
    {
        /// <summary>How many entries are kept.</summary>
        public const int Capacity = 50;

        readonly object _lock = new object();
        readonly LinkedList<EventLogEntry> _entries = new LinkedList<EventLogEntry>();

        /// <summary>Adds an entry as the newest; the oldest falls off the end.</summary>
        public void Add(EventLogEntry entry)
        {
            // A null entry is dropped, so Newest returns null only when the log is empty.
            if (entry == null)
                return;

            lock (_lock)
            {
                // AddFirst keeps the newest entry at First and the oldest at Last, which is where
                // trimming removes from.
                _entries.AddFirst(entry);
                while (_entries.Count > Capacity)
                    _entries.RemoveLast();
            }
        }

        /// <summary>The entries, newest first.</summary>
        public IReadOnlyList<EventLogEntry> Snapshot()
        {
            // The copy is taken under the lock, so callers can walk it while Add keeps running.
            lock (_lock)
                return _entries.ToList();
        }

        /// <summary>The newest entry, or null while the log is empty.</summary>
        public EventLogEntry Newest()
        {
            lock (_lock)
                return _entries.First == null ? null : _entries.First.Value;
        }
    }
}
