/*
 * Forwards each IAceLogger call to a Microsoft.Extensions.Logging ILogger at the matching level,
 * so ACE client library output ends up in the host's logging pipeline under the AceClientLogger
 * category.
 */
using Ixdalin.Ace.Common;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Application.Services
{
    public class AceClientLogger : IAceLogger
    {
        private readonly ILogger<AceClientLogger> _logger;

        public AceClientLogger( ILogger<AceClientLogger> logger)
        {
            _logger = logger;
        }

        public void LogCritical(string message, params object[] args)
        {
            // The message is passed on as a structured template. Placeholders such as {Key} are
            // filled from args by position, and literal braces in the message must be doubled.
            _logger.LogCritical(message, args);
        }

        public void LogDebug(string message, params object[] args)
        {
            _logger.LogDebug(message, args);
        }

        public void LogError(string message, params object[] args)
        {
            _logger.LogError(message, args);
        }

        public void LogInformation(string message, params object[] args)
        {
            _logger.LogInformation(message, args);
        }

        public void LogTrace(string message, params object[] args)
        {
            _logger.LogTrace(message, args);
        }

        public void LogWarning(string message, params object[] args)
        {
            _logger.LogWarning(message, args);
        }
    }
}
