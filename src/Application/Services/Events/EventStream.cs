/*
 * Adapts a loggifier notification proxy into a restartable event stream for one client. The first
 * Start builds a BasicClient, whose event, alive, stop and terminate callbacks land in this class,
 * and hands it to the proxy. Each Start then starts the proxy from a log number derived from the
 * offset. _isStopped separates stops requested through Stop from those raised by the proxy, and
 * only the latter reach onStopped.
 */
using Ixdalin.Ace.Api.Application.Services.Loggifier;
using Ixdalin.Ace.Services.Framework.Events;
using Ixdalin.Ace.Services.Framework.Events.Filters;

using Microsoft.Extensions.Logging;

using System;
using System.Diagnostics.CodeAnalysis;


namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public class EventStream : IEventStream
    {
        private readonly ILogger<EventStream> _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILoggifierNotificationProxy _notificationProxy;

        /// <summary>
        /// Proxy stops counted since the last Start, which resets it.
        /// </summary>
        private int _stopCount;

        private readonly Action<AceEvent> _onEvent;
        private readonly Action<bool> _onStopped;

        private long _startOffset;

        private bool _initialized;
        /// <summary>
        /// True until Start, so stop or terminate signals that arrive earlier are ignored.
        /// </summary>
        private bool _isStopped = true;

        public EventStream(ILoggerFactory loggerFactory, string clientId, ILoggifierNotificationProxy notificationProxy, Action<AceEvent> onEvent, Action<bool> onStopped)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<EventStream>();
            ClientId = clientId;
            _notificationProxy = notificationProxy;
            _onEvent = onEvent;
            _onStopped = onStopped;
        }

        public string ClientId { get; }

        public void Start(long startOffset)
        {
            if (startOffset < -1) throw new ArgumentOutOfRangeException(nameof(startOffset));

            if (!_initialized)
            {
                Initialize();
            }

            _isStopped = false;
            _stopCount = 0;

            _startOffset = startOffset;
            // Offset -1 maps to log 0; otherwise reading resumes at the next log, e.g. offset 1041
            // starts at log 1042.
            var logNo = _startOffset == -1 ? 0 : _startOffset + 1;
            var filter = new EventFilter($"[{ClientId}] Starting from {startOffset}", logNo);

            _logger.LogInformation("[{clientId}] Starting from log number {startLogNo}...", ClientId, logNo);
            _notificationProxy.Start(filter);
        }

        public void Stop()
        {
            _isStopped = true;
            _notificationProxy.Stop();
        }

        [ExcludeFromCodeCoverage]
        public void Dispose()
        {
            _notificationProxy.Dispose();
            _logger.LogInformation("[{ClientId}] successfully disposed", ClientId);
        }

        private void Initialize()
        {
            _logger.LogDebug("Initializing client {clientId}...", ClientId);

            var client = new BasicClient(
                _loggerFactory.CreateLogger<BasicClient>(),
                ClientId,
                _onEvent,
                OnAlive,
                OnStop,
                OnTerminate);

            _notificationProxy.Initialize(client);

            // Set last, so if proxy initialization throws, the next Start retries it.
            _initialized = true;
        }

        private void OnStop()
        {
            if (_isStopped)
            {
                _logger.LogDebug("Consecutive stop ignored");
                return;
            }

            _stopCount++;
            // When started from a real offset, the first stop is taken as a reposition and
            // swallowed; when started from -1, or on any later stop, it is reported.
            if (_startOffset != -1 && _stopCount <= 1)
            {
                _logger.LogDebug("Loggifier stream re-positioned");
                return;
            }

            _onStopped(true);
            // If onStopped did not call Stop, the stream marks itself stopped here so repeated
            // stops are ignored.
            if (!_isStopped)
            {
                _logger.LogWarning("Received stop that did not originate from client");
                _isStopped = true;
            }
        }

        private void OnTerminate()
        {
            // Terminates that arrive after Stop are expected and dropped.
            if (!_isStopped)
            {
                _logger.LogWarning("Unexpected terminate signal from ACE");
                _onStopped(false);
            }
        }

        private void OnAlive()
        {
            _logger.LogDebug("Keep alive for client {clientId}", ClientId);
        }
    }
}
