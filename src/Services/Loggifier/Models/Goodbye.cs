/*
 * Disconnect message carrying the processor's conversation id and its last stored offset, with a
 * newly generated EventId for each instance.
 */
using System;
using Ixdalin.Ace.Contracts;
using MassTransit;

namespace Ixdalin.Ace.Api.Services.Loggifier.Models
{
    internal class Goodbye : LoggifierPublisherDisconnected
    {
        public Guid EventId { get; }

        public Guid ConversationId { get; }

        public long LastOffset { get; }

        public Goodbye(Guid conversationId, long lastOffset)
        {
            ConversationId = conversationId;
            LastOffset = lastOffset;

            EventId = NewId.NextGuid();
        }
    }
}
