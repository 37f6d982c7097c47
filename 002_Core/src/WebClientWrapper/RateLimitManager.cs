/*
 * Throttles each key with a sliding one-minute window kept as lists of timestamps. SetRate fills
 * _rates and RecordRequest appends to _requests. The checks drop old timestamps only as they run,
 * through RequestsInWindow, and all of this happens under one lock. WaitForRateLimit only waits: a
 * request counts against the limit once RecordRequest is called for it, so callers wait first and
 * record after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;

namespace Core.WebClientWrapper
{
    /// <summary>
    /// Counts requests per key over the last minute and holds callers back while a key's
    /// configured requests-per-minute are used up. Keys with no rate set are never limited.
    /// </summary>
    public class RateLimitManager : IRateLimitManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
        private readonly object _lock = new object();
        private readonly Dictionary<string, int> _rates = new Dictionary<string, int>();
        /// <summary>
        /// Timestamps per key, appended in call order with whatever time RecordRequest was given,
        /// and pruned only when a check runs.
        /// </summary>
        private readonly Dictionary<string, List<DateTime>> _requests = new Dictionary<string, List<DateTime>>();

        public void SetRate(string key, int maxRequestsPerMinute)
        {
            lock (_lock)
            {
                // Replaces any earlier rate for the key; a rate of zero or below turns limiting
                // off for it.
                _rates[key] = maxRequestsPerMinute;
            }
            LogWriter.Debug("Rate limit for [" + key + "] set to [" + maxRequestsPerMinute + "] requests per minute");
        }

        public void RecordRequest(string key)
        {
            RecordRequest(key, DateTime.Now);
        }

        public void RecordRequest(string key, DateTime requestTime)
        {
            lock (_lock)
            {
                if (!_requests.ContainsKey(key))
                    _requests.Add(key, new List<DateTime>());
                _requests[key].Add(requestTime);
            }
        }

        public int GetCurrentRate(string key)
        {
            lock (_lock)
            {
                return RequestsInWindow(key, DateTime.Now).Count;
            }
        }

        public bool RateLimitReached(string key)
        {
            lock (_lock)
            {
                int rate;
                // Example: with a rate of 5 and five requests in the last minute this gives true,
                // so a sixth request would have to wait.
                return _rates.TryGetValue(key, out rate) && rate > 0 && RequestsInWindow(key, DateTime.Now).Count >= rate;
            }
        }

        public void WaitForRateLimit(string key)
        {
            while (true)
            {
                TimeSpan wait;
                lock (_lock)
                {
                    int rate;
                    var now = DateTime.Now;
                    var inWindow = RequestsInWindow(key, now);
                    // Example: with a rate of 2, requests at 10:00:20 and 10:00:40, and now at
                    // 10:00:50, the wait below is 10:01:20 minus 10:00:50, which is 30 seconds.
                    if (!_rates.TryGetValue(key, out rate) || rate <= 0 || inWindow.Count < rate)
                        return;
                    // The oldest request in the window leaves it first.
                    wait = inWindow.Min().Add(Window) - now;
                }
                // The sleep happens outside the lock, so other threads can record and check in the
                // meantime; the loop then checks again, because they may have filled the window.
                LogWriter.Debug("Rate limit reached for [" + key + "], waiting [" + wait.TotalMilliseconds + "]ms");
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// Drops requests older than the window and returns the rest. Call with the lock held.
        /// </summary>
        private List<DateTime> RequestsInWindow(string key, DateTime now)
        {
            List<DateTime> requests;
            if (!_requests.TryGetValue(key, out requests))
                return new List<DateTime>();
            // A request exactly one minute old already falls outside. The stored list itself is
            // returned, which is why callers must hold the lock while they use it.
            requests.RemoveAll(t => t <= now - Window);
            return requests;
        }
    }
}
