using System;

namespace Sellevan.Dashboard.Engine.State
{
    /// <summary>
    /// Unit conversions the engine performs because the API's raw units are not human.
    /// </summary>
    public static class Conversions
    {
        /// <summary>The API's full-scale raw light level.</summary>
        public const int MaxRawLevel = UInt16.MaxValue;

        /// <summary>
        /// Raw 0–65535 → 0–100, rounded to whole percents, e.g. 9216 → 14 and 30720 → 47.
        /// </summary>
        public static int LevelToPercent(int raw)
        {
            // Out-of-range input is clamped, so negative readings give 0 and anything above full
            // scale gives 100.
            if (raw <= 0) return 0;
            if (raw >= MaxRawLevel) return 100;
            // 9216 × 100 / 65535 ≈ 14.06 → 14; AwayFromZero sends an exact .5 upwards.
            return (int)Math.Round(raw * 100.0 / MaxRawLevel, MidpointRounding.AwayFromZero);
        }

        /// <summary>Null passes through, so "unset" stays "unset" rather than becoming 0%.</summary>
        public static int? LevelToPercent(int? raw)
        {
            // Only null maps to null; any number, even 0, gives a percent.
            return raw == null ? (int?)null : LevelToPercent(raw.Value);
        }

        /// <summary>
        /// Tenths of a degree → degrees. Null passes through.
        /// </summary>
        public static double? TenthsToDegrees(int? tenths)
        {
            // Divides by 10.0, not 10, so 215 gives 21.5 rather than 21.
            return tenths == null ? (double?)null : tenths.Value / 10.0;
        }
    }
}
