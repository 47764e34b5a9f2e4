/*
 * Names the keys that events carry and that the adapter reads, and defines the contracts for
 * per-client event streams and their registry. Each key joins a table prefix to a field name, so
 * every division id key ends in clientid: DevicesPrefix plus ClientIdFieldPostfix gives
 * devices.clientid.
 */
using System;

namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public static class EventConstants
    {
        public const string DisplayTextFormatField = "fmt";
        public const string ClientIdFieldPostfix = "clientid";
        public const string CardsPrefix = "cards.";
        public const string CardIdField = CardsPrefix + "cardid";
        public const string CardDivisionIdField = CardsPrefix + ClientIdFieldPostfix;
        public const string PersonsPrefix = "persons.";
        public const string PersonIdField = PersonsPrefix + "persid";
        public const string LastNameField = PersonsPrefix + "lastname";
        public const string FirstNameField = PersonsPrefix + "firstname";
        public const string PersonDivisionIdField = PersonsPrefix + ClientIdFieldPostfix;
        public const string DevicesPrefix = "devices.";
        public const string DeviceIdField = DevicesPrefix + "id";
        public const string DeviceDisplayTextField = DevicesPrefix + "displaytext";
        public const string WorkstationNameField = "ws";
        public const string HostNameField = "host";
        public const string DeviceDivisionIdField = DevicesPrefix + ClientIdFieldPostfix;
        public const string AreasPrefix = "areas.";
        public const string AreaDivisionIdField = AreasPrefix + ClientIdFieldPostfix;
        public const string UsersPrefix = "users.";
        public const string UserDivisionIdField = UsersPrefix + ClientIdFieldPostfix;
        public const string WorkstationsPrefix = "workstations.";
        public const string WorkstationDivisionIdField = WorkstationsPrefix + ClientIdFieldPostfix;
        public const string CompaniesPrefix = "companies.";
        public const string CompanyDivisionIdField = CompaniesPrefix + ClientIdFieldPostfix;
        public const string TelegramField = "telegram";
        public const string PatrolReaderField = "reader";
        public const string MacDeviceIdField = "macdevid";
    }

    public interface IEventStream : IDisposable
    {
        string ClientId { get; }
        /// <summary>
        /// In EventStream, an offset of -1 reads from log number 0, and any other offset resumes at
        /// offset + 1.
        /// </summary>
        void Start(long startOffset);
        void Stop();
    }

    public interface IEventStreamFactory
    {
        /// <summary>
        /// onEvent receives each raw event; in EventStream, onStopped gets true when the stream
        /// stops and false on an unexpected terminate.
        /// </summary>
        IEventStream CreateEventStream(string clientId,
            Action<Ixdalin.Ace.Services.Framework.Events.AceEvent> onEvent, Action<bool> onStopped);
    }

    /// <summary>
    /// Holds at most one stream per ClientId; removing returns the stream, or null if none is held.
    /// </summary>
    public interface IEventStreamRepository
    {
        void AddEventStream(IEventStream eventStream);
        IEventStream RemoveEventStream(string clientId);
    }
}
