/*
 * Keeps the active event streams in a concurrent dictionary keyed by client id, so adds and
 * removes from several threads need no extra locking.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public class EventStreamRepository : IEventStreamRepository
    {
        private readonly ILogger<EventStreamRepository> _logger;
        private readonly ConcurrentDictionary<string, IEventStream> _eventStreams = new ConcurrentDictionary<string, IEventStream>();

        public EventStreamRepository(ILogger<EventStreamRepository> logger)
        {
            _logger = logger;
        }

        public void AddEventStream(IEventStream eventStream)
        {
            if (eventStream == null) throw new ArgumentNullException(nameof(eventStream));
            if (string.IsNullOrEmpty(eventStream.ClientId)) throw new ArgumentNullException(nameof(eventStream.ClientId));

            // On a duplicate client id the existing stream stays registered and the new one is not
            // stored; only a warning is logged, so the caller still holds the new stream.
            var result = _eventStreams.TryAdd(eventStream.ClientId, eventStream);
            if (!result)
            {
                _logger.LogWarning("Failed to add event stream for {clientId}", eventStream.ClientId);
                return;
            }

            _logger.LogInformation("Added event stream for {clientId}", eventStream.ClientId);
        }

        public IEventStream RemoveEventStream(string clientId)
        {
            if (string.IsNullOrEmpty(clientId)) throw new ArgumentNullException(nameof(clientId));

            // The removed stream is returned, not disposed; a second remove of the same id returns
            // null.
            var result = _eventStreams.TryRemove(clientId, out var eventStream);
            if (!result)
            {
                _logger.LogInformation("Event stream for client {clientId} is already removed", clientId);
                return null;
            }

            _logger.LogInformation("Removed event stream for {clientId}", clientId);
            return eventStream;
        }
    }
}
