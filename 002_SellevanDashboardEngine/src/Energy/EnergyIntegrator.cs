using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.Dashboard.Engine.Energy
{
    /// <summary>
    /// Turns journals into watt-hours and lit time, and says how complete that is. Works in state
    /// PIECES: a sample opens a state that holds until the next sample of the same thing; time
    /// with no samples between recording sessions is unknown, not assumed. <see cref="Integrate"/>
    /// bins the pieces into buckets between given boundaries.
    /// </summary>
    public static class EnergyIntegrator
    {
        /// <summary>The known time pieces of a journal. Every row's state holds from itself to
        /// the next row of the same thing; the last piece closes at the end of its session. Time
        /// crossed outside a recording session is unknown — never filled. Rows whose state cannot
        /// be read (<paramref name="isKnown"/> false) end the previous piece but open none.</summary>
        public static List<StatePiece<TState>> Pieces<TRow, TState>(
            IEnumerable<TRow> rows, Func<TRow, DateTime> utcOf, Func<TRow, bool> isKnown,
            Func<TRow, TState> stateOf, IEnumerable<RecordingSession> sessions,
            DateTime from, DateTime to)
        {
            var pieces = new List<StatePiece<TState>>();
            if (rows == null || sessions == null || to <= from)
                return pieces;
            List<TRow> ordered = rows.OrderBy(utcOf).ToList();
            // Floor advances past time already covered, so overlapping sessions do not yield the
            // same time twice, as in Coverage.
            DateTime floor = from;
            foreach (RecordingSession session in sessions.OrderBy(s => s.StartUtc))
            {
                if (session.EndUtc <= from || session.StartUtc >= to)
                    continue;
                // A row stamped exactly on a session edge belongs to that session, so a row at a
                // shared boundary can appear in two sessions.
                List<TRow> inSession = ordered.Where(r => utcOf(r) >= session.StartUtc && utcOf(r) <= session.EndUtc).ToList();
                for (int i = 0; i < inSession.Count; i++)
                {
                    TRow row = inSession[i];
                    // An unreadable row is skipped but still counts as the next row for the piece
                    // before it, so that piece ends here instead of running over it.
                    if (!isKnown(row))
                        continue;
                    DateTime start = utcOf(row);
                    // The last row of a session holds only to the session end, never into the gap
                    // before the next session.
                    DateTime end = i + 1 < inSession.Count ? utcOf(inSession[i + 1]) : session.EndUtc;
                    // Clipping to both the query window and the session keeps pieces inside known,
                    // requested time; zero-length results are dropped.
                    DateTime winStart = Max(start, floor, session.StartUtc);
                    DateTime winEnd = Min(end, to, session.EndUtc);
                    if (winEnd > winStart)
                        pieces.Add(new StatePiece<TState>(winStart, winEnd, stateOf(row)));
                }
                floor = Max(floor, session.EndUtc);
            }
            return pieces;
        }

        /// <summary>Light level journal rows → <see cref="Pieces"/> over known levels.</summary>
        public static List<StatePiece<int>> LevelPieces(
            IEnumerable<LevelRow> rows, IEnumerable<RecordingSession> sessions, DateTime from, DateTime to)
        {
            return Pieces(rows, r => r.Utc, r => r.Level.HasValue, r => (int)r.Level, sessions, from, to);
        }

        /// <summary>
        /// Light level rows + sessions → watt-hours and lit time (seconds) per luminaire per bucket.
        /// <paramref name="boundaries"/> are the bucket starts ascending, the last entry being the period
        /// end. Unknown time and "off" (level 0) contribute nothing.
        /// </summary>
        public static List<LoadPeriodEnergy> Integrate(
            IEnumerable<LevelRow> rows,
            IList<RecordingSession> sessions,
            IList<DateTime> boundaries,
            Func<int, LoadProfile> profileOf)
        {
            var buckets = new List<LoadPeriodEnergy>();
            if (rows == null || sessions == null || boundaries == null || boundaries.Count < 2)
                return buckets;
            DateTime from = boundaries[0];
            DateTime to = boundaries[boundaries.Count - 1];
            foreach (IGrouping<int, LevelRow> group in rows.GroupBy(r => r.LoadId))
            {
                // A luminaire with no profile gets a dimmer with an empty timeline, which counts
                // lit seconds but yields zero watt-hours.
                LoadProfile profile = profileOf(group.Key) ?? new LoadProfile(false, null);
                List<StatePiece<int>> levels = LevelPieces(group, sessions, from, to);
                double[] wh = new double[boundaries.Count - 1];
                double[] seconds = new double[boundaries.Count - 1];
                foreach (StatePiece<int> piece in levels.Where(p => p.State > 0))
                {
                    // The search jumps straight to the piece's first bucket; the loop stops once a
                    // bucket starts at or after the piece end.
                    for (int b = FirstBucket(boundaries, piece.StartUtc); b < boundaries.Count - 1 && boundaries[b] < piece.EndUtc; b++)
                    {
                        DateTime a = Max(piece.StartUtc, boundaries[b]);
                        DateTime z = Min(piece.EndUtc, boundaries[b + 1]);
                        if (z <= a)
                            continue;
                        seconds[b] += (z - a).TotalSeconds;
                        wh[b] += WattHours(profile, piece.State, a, z);
                    }
                }
                for (int b = 0; b < wh.Length; b++)
                    if (wh[b] > 0 || seconds[b] > 0)
                        buckets.Add(new LoadPeriodEnergy(boundaries[b], group.Key, wh[b], seconds[b]));
            }
            return buckets;
        }

        /// <summary>Watt-hours of one known level state over a window, walking the watts profile
        /// breakpoints inside it — a breakpoint splits the window instead of smearing one
        /// point's watts across both sides.</summary>
        public static double WattHours(LoadProfile profile, int level, DateTime a, DateTime b)
        {
            if (profile == null || b <= a || level <= 0)
                return 0;
            var cuts = new List<DateTime> { a };
            // Each breakpoint strictly inside the window starts a new slice, so a watts change
            // mid-window is charged on its own side only: a 60 W to 40 W change half way through
            // one hour gives 30 + 20 = 50 Wh.
            cuts.AddRange(profile.Timeline.Select(p => p.FromUtc).Where(t => t > a && t < b));
            cuts.Add(b);
            double wh = 0;
            for (int i = 0; i < cuts.Count - 1; i++)
            {
                WattsPoint point = profile.At(cuts[i]);
                // Excluded points contribute nothing for their slice, though the time still counts
                // as lit.
                if (point.Included)
                    wh += profile.Power(level, point.Watts) * (cuts[i + 1] - cuts[i]).TotalHours;
            }
            return wh;
        }

        /// <summary>How much of a window a set of sessions covers, 0-1. Gaps between sessions are
        /// unknown time.</summary>
        public static double Coverage(IEnumerable<RecordingSession> sessions, DateTime from, DateTime to)
        {
            if (sessions == null || to <= from)
                return 0;
            double covered = 0;
            DateTime floor = from;
            foreach (RecordingSession s in sessions.OrderBy(s => s.StartUtc))
            {
                // Floor advances past counted time, so overlapping sessions are not counted twice;
                // two sessions 10:00-10:40 and 10:30-11:00 over 10:00-11:00 cover 1.0, not 1.17.
                DateTime a = Max(s.StartUtc, floor);
                DateTime z = Min(s.EndUtc, to);
                if (z > a)
                {
                    covered += (z - a).TotalSeconds;
                    floor = z;
                }
            }
            // Clamped to 0-1 as a guard against rounding.
            return Math.Max(0, Math.Min(1, covered / (to - from).TotalSeconds));
        }

        /// <summary>Hour bucket starts for a span: <paramref name="from"/> (its hour start, or
        /// <paramref name="from"/> itself if later), then whole hours ascending, the last entry
        /// being <paramref name="to"/>.</summary>
        public static List<DateTime> HourBoundaries(DateTime from, DateTime to)
        {
            var buckets = new List<DateTime>();
            DateTime first = LocalTime.HourStart(from);
            // A from that is not on an hour start begins a partial first bucket at from itself.
            if (first < from)
                first = from;
            buckets.Add(first);
            for (DateTime h = LocalTime.HourStart(first).AddHours(1); h < to; h = h.AddHours(1))
                buckets.Add(h);
            // The period end is appended only when it is not already a boundary, so a to on an
            // exact hour is not listed twice.
            if (buckets[buckets.Count - 1] < to)
                buckets.Add(to);
            return buckets;
        }

        /// <summary>Index of the bucket containing a UTC instant (binary search).</summary>
        private static int FirstBucket(IList<DateTime> boundaries, DateTime utc)
        {
            int lo = 0, hi = boundaries.Count - 1;
            while (lo < hi)
            {
                // Rounding mid up keeps the search moving when lo = mid; the result is the last
                // boundary at or before the instant, or 0 when the instant precedes all of them.
                int mid = (lo + hi + 1) / 2;
                if (boundaries[mid] <= utc)
                    lo = mid;
                else
                    hi = mid - 1;
            }
            return lo;
        }

        internal static DateTime Max(params DateTime[] values) { return values.Max(); }
        internal static DateTime Min(params DateTime[] values) { return values.Min(); }
    }
}
