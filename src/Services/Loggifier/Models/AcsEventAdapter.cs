/*
 * Presents an internal API event as the AcsEvent contract for publishing. Most members read
 * through to the wrapped event; Properties is copied into a new dictionary, which is empty when
 * the source has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Ace.Contracts;
using MassTransit;

namespace Ixdalin.Ace.Api.Services.Loggifier.Models
{
    internal class AcsEventAdapter : AcsEvent
    {
        private readonly Api.Models.Events.AcsEvent _acsEvent;

        public AcsEventAdapter(Api.Models.Events.AcsEvent acsEvent)
        {
            _acsEvent = acsEvent;

            Properties = acsEvent.Properties?.ToDictionary(e => e.Key, e => e.Value) ?? new Dictionary<string, string>();
            // A new id for each adapter, so publishing the same event twice gives two different
            // EventIds.
            EventId = NewId.NextGuid();
        }

        public Guid EventId { get; }

        public string EventTypeId => _acsEvent.EventTypeId;

        public long Offset => _acsEvent.Offset;

        public string DeviceId => _acsEvent.DeviceId;

        public string CredentialHolderId => _acsEvent.CredentialHolderId;

        public string CredentialId => _acsEvent.CredentialId;

        public DateTimeOffset CreationTime => _acsEvent.CreationTime;

        public DateTimeOffset LoggedTime => _acsEvent.LoggedTime;

        public IDictionary<string, string> Properties { get; }
    }
}
