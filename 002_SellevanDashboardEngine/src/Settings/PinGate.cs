using System;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Settings
{
    /// <summary>
    /// Everything the driver knows about the PIN: whether there is one, whether
    /// what was typed is right, how many tries there have been, and the token
    /// that stands for a PIN check that worked.
    /// </summary>
    /// <remarks>
    /// <para>One object owns all of it, so there is exactly one place that decides what a
    /// typed PIN means, and one attempt counter to lock out.</para>
    ///
    /// <para>The token is not a stored secret: it is made the moment a PIN check succeeds,
    /// lives in memory only, ends when it expires or when the driver does, and stands for a
    /// PIN checked recently. A PIN check that worked is the only way to get one. While it is
    /// valid, <see cref="Check"/> accepts it without spending the attempt counter.
    /// </para>
    /// </remarks>
    public sealed class PinGate
    {
        /// <summary>Tries and the wait between them. Exposed so the Settings API can end
        /// a lockout a person has been told about.</summary>
        public PinAttemptLimiter Limiter { get { return _limiter; } }

        public PinResult Check(PinRecord record, string pinOrToken, DateTime nowUtc)
        {
            // With no PIN set every input is accepted, and neither the limiter nor the token is
            // touched.
            if (!PinPolicy.IsPinSet(record))
            {
                return PinResult.Accepted("There is no PIN on the dashboards.");
            }

            // A PIN check that worked recently is enough to unlock.
            // Answered before the attempt counter on purpose - a token is only ever
            // issued the moment a PIN was right, so replaying one does not make a typing
            // guess stronger.
            if (IsTokenValid(pinOrToken, nowUtc))
            {
                return PinResult.Accepted("The PIN was checked earlier in this session.");
            }

            // Refused before the PIN is checked at all: a locked-out caller learns
            // nothing, not even whether their PIN would have been right.
            if (_limiter.IsLockedOut(nowUtc))
            {
                // The limiter is asked again after recording a failure, so the try that reaches
                // the limit is answered with the lockout message rather than "wrong".
                return PinResult.Refused(_limiter.LockoutMessage(nowUtc));
            }

            if (PinPolicy.Verify(record, pinOrToken))
            {
                _limiter.RecordSuccess();
                return PinResult.Accepted("The PIN is correct.");
            }

            // Only a wrong PIN spends a try; an empty or missing input counts as one too, and is
            // told only that a PIN is required.
            _limiter.RecordFailure(nowUtc);

            // Checked again so that the try which crosses the limit already reports the lockout.
            if (_limiter.IsLockedOut(nowUtc))
            {
                return PinResult.Refused(_limiter.LockoutMessage(nowUtc));
            }

            return PinResult.Refused(string.IsNullOrEmpty(pinOrToken)
                ? "This dashboard set is PIN protected."
                : "That PIN is wrong.");
        }

        /// <summary>
        /// <see cref="Check"/> plus, when the PIN is accepted and one is set, a fresh
        /// token - so the driver that checks is the driver that makes. The token is kept
        /// in memory and forgotten by the next driver.
        /// </summary>
        public PinCheckResult CheckForToken(PinRecord record, string pinOrToken, DateTime nowUtc)
        {
            PinResult result = Check(record, pinOrToken, nowUtc);
            // A token is made only when a PIN is set and was accepted; with no PIN, an accepted
            // check returns no token.
            if (!result.Ok || !PinPolicy.IsPinSet(record))
            {
                return new PinCheckResult { Ok = result.Ok, Message = result.Message };
            }

            DateTime expiresUtc = nowUtc + PinPolicy.TokenLifetime;
            // Making a new token replaces the previous one, so only the latest token issued by
            // this object is ever valid.
            lock (_tokenGate)
            {
                _token = PinPolicy.NewToken();
                _tokenExpiresUtc = expiresUtc;
                return new PinCheckResult
                {
                    Ok = true,
                    Message = result.Message,
                    Token = _token,
                    ExpiresUtc = IsoUtc.Format(expiresUtc)
                };
            }
        }

        /// <summary>True when <paramref name="token"/> is the one this driver made and it
        /// has not expired. Exact, and compared in a way that does not tell a guesser how
        /// close they were.</summary>
        public bool IsTokenValid(string token, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            lock (_tokenGate)
            {
                if (_token == null)
                {
                    return false;
                }
                // An expired token is cleared here, so later checks stop at the null test without
                // comparing.
                if (nowUtc >= _tokenExpiresUtc)
                {
                    _token = null;
                    return false;
                }
                return PinPolicy.SameText(_token, token);
            }
        }

        public void DropToken()
        {
            lock (_tokenGate)
            {
                _token = null;
                // MinValue means any later time counts as expired, even if a token were somehow
                // set again without its expiry.
                _tokenExpiresUtc = DateTime.MinValue;
            }
        }

        private readonly PinAttemptLimiter _limiter = new PinAttemptLimiter();
        private readonly object _tokenGate = new object();
        private string _token;
        private DateTime _tokenExpiresUtc;
    }
}
