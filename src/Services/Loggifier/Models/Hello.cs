/*
 * Connect message carrying the processor's conversation id and the stored offset it starts from,
 * with a newly generated EventId for each instance.
 */
using System;
using Ixdalin.Ace.Contracts;
using MassTransit;

namespace Ixdalin.Ace.Api.Services.Loggifier.Models
{
    internal class Hello : LoggifierPublisherConnected
    {
        public Guid EventId { get; }

        public Guid ConversationId { get; }

        public long StartOffset { get; }

        public Hello(Guid conversationId, long startOffset)
        {
            ConversationId = conversationId;
            StartOffset = startOffset;

            EventId = NewId.NextGuid();
        }
    }
}
