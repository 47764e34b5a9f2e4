/*
 * Adapts loggifier callbacks into the delegates supplied at construction: parsed event messages,
 * alive, stop, terminate and unparsable messages. Every callback runs inside a try block, so a
 * delegate that throws is logged instead of passing the exception back to the caller. Each
 * incoming callback, whether it succeeded or not, refreshes LastNotification, and an event that is
 * handled successfully also records its log number in LastLogNo.
 */
using System;
using Ixdalin.Ace.Events;
using Ixdalin.Ace.Loggifier.Client;
using Ixdalin.Ace.Services.Framework.Events;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Application.Services.Loggifier
{
    public class BasicClient : ILoggifierClient
    {
        private readonly ILogger<BasicClient> _logger;
        private readonly object _sync = new object();
        private readonly Action<AceEvent> _onMessage;
        private readonly Action _onAlive;
        private readonly Action _onStop;
        private readonly Action _onTerminate;
        private readonly Action<string> _badMessageAction;
        private readonly EventMessageParser _parser = new EventMessageParser();
        
        private long _lastLogNo;

        public BasicClient(ILogger<BasicClient> logger, string clientName, Action<AceEvent> messageAction,
            Action onAlive, Action onStop,
            Action onTerminate, Action<string> badMessageAction = null)
        {
            // Both null and empty names are rejected, and each case throws ArgumentNullException.
            if (string.IsNullOrEmpty(clientName))
            {
                throw new ArgumentNullException(nameof(clientName));
            }

            _logger = logger;
            ClientName = clientName;
            // Only the message action is required; the other delegates may be null, and they are
            // then skipped.
            _onMessage = messageAction ?? throw new ArgumentNullException(nameof(messageAction));
            _onAlive = onAlive;
            _onStop = onStop;
            _onTerminate = onTerminate;
            _badMessageAction = badMessageAction;
        }

        #region Implementation of ILoggifierClient

        public string ClientName { get; set; }

        public long LastLogNo
        {
            get => _lastLogNo;
            set => _lastLogNo = value;
        }

        public DateTime LastNotification { get; set; }

        public void OnNotification(string message)
        {
            if (_parser.TryParse(message, out var aceEvent))
            {
                try
                {
                    _onMessage.Invoke(aceEvent);
                    // The log number is recorded only after the callback returns, so an event
                    // whose handler threw leaves LastLogNo at the previous event's number.
                    // Interlocked keeps the 64-bit write from being torn on 32-bit platforms.
                    System.Threading.Interlocked.Exchange(ref _lastLogNo, aceEvent.LogNumber);
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, without the stack trace.
                    _logger.LogError("OnNotification callback threw: {ErrorMessage}", e.Message);
                }
            }
            else
            {
                // An unparsable message does not change LastLogNo, but it still counts toward
                // LastNotification below.
                OnBadMessage(message);
            }

            OnAnyMessage();
        }

        public void OnAlive()
        {
            try
            {
                _onAlive?.Invoke();
            }
            catch (Exception e)
            {
                _logger.LogError("OnAlive callback threw: {ErrorMessage}", e.Message);
            }
            finally
            {
                // The finally block refreshes LastNotification even when the callback throws.
                OnAnyMessage();
            }
        }

        public void OnStop()
        {
            try
            {
                _logger.LogInformation("Stop received from ACE");

                _onStop?.Invoke();
            }
            catch (Exception e)
            {
                _logger.LogError("OnStop callback threw: {ErrorMessage}", e.Message);
            }
            finally
            {
                OnAnyMessage();
            }
        }

        public void OnTerminate()
        {
            try
            {
                _logger.LogInformation("Terminate received from ACE");

                _onTerminate?.Invoke();
            }
            catch (Exception e)
            {
                _logger.LogError("OnTerminate callback threw: {ErrorMessage}", e.Message);
            }
            finally
            {
                OnAnyMessage();
            }
        }

        #endregion

        private void OnBadMessage(string message)
        {
            try
            {
                _logger.LogWarning("Failed to parse message: {Telegram}", message);
                _badMessageAction?.Invoke(message);
            }
            catch (Exception e)
            {
                _logger.LogError("OnBadMessage callback threw: {ErrorMessage}", e.Message);
            }
        }

        private void OnAnyMessage()
        {
            lock (_sync)
            {
                // Timestamps are in UTC, and the lock serializes concurrent writes to the
                // DateTime.
                LastNotification = DateTime.UtcNow;
            }
        }
    }
}
