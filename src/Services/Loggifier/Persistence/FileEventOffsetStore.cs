/*
 * Keeps the last published event offset in memory and writes it as a small JSON file at the given
 * path. The constructor loads it, falling back to -1 when the file is missing or unreadable or
 * holds a value below -1. UpdateEventOffset writes at most once per five minutes, while
 * PersistEventOffset writes at once; write errors are only logged.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Ixdalin.Ace.Api.Services.Loggifier.Persistence
{
    public class FileEventOffsetStore : IEventOffsetStore
    {
        private readonly ILogger<FileEventOffsetStore> _logger;
        private readonly string _path;
        /// <summary>
        /// Starts at construction time, so the first periodic write comes only after five minutes;
        /// it moves only on a successful write, so after a failed write the next update tries
        /// again.
        /// </summary>
        private DateTime _lastSaved = DateTime.UtcNow;

        public FileEventOffsetStore(ILogger<FileEventOffsetStore> logger, string path)
        {
            _logger = logger;
            _path = path;

            LastEventOffset = Load();
        }

        public long LastEventOffset { get; private set; }

        public void UpdateEventOffset(long offset)
        {
            LastEventOffset = offset;

            var elapsedSinceLastSave = DateTime.UtcNow - _lastSaved;
            // Example: updates 2 and 4 minutes after the last save stay in memory, and one at 5.5
            // minutes writes. Offsets are taken as given, even when lower than the current one.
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
            _logger.LogDebug("Loading event offset from file {Path}", _path);

            try
            {
                if (!File.Exists(_path))
                {
                    _logger.LogWarning("Event offset file does not exist, defaulting to -1 (current)");
                    return -1;
                }

                var json = File.ReadAllText(_path);
                var content = JsonConvert.DeserializeObject<OffsetFileContent>(json);
                if (content == null)
                {
                    _logger.LogWarning("Failed to deserialize file, defaulting to -1 (current)");
                    return -1;
                }

                // -1 counts as valid, and anything lower is rejected.
                if (content.Offset < -1)
                {
                    _logger.LogWarning("Bad offset: {Offset}, defaulting to -1 (current)", content.Offset);
                    return -1;
                }
                
                _logger.LogInformation("Loaded event offset: {Offset}", content.Offset);
                return content.Offset;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to load persisted event offset.");
                return -1;
            }
        }

        private void Save(long offset)
        {
            try
            {
                // The full path gives a bare file name its folder, the working folder.
                var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
                if (directory == null)
                {
                    _logger.LogError("Failed to find parent folder for path {Path}", _path);
                    return;
                }

                // Creates any missing parent folders and does nothing when they already exist.
                Directory.CreateDirectory(directory);

                var content = new OffsetFileContent { Offset = offset };
                var json = JsonConvert.SerializeObject(content);
                File.WriteAllText(_path, json);

                _lastSaved = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to save event offset: {Offset}", offset);
            }
        }

        internal class OffsetFileContent
        {
            public long Offset { get; set; }
        }
    }
}
