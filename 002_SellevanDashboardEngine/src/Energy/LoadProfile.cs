using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.State;

namespace Sellevan.Dashboard.Engine.Energy
{
    /// <summary>
    /// How one luminaire turns its 0-65535 level into watts: a switch draws its full watts
    /// whenever it is on, a dimmer draws in proportion to its level. The watts in force change
    /// over time along <see cref="Timeline"/>.
    /// </summary>
    public sealed class LoadProfile
    {
        public LoadProfile(bool isSwitch, IReadOnlyList<WattsPoint> timeline)
        {
            IsSwitch = isSwitch;
            // Sorting here lets At stop at the first breakpoint past the instant; callers may pass
            // points in any order, and a null list becomes empty.
            Timeline = (timeline ?? new WattsPoint[0]).OrderBy(p => p.FromUtc).ToList();
        }

        public bool IsSwitch { get; private set; }

        /// <summary>Breakpoints ascending by <see cref="WattsPoint.FromUtc"/>. Empty = nothing
        /// declared.</summary>
        public IReadOnlyList<WattsPoint> Timeline { get; private set; }

        /// <summary>The point in force at a UTC instant: the last breakpoint whose FromUtc is at
        /// or before it; before the first breakpoint falls back to the first point. Never null —
        /// an empty timeline comes back as an included zero point.</summary>
        public WattsPoint At(DateTime utc)
        {
            WattsPoint current = null;
            foreach (WattsPoint p in Timeline)
            {
                if (p.FromUtc > utc)
                    break;
                current = p;
            }
            // Falls back to the first point so instants before any breakpoint still get watts, and
            // to an included zero point so callers never null-check.
            return current ?? Timeline.FirstOrDefault() ?? new WattsPoint(DateTime.MinValue, 0, true);
        }

        /// <summary>Watts drawn at a 0-65535 level under <paramref name="watts"/>: zero when out,
        /// the full watts at every positive level for a switch, the proportion for a dimmer.</summary>
        public double Power(int level, double watts)
        {
            if (level <= 0)
                return 0;
            // Levels above 65535 are clamped, so a dimmer never draws more than its declared
            // watts; for example level 32768 at 60 W gives about 30 W.
            return IsSwitch ? watts : watts * Math.Min(level, Conversions.MaxRawLevel) / Conversions.MaxRawLevel;
        }
    }
}
