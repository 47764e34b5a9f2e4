/*
 * Turns a raw AceEvent into an AcsEvent whose properties are a copy of the event items plus
 * derived entries. TransformAsync resolves the device and adds the credential-holder,
 * access-request and device-name entries. It then merges the optional items and the device's
 * division id and renders the display text. Last, it strips empty values and fixed internal keys
 * and keys the result by log number. Only access requests query IDeviceQueries, to read the device
 * timeout. A lookup that fails logs a warning and falls back to a default instead of failing the
 * transform.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixdalin.Ace.Api.Extensions;
using Ixdalin.Ace.Api.Models.Events;
using Ixdalin.Ace.Queries;
using Ixdalin.Ace.Queries.Models;
using Ixdalin.Ace.Services.Framework.Events;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;


namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public class EventAdapter : IEventAdapter
    {
        private readonly ILogger<EventAdapter> _logger;
        private readonly IDeviceQueries _deviceQueries;
        private readonly IDeviceIdResolver _deviceIdResolver;

        /// <summary>
        /// Always stripped at the end: the raw telegram and the fmt template, which has already
        /// been rendered into DisplayText.
        /// </summary>
        private static readonly string[] FieldsToRemove = { EventConstants.TelegramField, EventConstants.DisplayTextFormatField };
        /// <summary>
        /// Matches placeholders such as &lt;persons.lastname&gt;: word characters with at most one
        /// dot and at least two characters in all, so &lt;x&gt; is not matched.
        /// </summary>
        private static readonly Regex TagsRegex = new Regex(@"\<\w+\.?\w+\>");
        private static readonly string MessageIdAccessRequest = ((int)PatrolMessageIds.ACCESS_REQUEST).ToString();

        public EventAdapter(ILogger<EventAdapter> logger, IDeviceQueries deviceQueries, IDeviceIdResolver deviceIdResolver) 
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _deviceQueries = deviceQueries ?? throw new ArgumentNullException(nameof(deviceQueries));
            _deviceIdResolver = deviceIdResolver ?? throw new ArgumentNullException(nameof(deviceIdResolver));
        }

        public async Task<AcsEvent> TransformAsync(AceEvent aceEvent)
        {
            if (aceEvent == null) throw new ArgumentNullException(nameof(aceEvent));

            // Awaited first because its DeviceId goes into the result and its DivisionId serves as
            // a fallback below.
            var device = await _deviceIdResolver.ResolveDeviceIdAsync(aceEvent);
            
            // A copy, so the adds and removes below leave aceEvent.Items untouched.
            var properties = aceEvent.Items.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Required properties
            AddCredentialHolderProperties(properties, aceEvent, out var personId, out var cardId);
            // These helpers use Dictionary.Add, which throws if an event item already has one of
            // their EventPropertiesKeys names.
            await AddAccessRequestPropertiesAsync(properties, aceEvent);
            AddDeviceProperties(properties, aceEvent);

            // Optional properties
            foreach (var item in aceEvent.OptionalItems)
            {
                // Existing keys win; an optional item never overwrites a regular or derived entry.
                if (!properties.ContainsKey(item.Key)) properties.Add(item.Key, item.Value);
            }

            // The resolved division id is only a fallback; a null or empty one is added here but
            // removed by the cleanup below.
            if (properties.All(x => x.Key != EventConstants.DeviceDivisionIdField))
            {
                properties.Add(EventConstants.DeviceDivisionIdField, device.DivisionId);
            }

            // Display text
            AddDisplayTextProperties(properties, aceEvent);
            // Runs after every add so derived values are filtered too: values that are null, empty
            // or exactly "!" are dropped, and removing an absent key does nothing.
            var fieldsToRemove = properties.Where(e => string.IsNullOrEmpty(e.Value) || e.Value == "!").Select(e => e.Key).ToList();
            fieldsToRemove.AddRange(FieldsToRemove);
            foreach (string field in fieldsToRemove) properties.Remove(field);

            // Build ACS key
            var messageId = aceEvent.MessageId;
            var logNumber = aceEvent.LogNumber;
            var creationTime = aceEvent.CreationTime;
            var logTime = aceEvent.LogTime;

            var offsetAsEventKey = logNumber.ToString(CultureInfo.InvariantCulture);

            // Passes logNumber - 1 (1041 for log 1042), the inverse of EventStream.Start, which
            // resumes reading at log number offset + 1.
            var acsEvent = new AcsEvent(offsetAsEventKey, logNumber - 1, messageId, 
                creationTime, logTime,
                device.DeviceId,
                personId, cardId, properties);

            return acsEvent;
        }

        /// <summary>
        /// Missing fields are skipped, so personId and cardId may come back null for the AcsEvent
        /// constructor.
        /// </summary>
        private static void AddCredentialHolderProperties(IDictionary<string, string> properties, AceEvent aceEvent, out string personId, out string cardId)
        {
            personId = aceEvent.GetKeyValue(EventConstants.PersonIdField);
            if (personId != null) properties.Add("EventPropertiesKeys.CredentialHolderId", personId);

            cardId = aceEvent.GetKeyValue(EventConstants.CardIdField);
            if (cardId != null) properties.Add("EventPropertiesKeys.CredentialId", cardId);

            var lastName = aceEvent.GetKeyValue(EventConstants.LastNameField);
            if (lastName != null) properties.Add("EventPropertiesKeys.LastName", lastName);

            var firstName = aceEvent.GetKeyValue(EventConstants.FirstNameField);
            if (firstName != null) properties.Add("EventPropertiesKeys.FirstName", firstName);
        }

        /// <summary>
        /// Uses the device display text, else the workstation name, else the host name; when none
        /// is present, no DeviceName entry is added.
        /// </summary>
        private static void AddDeviceProperties(IDictionary<string, string> properties, AceEvent aceEvent)
        {
            var deviceName = aceEvent.GetKeyValue(EventConstants.DeviceDisplayTextField);

            if (deviceName == null) deviceName = aceEvent.GetKeyValue(EventConstants.WorkstationNameField);

            if (deviceName == null) deviceName = aceEvent.GetKeyValue(EventConstants.HostNameField);

            if (deviceName != null) properties.Add("EventPropertiesKeys.DeviceName", deviceName);
        }

        private void AddDisplayTextProperties(IDictionary<string, string> properties, AceEvent aceEvent)
        {
            var fmt = aceEvent.GetKeyValue(EventConstants.DisplayTextFormatField);
            if (fmt != null)
            {
                var displayText = ReplaceTags(fmt, aceEvent);
                properties.Add("EventPropertiesKeys.DisplayText", displayText);
            }
        }

        private async Task AddAccessRequestPropertiesAsync(IDictionary<string, string> properties, AceEvent aceEvent)
        {
            // Only access requests get an ExpirationTime; other messages return before any query.
            if (aceEvent.MessageId != MessageIdAccessRequest) return;

            var expirationTime = await GetRequestTimeout(aceEvent);
            if (expirationTime == null)
            {
                _logger.LogWarning("Failed to get timeout for access request {logNo}, using default...", aceEvent.LogNumber);
                // Falls back to 33 seconds after CreationTime, serialized the same way as the
                // computed value.
                expirationTime = JsonConvert.SerializeObject(aceEvent.CreationTime.AddSeconds(33));
            }

            properties.Add("EventPropertiesKeys.ExpirationTime", expirationTime);
        }

        /// <summary>
        /// Reads the device's addtime property through IDeviceQueries, using the first record for
        /// the event's devices.id, and treats it as tenths of a second. For example, addtime 150
        /// gives CreationTime plus 15 seconds, returned as a JSON date string. Each missing or
        /// unparsable step logs a warning and returns null.
        /// </summary>
        private async Task<string> GetRequestTimeout(AceEvent aceEvent)
        {
            var deviceId = aceEvent.GetKeyValue(EventConstants.DeviceIdField);
            if (deviceId == null)
            {
                _logger.LogWarning("Access request {logNo} is missing device id", aceEvent.LogNumber);
                return null;
            }

            var query = new AceDeviceQuery { DeviceId = deviceId };
            var queryResult = await _deviceQueries.QueryAsync(query);
            var firstDevice = queryResult.Records.FirstOrDefault();
            if (firstDevice == null)
            {
                _logger.LogWarning("Could not resolve device {deviceId} for access request {logNo}", deviceId, aceEvent.LogNumber);
                return null;
            }

            var properties = firstDevice.GetProperties();
            if (!properties.TryGetValue("addtime", out var timeoutValue) || timeoutValue == null)
            {
                _logger.LogWarning("Failed to find device {deviceId} timeout parameter for access request {logNo}", deviceId, aceEvent.LogNumber);
                return null;
            }

            if (!int.TryParse(timeoutValue, out var timeout))
            {
                _logger.LogWarning("Failed to parse device {deviceId} timeout value for access request {logNo}", deviceId, aceEvent.LogNumber);
                return null;
            }

            var expirationTime = timeout * 0.1;
            var eventTimeExpired = aceEvent.CreationTime.AddSeconds(expirationTime);

            var result = JsonConvert.SerializeObject(eventTimeExpired);
            return result;
        }

        /// <summary>
        /// Replaces each matched tag with the event value for its lowercased name, so
        /// &lt;Persons.LastName&gt; reads persons.lastname. String.Replace swaps every copy of the
        /// tag at once, and the search resumes right after the inserted value. An unresolved tag is
        /// logged, left in place and stepped over.
        /// </summary>
        private string ReplaceTags(string inputText, AceEvent aceEvent)
        {
            var resultText = inputText;
            int startIndex = 0;
            while (true)
            {
                Match matchedTag = TagsRegex.Match(resultText, startIndex);
                if (!matchedTag.Success) break;

                string originalTag = resultText.Substring(matchedTag.Index, matchedTag.Length);
                string tagWithoutFrame = resultText.Substring(matchedTag.Index + 1, matchedTag.Length - 2).ToLower();
                string tagValue = aceEvent.GetKeyValue(tagWithoutFrame);
                if (tagValue != null)
                {
                    resultText = resultText.Replace(originalTag, tagValue);
                    startIndex = matchedTag.Index + tagValue.Length;
                }
                else
                {
                    _logger.LogWarning("Could not replace placeholder '{tag}' in event '{logNo}'", originalTag, aceEvent.LogNumber);
                    startIndex = matchedTag.Index + matchedTag.Length;
                }
            }

            return resultText;
        }
    }
}
