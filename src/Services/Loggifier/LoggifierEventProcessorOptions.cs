/*
 * Holds the settings for reconnecting the event stream after an unexpected close: whether to
 * reconnect, how long to wait first, and an optional retry policy. Default turns reconnects on
 * with a 5 second pause and a default policy.
 */
using System;
using Ixdalin.Ace.Api.Policies;
using Ixdalin.Ace.Core.Policies;

namespace Ixdalin.Ace.Api.Services.Loggifier
{
    public class LoggifierEventProcessorOptions
    {
        public static LoggifierEventProcessorOptions Default { get; } = new LoggifierEventProcessorOptions
        {
            ReconnectOnError = true,
            ReconnectPause = TimeSpan.FromSeconds(5),
            RetryPolicy = PolicyUtil.CreateDefaultRetryPolicy(5),
        };

        public bool ReconnectOnError { get; set; }

        public TimeSpan? ReconnectPause { get; set; }

        public IRetryPolicy RetryPolicy { get; set; }
    }
}
