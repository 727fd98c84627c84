/*
 * Wraps one CTimer that runs the action repeatedly; Start replaces any running timer, and Stop or
 * Dispose ends it.
 */
using System;
using Crestron.SimplSharp;

namespace SchlageLockDriver
{
    /// <summary>
    /// Runs an action every interval, the first time one interval after Start, until stopped.
    /// </summary>
    internal class PollingService : IDisposable
    {
        private readonly Action _action;
        private readonly int _intervalSeconds;
        private CTimer _timer;

        public PollingService(Action action, int intervalSeconds)
        {
            _action = action;
            _intervalSeconds = intervalSeconds;
        }

        public void Start()
        {
            // Stopping first means that calling Start twice leaves only one timer firing.
            Stop();
            // The long literal keeps the millisecond count from overflowing int: 3,000,000 seconds
            // is 3,000,000,000 ms, past int's limit.
            long intervalMs = _intervalSeconds * 1000L;
            _timer = new CTimer(_ => _action(), null, intervalMs, intervalMs);
        }

        public void Stop()
        {
            CTimer timer = _timer;
            _timer = null;
            if (timer != null) timer.Stop();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
