using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Settings
{
    /// <summary>
    /// The dashboards' PIN as it is stored: a salted hash, never the PIN itself.
    /// </summary>
    public sealed class PinRecord
    {
        /// <summary>Base64 of the random salt.</summary>
        public string Salt { get; set; }

        /// <summary>Base64 of the PBKDF2 hash of the PIN with the salt.</summary>
        public string Hash { get; set; }

        public string SetUtc { get; set; }
    }

    /// <summary>What a PIN check or a PIN change came to.</summary>
    public sealed class PinResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }

        /// <summary>After a change: the record now in force, null when the PIN was removed.</summary>
        public PinRecord Record { get; set; }

        /// <summary>After a change: true when the PIN was removed.</summary>
        public bool Cleared { get; set; }

        public static PinResult Accepted(string message) { return new PinResult { Ok = true, Message = message }; }
        public static PinResult Refused(string message) { return new PinResult { Ok = false, Message = message }; }
    }

    /// <summary>Pure rules for the dashboards' PIN - no I/O, no state.</summary>
    public static class PinPolicy
    {
        public const int MinLength = 4;
        public const int MaxLength = 8;
        private const int Iterations = 10000;
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        /// <summary>How long a token from a PIN check that worked stands in for the PIN.</summary>
        public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);

        public static bool IsPinSet(PinRecord record)
        {
            return record != null && !string.IsNullOrEmpty(record.Salt) && !string.IsNullOrEmpty(record.Hash);
        }

        /// <summary>True when <paramref name="pin"/> is the PIN the record was made from.</summary>
        public static bool Verify(PinRecord record, string pin)
        {
            if (!IsPinSet(record) || string.IsNullOrEmpty(pin)) return false;
            byte[] salt;
            try { salt = Convert.FromBase64String(record.Salt); }
            catch (FormatException) { return false; }
            return SameText(record.Hash, HashOf(pin, salt));
        }

        /// <summary>
        /// Sets, changes or, with an empty new PIN, removes the PIN. The caller has already
        /// checked the current PIN.
        /// </summary>
        public static PinResult Change(PinRecord current, PinUpdate update, DateTime nowUtc)
        {
            if (update == null) return PinResult.Refused("No PIN was sent.");
            if (string.IsNullOrEmpty(update.NewPin))
            {
                var cleared = PinResult.Accepted(IsPinSet(current) ? "The PIN was removed." : "There was no PIN to remove.");
                cleared.Cleared = true;
                return cleared;
            }
            if (update.NewPin.Length < MinLength || update.NewPin.Length > MaxLength || !update.NewPin.All(c => c >= '0' && c <= '9'))
            {
                return PinResult.Refused(string.Format(CultureInfo.InvariantCulture,
                    "The PIN must be {0} to {1} digits.", MinLength, MaxLength));
            }

            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var result = PinResult.Accepted(IsPinSet(current) ? "The PIN was changed." : "The PIN was set.");
            result.Record = new PinRecord
            {
                Salt = Convert.ToBase64String(salt),
                Hash = HashOf(update.NewPin, salt),
                SetUtc = IsoUtc.Format(nowUtc),
            };
            return result;
        }

        /// <summary>A new random token, URL-safe.</summary>
        public static string NewToken()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Exact comparison whose time does not depend on where the texts first differ.
        /// </summary>
        public static bool SameText(string a, string b)
        {
            if (a == null || b == null) return false;
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
        }

        private static string HashOf(string pin, byte[] salt)
        {
            return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, HashBytes));
        }
    }

    /// <summary>
    /// Counts wrong PINs in a row; after <see cref="MaxFailures"/> of them every try is refused
    /// for <see cref="LockoutDuration"/>.
    /// </summary>
    public sealed class PinAttemptLimiter
    {
        public const int MaxFailures = 5;
        public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

        private readonly object _gate = new object();
        private int _failures;
        private DateTime? _lockedUntilUtc;

        public bool IsLockedOut(DateTime nowUtc)
        {
            lock (_gate)
            {
                if (_lockedUntilUtc.HasValue && nowUtc >= _lockedUntilUtc.Value)
                {
                    // The wait is over: a fresh run of tries.
                    _lockedUntilUtc = null;
                    _failures = 0;
                }
                return _lockedUntilUtc.HasValue;
            }
        }

        public string LockoutMessage(DateTime nowUtc)
        {
            TimeSpan left;
            lock (_gate) { left = _lockedUntilUtc.HasValue ? _lockedUntilUtc.Value - nowUtc : TimeSpan.Zero; }
            var minutes = Math.Max(1, (int)Math.Ceiling(left.TotalMinutes));
            return "Too many wrong PINs. Try again in " + minutes.ToString(CultureInfo.InvariantCulture)
                + (minutes == 1 ? " minute." : " minutes.");
        }

        public void RecordFailure(DateTime nowUtc)
        {
            lock (_gate)
            {
                _failures++;
                if (_failures >= MaxFailures) _lockedUntilUtc = nowUtc + LockoutDuration;
            }
        }

        public void RecordSuccess()
        {
            lock (_gate)
            {
                _failures = 0;
                _lockedUntilUtc = null;
            }
        }
    }
}
