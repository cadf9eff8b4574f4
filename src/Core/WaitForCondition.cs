using UnityEngine;
using System;

namespace Core
{
    /// <summary>
    /// WaitUntil waits until a condition set by the user is
    /// true before completing<br />
    /// <example>Use with StartCoroutine</example>
    /// </summary>
    internal sealed class WaitForCondition : CustomYieldInstruction
    {
        /// <summary>
        /// Minimum seconds of real time between predicate checks; zero checks on every frame.
        /// </summary>
        private readonly float          _interval;
        private readonly Func<bool>     _predicate;
        /// <summary>
        /// Uses real time, so timeout and interval ignore Time.timeScale and keep running while the
        /// game is paused.
        /// </summary>
        private readonly float          _started = Time.realtimeSinceStartup;
        private          float          _last;
        private readonly Nullable<float> _timeout;

        public override bool keepWaiting
        {
            get
            {
                // On timeout the wait ends even if the predicate never became true; the caller
                // cannot tell the two apart.
                if (_timeout.HasValue && Time.realtimeSinceStartup - this._started > _timeout.Value)
                {
                    return false;
                }

                // Between checks the coroutine keeps waiting without calling the predicate; _last
                // starts at zero, so the first check normally runs at once.
                if (Time.realtimeSinceStartup - this._last > _interval)
                {
                    this._last = Time.realtimeSinceStartup;
                    return !this._predicate.Invoke();
                }

                return true;
            }
        }

        /// <summary>
        /// Timeout is in seconds measured from construction, not from the first yield.
        /// </summary>
        public WaitForCondition(Func<bool> pred, float interval, float timeout) : this(pred, interval)
        {
            _timeout = new Nullable<float>(timeout);
        }

        /// <summary>
        /// Suspends the coroutine execution until the supplied delegate evaluates to
        /// true.
        /// </summary>
        /// <param name="pred">Condition will be determined by pred.Invoke()</param>
        public WaitForCondition(Func<bool> pred, float interval)
        {
            _predicate = pred;
            _interval = interval;
        }
    }
}
