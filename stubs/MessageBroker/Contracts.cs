// Stand-in for the maker's message contracts: the messages the service exchanges over the bus,
// with the members its consumers and publishers read or set.
using System;
using System.Collections.Generic;
using Ixdalin.MessageBroker.Contracts.Payloads;

namespace Ixdalin.MessageBroker.Contracts.RequestResponse
{
    public interface IUserContext
    {
        string UserName { get; }
        string WorkstationName { get; }
    }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.Commands
{
    public interface ICommandExecutionRequest
    {
        string DomainId { get; }
        string CommandTypeId { get; }
        string DeviceId { get; }
        IUserContext UserContext { get; }
        DateTimeOffset IssuedAt { get; }
        DateTimeOffset ExpireAfter { get; }
        IDictionary<string, string> Parameters { get; }
    }

    public interface IBulkCommandExecutionRequest
    {
        string DomainId { get; }
    }

    public interface ICommandExecutionResponse
    {
        bool Success { get; }
        string ErrorMessage { get; }
        int ErrorCode { get; }
        IDictionary<string, string> Payload { get; }
    }

    public interface IBulkCommandExecutionResponse
    {
        IEnumerable<ICommandExecutionResponse> Responses { get; }
    }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.Licenses
{
    public interface ILicenseRequest
    {
        IEnumerable<string> Keys { get; }
    }

    public interface ILicenseResponse
    {
        IList<LicenseResponse> LicenseValues { get; }
    }
}

namespace Ixdalin.MessageBroker.Contracts.Payloads
{
    public class LicenseResponse
    {
        public LicenseResponse(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }
    }
}

namespace Ixdalin.MessageBroker.Contracts.Commands.Versions
{
    public interface ISendVersionCommand
    {
    }
}

namespace Ixdalin.MessageBroker.Contracts.Facts.Versions
{
    public interface IVersionFact
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        bool IsApi { get; }
        string Version { get; }
        string ProductVersion { get; }
    }
}

namespace Ixdalin.Ace.Contracts
{
    public interface AcsEvent
    {
        Guid EventId { get; }
        string EventTypeId { get; }
        long Offset { get; }
        string DeviceId { get; }
        string CredentialHolderId { get; }
        string CredentialId { get; }
        DateTimeOffset CreationTime { get; }
        DateTimeOffset LoggedTime { get; }
        IDictionary<string, string> Properties { get; }
    }

    public interface LoggifierPublisherConnected
    {
        Guid EventId { get; }
        Guid ConversationId { get; }
        long StartOffset { get; }
    }

    public interface LoggifierPublisherDisconnected
    {
        Guid EventId { get; }
        Guid ConversationId { get; }
        long LastOffset { get; }
    }
}
