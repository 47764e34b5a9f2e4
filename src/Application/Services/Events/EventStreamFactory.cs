/*
 * Creates one EventStream per client, each with its own LoggifierNotificationProxy. That proxy's
 * options combine the client id with the shared master address and database settings from
 * AceOptions.
 */
using Ixdalin.Ace.Api.Application.Services.Loggifier;
using Ixdalin.Ace.Events;
using Ixdalin.Ace.Hosting.Configuration;
using Ixdalin.Ace.Loggifier.Client;
using Ixdalin.Ace.Services.Framework.Events;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.Ace.Api.Application.Services.Events
{
    [ExcludeFromCodeCoverage]
    public class EventStreamFactory : IEventStreamFactory
    {
        private readonly ILogger<EventStreamFactory> _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILoggifierAdapterFactory _adapterFactory;
        private readonly AceOptions _aceOptions;

        public EventStreamFactory(ILoggerFactory loggerFactory, ILoggifierAdapterFactory adapterFactory, AceOptions aceOptions)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<EventStreamFactory>();
            _adapterFactory = adapterFactory;
            _aceOptions = aceOptions;
        }

        public IEventStream CreateEventStream(string clientId, Action<AceEvent> onEvent, Action<bool> onStopped)
        {
            // An empty client id is rejected too, reported as ArgumentNullException, because it
            // becomes both the proxy's ClientName and the stream's ClientId.
            if (string.IsNullOrEmpty(clientId)) throw new ArgumentNullException(nameof(clientId));
            if (onEvent == null) throw new ArgumentNullException(nameof(onEvent));
            if (onStopped == null) throw new ArgumentNullException(nameof(onStopped));

            var options = new LoggifierOptions
            {
                ClientName = clientId,
                MasterAddress = _aceOptions.MasterAddress,
                DbConnection = _aceOptions.DbConnection,
                DbDriver = _aceOptions.DbDriver
            };

            // Each call builds a new proxy around the adapter returned by
            // _adapterFactory.Create(); EventStream.Dispose later disposes that proxy.
            var notificationProxy = new LoggifierNotificationProxy(_loggerFactory.CreateLogger<LoggifierNotificationProxy>(), options, _adapterFactory.Create());
            return new EventStream(_loggerFactory, clientId, notificationProxy, onEvent, onStopped);
        }
    }
}
