/*
 * Keeps the last published event offset in memory and stores it as a string value under a fixed
 * registry key through RegistryHelper. Loading falls back to -1 when the stored text does not
 * parse as a number, or on any error. UpdateEventOffset writes at most once per five minutes and
 * PersistEventOffset writes at once; write errors are only logged.
 */
using System;
using System.Globalization;
using Ixdalin.Ace.Hosting.Common;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Services.Loggifier.Persistence
{
    public class RegistryEventOffsetStore : IEventOffsetStore
    {
        private const string RegistryKeyName = @"SOFTWARE\Micos\SPS\DEFAULT\Access API";
        private const string RegistryValueName = @"LastEventOffset";

        private readonly ILogger<RegistryEventOffsetStore> _logger;
        /// <summary>
        /// Starts at construction time and moves only after a successful write, so the first
        /// periodic write comes after five minutes and a failed write is retried on the next
        /// update.
        /// </summary>
        private DateTime _lastSaved = DateTime.UtcNow;

        public RegistryEventOffsetStore(ILogger<RegistryEventOffsetStore> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            LastEventOffset = Load();
        }

        public long LastEventOffset { get; private set; }

        public void UpdateEventOffset(long offset)
        {
            LastEventOffset = offset;

            var elapsedSinceLastSave = DateTime.UtcNow - _lastSaved;
            // Example: with the last save 6 minutes ago, UpdateEventOffset(100) writes "100"; one
            // minute later, UpdateEventOffset(101) changes only the value in memory.
            if (elapsedSinceLastSave.TotalMinutes > 5)
            {
                Save(offset);
            }
        }

        public void PersistEventOffset()
        {
            Save(LastEventOffset);
        }

        private long Load()
        {
            _logger.LogDebug("Loading event offset from registry {0} {1}", RegistryKeyName, RegistryValueName);

            try
            {
                var success = TryLoadLongKeyValue(RegistryKeyName, RegistryValueName, out var offset);
                // Unlike the file store, a parsed value below -1 is returned as it is.
                if (!success)
                {
                    _logger.LogInformation("No event offset found in registry");
                    return -1;
                }

                _logger.LogDebug("Loaded event offset {0} from registry", offset);
                return offset;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to load persisted event offset.");
                return -1;
            }
        }

        private void Save(long offset)
        {
            _logger.LogDebug("Storing offset {0} to registry {1} {2}", offset, RegistryKeyName, RegistryValueName);

            try
            {
                // Invariant culture writes plain digits with a leading minus sign, for example -1
                // as "-1", whatever the machine's locale.
                var value = offset.ToString(CultureInfo.InvariantCulture);
                RegistryHelper.SetKeyValue(RegistryKeyName, RegistryValueName, value);

                _lastSaved = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to save event offset.");
            }
        }

        private static bool TryLoadLongKeyValue(string keyName, string valueName, out long offset)
        {
            var raw = RegistryHelper.LoadKeyValue(keyName, valueName);
            // A parse failure, including null text, returns false, and the caller then uses -1.
            return long.TryParse(raw, out offset);
        }
    }
}
