/*
 * Controls a loggifier notification stream through an ILoggifierAdapter. Initialize hands the
 * adapter the configured options and the client that will receive callbacks. Start turns an
 * EventFilter into notification options and a logbook filter. Stop and Dispose pass straight to
 * the adapter.
 */
using System;
using Ixdalin.Ace.Events;
using Ixdalin.Ace.Loggifier.Client;
using Ixdalin.Ace.Loggifier.Client.Filters;
using Ixdalin.Ace.Services.Framework.Events.Filters;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Application.Services.Loggifier
{
    public sealed class LoggifierNotificationProxy : ILoggifierNotificationProxy
    {
        private readonly ILogger<LoggifierNotificationProxy> _logger;
        private readonly LoggifierOptions _options;
        private readonly ILoggifierAdapter _adapter;

        public LoggifierNotificationProxy(ILogger<LoggifierNotificationProxy> logger, LoggifierOptions options, ILoggifierAdapter adapter)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        }

        public void Initialize(ILoggifierClient client)
        { 
            // A null client is rejected before the adapter sees it.
            if (client == null) throw new ArgumentNullException(nameof(client));
            
            _adapter.Initialize(_options,client);
        }

        public void Start(EventFilter filter)
        {
            if (filter == null) throw new ArgumentNullException(nameof(filter));

            // Notifications start from the filter's starting log number, are capped by its limit,
            // and always read the main logbook.
            var options = new NotificationOptions
            {
                LogNo = filter.StartLogNo,
                Limit = filter.Limit,
                LogbookType = LogbookType.Main
            };

            _adapter.StartNotification(options, filter.AsLogbookFilter());
        }

        public void Stop()
        {
            _adapter.StopNotification();
        }

        /// <summary>
        /// Dispose the resources
        /// </summary>
        public void Dispose()
        {
            // Errors during disposal are logged and swallowed, so Dispose does not rethrow adapter
            // errors.
            try
            {
                _adapter?.Dispose();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while disposing the adapter");
            }
        }
    }
}
