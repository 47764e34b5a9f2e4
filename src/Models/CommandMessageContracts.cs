/*
 * Carries command data through the API. AcsCommandContext is the validated input to
 * ICommandService and AcsCommandResult is its outcome. CommandExecutionResponse is the broker
 * reply that AutoMapper fills from a result by matching property names.
 */
using System;
using System.Collections.Generic;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Commands;

namespace Ixdalin.Ace.Api.Models
{
    public class AcsCommandContext
    {
        public AcsCommandContext(string commandTypeId, string deviceId, string userId, string workstationName, DateTimeOffset issuedAt,
            DateTimeOffset expireAfter,
            IDictionary<string, string> parameters)
        {
            // Command type, device, user and workstation must be non-empty, and parameters must be
            // non-null. The two timestamps are stored unchecked, so an ExpireAfter earlier than
            // IssuedAt is accepted.
            if (string.IsNullOrEmpty(commandTypeId))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(commandTypeId));
            }

            if (string.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(deviceId));
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(userId));
            }

            if (string.IsNullOrEmpty(workstationName))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(workstationName));
            }

            CommandTypeId = commandTypeId;
            DeviceId = deviceId;
            UserId = userId;
            WorkstationName = workstationName;
            IssuedAt = issuedAt;
            ExpireAfter = expireAfter;
            Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        public string CommandTypeId { get; }
        public string DeviceId { get; }
        public string UserId { get; }
        public string WorkstationName { get; }
        public DateTimeOffset IssuedAt { get; }
        public DateTimeOffset ExpireAfter { get; }
        public IDictionary<string, string> Parameters { get; }
    }

    /// <summary>
    /// Mutable outcome. The shown producers use ErrorCode 500 for internal failures and 501 for
    /// unsupported bulk requests, and otherwise pass through the proxy's code. Payload can be null
    /// when a result is built without it.
    /// </summary>
    public class AcsCommandResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public int ErrorCode { get; set; }

        public IDictionary<string, string> Payload { get; set; }
    }

    /// <summary>
    /// Internal, but sent as ICommandExecutionResponse. Its properties mirror AcsCommandResult, so
    /// the mapping needs no configuration.
    /// </summary>
    internal class CommandExecutionResponse : ICommandExecutionResponse
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int ErrorCode { get; set; }
        public IDictionary<string, string> Payload { get; set; }
    }
}
