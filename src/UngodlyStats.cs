using System;
using System.Threading;

namespace UngodlyDNO
{
    /// <summary>
    /// Counters shown on the status page. Jobs write them from worker threads, so every change
    /// goes through Interlocked; the error counters also feed the runtime's health check.
    /// </summary>
    public static class UngodlyStats
    {
        public static long AiTicks, AiScored, AiKites, AiTriage, AiErrors;
        public static long PathNew, PathReused, PathInvalid, PathFields, PathDeferred, PathErrors;
        public static long BalSolved, BalLead, BalArcsRaised, BalMultishotKept, BalErrors;
        public static long TpBlocked, TpErrors;
        public static long CrRedirected, CrErrors;

        /// <summary>
        /// Volatile because worker threads write it while the GUI reads it.
        /// </summary>
        public static volatile string LastError = "none";

        /// <summary>
        /// Runs inside catch blocks, also on job threads, so it must never throw and touches no
        /// main-thread-only Unity API.
        /// </summary>
        public static void Fail(ref long counter, Exception e)
        {
            Interlocked.Increment(ref counter);
            try
            {
                LastError = e == null ? "unknown error" : e.GetType().Name + ": " + e.Message;
            }
            catch
            {
                // A broken exception must not escape into the job.
            }
        }

        public static void Reset()
        {
            Interlocked.Exchange(ref AiTicks, 0);
            Interlocked.Exchange(ref AiScored, 0);
            Interlocked.Exchange(ref AiKites, 0);
            Interlocked.Exchange(ref AiTriage, 0);
            Interlocked.Exchange(ref AiErrors, 0);
            Interlocked.Exchange(ref PathNew, 0);
            Interlocked.Exchange(ref PathReused, 0);
            Interlocked.Exchange(ref PathInvalid, 0);
            Interlocked.Exchange(ref PathFields, 0);
            Interlocked.Exchange(ref PathDeferred, 0);
            Interlocked.Exchange(ref PathErrors, 0);
            Interlocked.Exchange(ref BalSolved, 0);
            Interlocked.Exchange(ref BalLead, 0);
            Interlocked.Exchange(ref BalArcsRaised, 0);
            Interlocked.Exchange(ref BalMultishotKept, 0);
            Interlocked.Exchange(ref BalErrors, 0);
            Interlocked.Exchange(ref TpBlocked, 0);
            Interlocked.Exchange(ref TpErrors, 0);
            Interlocked.Exchange(ref CrRedirected, 0);
            Interlocked.Exchange(ref CrErrors, 0);
            LastError = "none";
        }
    }
}
