// Stand-in for the engine's client libraries: logging and settings interfaces, the retry policy
// (handed on to Polly) and the sign-in claims transformation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Polly;

namespace Ixdalin.Ace.Common
{
    public interface IAceLogger
    {
        void LogCritical(string message, params object[] args);
        void LogDebug(string message, params object[] args);
        void LogError(string message, params object[] args);
        void LogInformation(string message, params object[] args);
        void LogTrace(string message, params object[] args);
        void LogWarning(string message, params object[] args);
    }

    public interface ISettingsProvider<T>
    {
        T GetSettings();
        T GetSettings(IDictionary<string, string> parameters);
    }
}

namespace Ixdalin.Ace.Core.Policies
{
    public interface IRetryPolicy
    {
        void Execute(Action action, Action<Exception> onRetry, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Retries an action up to maxRetry times while one of the clauses accepts its exception.
    /// </summary>
    public class RetryPolicy : IRetryPolicy
    {
        private readonly int _maxRetry;
        private readonly Func<Exception, bool>[] _retryClauses;
        private readonly Func<int, TimeSpan> _delay;

        public RetryPolicy(int maxRetry, IEnumerable<Func<Exception, bool>> retryClauses, Func<int, TimeSpan> delay)
        {
            _maxRetry = maxRetry;
            _retryClauses = retryClauses.ToArray();
            _delay = delay;
        }

        public void Execute(Action action, Action<Exception> onRetry, CancellationToken cancellationToken)
        {
            Policy.Handle<Exception>(exception => _retryClauses.Any(clause => clause(exception)))
                .WaitAndRetry(_maxRetry, _delay, (exception, delay) => onRetry?.Invoke(exception))
                .Execute(_ => action(), cancellationToken);
        }
    }
}

namespace Ixdalin.Ace.Authorization.Client
{
    /// <summary>
    /// Sign-in stand-in: the principal is returned unchanged.
    /// </summary>
    public class ClaimsTransformation : IClaimsTransformation
    {
        public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            return Task.FromResult(principal);
        }
    }
}
