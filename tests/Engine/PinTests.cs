/*
 * Covers PIN handling with a fixed clock passed into every call. PinPolicy.Change hashes a new PIN
 * into a record, refuses malformed PINs and clears the record on an empty one. PinPolicy.Verify
 * checks a guess against the record. PinGate adds a limit on failed attempts and issues tokens
 * that can stand in for the PIN until they expire.
 */
using System;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Settings;
using Xunit;

namespace Dashboard.Tests.Engine
{
    public class PinTests
    {
        private static readonly DateTime Now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Passing a null current record sets a first PIN.
        /// </summary>
        private static PinRecord Set(string pin)
        {
            PinResult result = PinPolicy.Change(null, new PinUpdate { NewPin = pin }, Now);
            Assert.True(result.Ok, result.Message);
            return result.Record;
        }

        [Fact]
        public void SetPinIsStoredHashedAndVerifies()
        {
            PinRecord record = Set("2468");
            Assert.True(PinPolicy.IsPinSet(record));
            // The serialized record must not contain the PIN in plain text.
            Assert.DoesNotContain("2468", Newtonsoft.Json.JsonConvert.SerializeObject(record));
            Assert.True(PinPolicy.Verify(record, "2468"));
            Assert.False(PinPolicy.Verify(record, "2469"));
            // The same PIN set twice is salted differently.
            Assert.NotEqual(record.Hash, Set("2468").Hash);
        }

        [Fact]
        public void ChangeRefusesBadPinsAndClearsOnEmpty()
        {
            // Two digits are refused, and so are letters.
            Assert.False(PinPolicy.Change(null, new PinUpdate { NewPin = "12" }, Now).Ok);
            Assert.False(PinPolicy.Change(null, new PinUpdate { NewPin = "12ab" }, Now).Ok);
            PinResult cleared = PinPolicy.Change(Set("1234"), new PinUpdate { NewPin = "" }, Now);
            Assert.True(cleared.Ok);
            Assert.True(cleared.Cleared);
            Assert.Null(cleared.Record);
        }

        [Fact]
        public void WrongPinsLockOutUntilTheWaitIsOver()
        {
            PinRecord record = Set("1357");
            PinGate gate = new PinGate();
            // The loop makes MaxFailures minus one wrong tries, each refused plainly. The next
            // wrong try reaches the limit, and its message gives the five-minute wait.
            for (int i = 1; i < PinAttemptLimiter.MaxFailures; i++)
            {
                PinResult wrong = gate.Check(record, "0000", Now);
                Assert.False(wrong.Ok);
                Assert.Equal("That PIN is wrong.", wrong.Message);
            }
            PinResult locked = gate.Check(record, "0000", Now);
            Assert.Contains("Try again in 5 minutes", locked.Message);
            // While locked out, even the right PIN is refused.
            Assert.False(gate.Check(record, "1357", Now.AddMinutes(1)).Ok);
            // Exactly LockoutDuration after the lockout began, the right PIN passes again.
            Assert.True(gate.Check(record, "1357", Now + PinAttemptLimiter.LockoutDuration).Ok);
        }

        [Fact]
        public void TokenStandsInForThePinUntilItExpires()
        {
            PinRecord record = Set("8642");
            PinGate gate = new PinGate();
            PinCheckResult check = gate.CheckForToken(record, "8642", Now);
            Assert.True(check.Ok);
            Assert.False(string.IsNullOrEmpty(check.Token));
            // A token still works one hour after it was issued, but not at exactly TokenLifetime,
            // so it has already expired at that moment.
            Assert.True(gate.Check(record, check.Token, Now.AddHours(1)).Ok);
            Assert.False(gate.Check(record, check.Token, Now + PinPolicy.TokenLifetime).Ok);
            // A wrong PIN gets no token.
            Assert.False(gate.CheckForToken(record, "1111", Now).Ok);
        }
    }
}
