using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// Tells a tick-driven logic when its next attempt is due. An inactive timer is due at once
    /// (unless a buffer was added); a normal one is due a timeout after it was (re)started; a
    /// timer forced never to time out is never due.
    /// </summary>
    public class RetryTimer
    {
        public enum Behavior
        {
            Normal,
            Inactive,
            ForceNeverTimeout
        }

        private double _due;
        private Behavior _behavior;

        public RetryTimer(TimePassed timeout, Behavior behavior)
        {
            Timeout = timeout;
            TimeoutBehavior = behavior;
            if (behavior == Behavior.Normal)
            {
                _due = Time.GetTimeInSecondsSinceStart().Seconds + timeout.Seconds;
            }
        }

        /// <summary>
        /// Set to Inactive, the timer is due at once, as after Reset.
        /// </summary>
        public Behavior TimeoutBehavior
        {
            get => _behavior;
            set
            {
                _behavior = value;
                if (value == Behavior.Inactive)
                {
                    _due = 0;
                }
            }
        }

        protected TimePassed Timeout { get; set; }

        public bool HasTimedOut(Time currentTime)
        {
            return TimeoutBehavior != Behavior.ForceNeverTimeout && currentTime.Seconds >= _due;
        }

        public virtual void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
        {
            TimeoutBehavior = behavior;
            _due = currentTime.Seconds + Timeout.Seconds;
        }

        /// <summary>
        /// Makes the timer inactive, so it is due at once.
        /// </summary>
        public virtual void Reset()
        {
            TimeoutBehavior = Behavior.Inactive;
            _due = 0;
        }

        /// <summary>
        /// Delays the due moment by the given seconds, counted from now where it is already due.
        /// </summary>
        public void AddTimeoutBuffer(double seconds)
        {
            _due = Math.Max(_due, Time.GetTimeInSecondsSinceStart().Seconds) + seconds;
        }
    }
}
