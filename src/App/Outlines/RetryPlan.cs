/*
 * Holds retry settings in get-only properties set once by constructors: ResilienceOptions keeps
 * delays, jitter, deadline, cooldown, a retry count, stage timings and a policy. RetryPlan pairs
 * those options with string-keyed double weights. Neither class combines the values; callers read
 * them.
 */
using System;
using System.Collections.Generic;
using Core;

namespace App.Outlines
{
    internal sealed class ResilienceOptions
    {
        /// <summary>
        /// The spans and maxRetries are stored exactly as passed, with no range checks, so zero or
        /// negative values reach readers unchanged.
        /// </summary>
        public ResilienceOptions(TimeSpan initialDelay, TimeSpan maxDelay, TimeSpan backoffStep, TimeSpan jitter, TimeSpan deadline, TimeSpan cooldown, int maxRetries, StageTimings timeouts = null, PolicyFactory policy = null)
        {
            InitialDelay = initialDelay;
            MaxDelay = maxDelay;
            BackoffStep = backoffStep;
            Jitter = jitter;
            Deadline = deadline;
            Cooldown = cooldown;
            MaxRetries = maxRetries;
            // A null timeouts argument becomes a StageTimings with all seven spans set to zero, so
            // Timeouts is never null after construction.
            Timeouts = timeouts ?? new StageTimings(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
            // A null policy falls back to PolicyFactory.CreateDefault(), so Policy is never null
            // either.
            Policy = policy ?? PolicyFactory.CreateDefault();
        }

        public TimeSpan InitialDelay { get; }

        public TimeSpan MaxDelay { get; }

        public TimeSpan BackoffStep { get; }

        public TimeSpan Jitter { get; }

        public StageTimings Timeouts { get; }

        public PolicyFactory Policy { get; }

        public TimeSpan Deadline { get; }

        public TimeSpan Cooldown { get; }

        public int MaxRetries { get; }
    }

    internal sealed class RetryPlan
    {
        public RetryPlan(Dictionary<string, double> weights, ResilienceOptions options)
        {
            // Both arguments are required: a null one throws ArgumentNullException, with its
            // message from Messages, and no plan is built.
            Weights = weights ?? throw new ArgumentNullException(Messages.Messages.Dl());
            Options = options ?? throw new ArgumentNullException(Messages.Messages.DM());
        }

        /// <summary>
        /// The caller's dictionary is kept by reference, so later changes to it show through
        /// Weights.
        /// </summary>
        public Dictionary<string, double> Weights { get; }

        public ResilienceOptions Options { get; }
    }
}
