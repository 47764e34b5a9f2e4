using System;
using System.Collections.Generic;

namespace Ixdalin.Ace.Api.Models.Events
{
    /// <summary>
    /// The parameterless constructor and public setters let the event be built without the checks
    /// below, so they hold only when the checked constructor is used.
    /// </summary>
    public class AcsEvent
    {
        public AcsEvent()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="AcsEvent"/> class.
        /// </summary>
        /// <param name="id">The event identifier.</param>
        /// <param name="offset">The event offset.</param>
        /// <param name="eventTypeId">The event type identifier.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="loggedTime">The logged time.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="credentialHolderId">The credential holder identifier.</param>
        /// <param name="credentialId">The credential identifier.</param>
        /// <param name="properties">Optional event properties.</param>
        /// <exception cref="System.ArgumentNullException">
        ///     Thrown when <paramref name="id"/> or <paramref name="eventTypeId"/> are <c>null</c> or empty.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        ///     Thrown when <paramref name="offset"/> is not greater than or equal to 0.
        /// </exception>
        public AcsEvent(string id, long offset, string eventTypeId, DateTimeOffset creationTime, DateTimeOffset loggedTime, string deviceId, string credentialHolderId,
            string credentialId,
            IDictionary<string, string> properties = null)
        {
            // Empty ids are rejected here as well, but ArgumentNullException is thrown for them.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            // Zero is a valid offset; only negative values are rejected.
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            if (string.IsNullOrEmpty(eventTypeId))
            {
                throw new ArgumentNullException(nameof(eventTypeId));
            }

            Id = id;
            Offset = offset;
            EventTypeId = eventTypeId;
            CreationTime = creationTime;
            LoggedTime = loggedTime;
            DeviceId = deviceId;
            CredentialHolderId = credentialHolderId;
            CredentialId = credentialId;
            // Missing properties become an empty dictionary, so a constructed event never has null
            // Properties.
            Properties = properties ?? new Dictionary<string, string>();
        }

        /// <summary>
        ///     Gets the event identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        ///     Gets the event type identifier.
        /// </summary>
        public string EventTypeId { get; set; }

        /// <summary>
        ///     Gets the event offset.
        /// </summary>
        public long Offset { get; set; }

        /// <summary>
        ///     Gets the device identifier.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        ///     Gets the credential holder identifier.
        /// </summary>
        public string CredentialHolderId { get; set; }

        /// <summary>
        ///     Gets the credential identifier.
        /// </summary>
        public string CredentialId { get; set; }

        /// <summary>
        ///     Gets the creation time.
        /// </summary>
        public DateTimeOffset CreationTime { get; set; }

        /// <summary>
        ///     Gets the logged time.
        /// </summary>
        public DateTimeOffset LoggedTime { get; set; }

        /// <summary>
        ///     Gets the event properties.
        /// </summary>
        public IDictionary<string, string> Properties { get; set; }
    }
}
