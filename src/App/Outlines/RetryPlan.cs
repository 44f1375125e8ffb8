using System;
using System.Collections.Generic;

namespace App.Outlines
{
    /// <summary>
    /// Values are stored as given, with no range or ordering checks between the delays.
    /// </summary>
    internal sealed class ResilienceOptions
    {
        public ResilienceOptions(TimeSpan initialDelay, TimeSpan maxDelay, TimeSpan backoffStep, TimeSpan jitter, TimeSpan deadline, TimeSpan cooldown, int maxRetries, q timeouts = null, Q policy = null)
        {
            InitialDelay = initialDelay;
            MaxDelay = maxDelay;
            BackoffStep = backoffStep;
            Jitter = jitter;
            Deadline = deadline;
            Cooldown = cooldown;
            MaxRetries = maxRetries;
            // A null timeouts argument becomes a q with all seven spans set to zero, so Timeouts
            // is never null after construction.
            Timeouts = timeouts ?? new q(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
            // A null policy falls back to Q.A(), so Policy is never null either.
            Policy = policy ?? Q.A();
        }

        public TimeSpan InitialDelay { get; }

        public TimeSpan MaxDelay { get; }

        public TimeSpan BackoffStep { get; }

        public TimeSpan Jitter { get; }

        public q Timeouts { get; }

        public Q Policy { get; }

        public TimeSpan Deadline { get; }

        public TimeSpan Cooldown { get; }

        public int MaxRetries { get; }
    }

    internal sealed class RetryPlan
    {
        public RetryPlan(Dictionary<string, double> weights, ResilienceOptions options)
        {
            // Both arguments are required; a null weights or options fails here rather than on
            // first use of the plan.
            Weights = weights ?? throw new ArgumentNullException(Messages.Messages.Dl());
            Options = options ?? throw new ArgumentNullException(Messages.Messages.DM());
        }

        public Dictionary<string, double> Weights { get; }

        public ResilienceOptions Options { get; }
    }
}
