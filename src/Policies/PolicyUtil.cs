/*
 * Builds a retry policy whose only retry clause accepts a LoggifierException with a database
 * connection or database error code. maxRetry (5 by default) is passed to RetryPolicy, and the
 * delay function returns 2^attempt seconds, e.g. 8 seconds for attempt 3.
 */
using System;
using Ixdalin.Ace.Core.Policies;
using Ixdalin.Ace.Loggifier.Client.Exceptions;

namespace Ixdalin.Ace.Api.Policies
{
    public static class PolicyUtil
    {
        public static IRetryPolicy CreateDefaultRetryPolicy(int maxRetry = 5)
        {
            var retryClauses = new[]
            {
                new Func<Exception, bool>(exception =>
                {
                    var loggifierException = exception as LoggifierException;
                    return loggifierException != null
                           && (loggifierException.ErrorCode == LoggifierErrorCode.DatabaseConnectionError
                               || loggifierException.ErrorCode == LoggifierErrorCode.DatabaseError);
                })
            };

            return new RetryPolicy(maxRetry, retryClauses, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));
        }
    }
}
