using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// A retry timer whose timeout doubles on each restart, up to a maximum, and falls back to
    /// the initial timeout on reset.
    /// </summary>
    public class RetryTimerIncreasing : RetryTimer
    {
        private readonly TimePassed _initialTimeout;
        private readonly TimePassed _maxTimeout;
        private bool _restarted;

        public RetryTimerIncreasing(TimePassed initialTimeout, TimePassed maxTimeout, Behavior behavior)
            : base(initialTimeout, behavior)
        {
            _initialTimeout = initialTimeout;
            _maxTimeout = maxTimeout;
        }

        public override void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
        {
            if (_restarted)
            {
                Timeout = Math.Min(Timeout.Seconds * 2, _maxTimeout.Seconds);
            }
            _restarted = true;
            base.RestartTimer(currentTime, behavior);
        }

        public override void Reset()
        {
            Timeout = _initialTimeout;
            _restarted = false;
            base.Reset();
        }
    }
}
