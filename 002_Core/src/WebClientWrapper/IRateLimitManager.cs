/*
 * Defines per-key request rate limiting: set a per-minute maximum, record requests now or at a
 * given time, then check or wait.
 */
using System;

namespace Core.WebClientWrapper
{
    public interface IRateLimitManager
    {
        void WaitForRateLimit(string key);

        void SetRate(string key, int maxRequestsPerMinute);

        void RecordRequest(string key);

        void RecordRequest(string key, DateTime requestTime);

        int GetCurrentRate(string key);

        bool RateLimitReached(string key);
    }
}
