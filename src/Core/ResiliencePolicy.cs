/*
 * Holds a fixed set of resilience settings: six durations, a retry count, a ReportDetail and a
 * PolicyFactory, each kept in a readonly field set once by the constructor and read through a
 * matching getter. Defaults are filled in only for the two optional reference arguments, so every
 * getter returns a non-null value. No method changes state, so getters can be called in any order.
 */
using System;

namespace Core
{
    internal sealed class ResiliencePolicy
    {
        private readonly System.TimeSpan attemptTimeout;

        private readonly System.TimeSpan backoffDelay;

        private readonly System.TimeSpan category;

        private readonly System.TimeSpan bulkheadWait;

        private readonly ReportDetail options;

        private readonly PolicyFactory factory;

        private readonly System.TimeSpan slowCallDuration;

        private readonly System.TimeSpan samplingWindow;

        private readonly int maxRetries;
        /// <summary>
        /// Arguments are assigned without range checks, so a zero or negative TimeSpan or a
        /// negative maxRetries is kept and returned unchanged.
        /// </summary>
        public ResiliencePolicy(
            System.TimeSpan attemptTimeout,
            System.TimeSpan backoffDelay,
            System.TimeSpan category,
            System.TimeSpan bulkheadWait,
            System.TimeSpan slowCallDuration,
            System.TimeSpan samplingWindow,
            int maxRetries,
            ReportDetail options = null,
            PolicyFactory factory = null)
        {
            this.attemptTimeout = attemptTimeout;
            this.backoffDelay = backoffDelay;
            this.category = category;
            this.bulkheadWait = bulkheadWait;
            this.slowCallDuration = slowCallDuration;
            this.samplingWindow = samplingWindow;
            this.maxRetries = maxRetries;
            // A null options argument becomes a ReportDetail built from seven TimeSpan.Zero
            // values, so GetOptions never returns null.
            this.options = options ?? new ReportDetail(System.TimeSpan.Zero, System.TimeSpan.Zero, System.TimeSpan.Zero, System.TimeSpan.Zero, System.TimeSpan.Zero, System.TimeSpan.Zero, System.TimeSpan.Zero);
            // A null factory is replaced by PolicyFactory.CreateDefault(), so GetFactory never
            // returns null.
            this.factory = factory ?? PolicyFactory.CreateDefault();
        }
        public System.TimeSpan GetAttemptTimeout()
        {
            return attemptTimeout;
        }
        public System.TimeSpan GetBackoffDelay()
        {
            return backoffDelay;
        }
        public System.TimeSpan GetCategory()
        {
            return category;
        }
        public System.TimeSpan GetBulkheadWait()
        {
            return bulkheadWait;
        }
        /// <summary>
        /// Returns the stored reference itself rather than a copy, so a caller that passed its own
        /// ReportDetail gets back that same instance.
        /// </summary>
        public ReportDetail GetOptions()
        {
            return options;
        }
        public PolicyFactory GetFactory()
        {
            return factory;
        }
        public System.TimeSpan GetSlowCallDuration()
        {
            return slowCallDuration;
        }
        public System.TimeSpan GetSamplingWindow()
        {
            return samplingWindow;
        }
        public int GetMaxRetries()
        {
            return maxRetries;
        }
    }
}
