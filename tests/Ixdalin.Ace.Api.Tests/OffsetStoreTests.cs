/*
 * Tests the stores that remember the last processed event offset: FileEventOffsetStore, kept in a
 * JSON file, and RegistryEventOffsetStore. A store with no valid stored value reports -1. A value
 * set with UpdateEventOffset and written with PersistEventOffset must be read back by a new
 * instance of the same store.
 */
using System;
using System.IO;
using Ixdalin.Ace.Api.Services.Loggifier;
using Ixdalin.Ace.Api.Services.Loggifier.Persistence;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixdalin.Ace.Api.Tests
{
    public class OffsetStoreTests
    {
        /// <summary>
        /// Each test gets its own temp folder, but the "store" subfolder is not created here, so
        /// persisting to this path relies on the store creating it.
        /// </summary>
        private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("offset-").FullName, "store", "offset.json");

        private FileEventOffsetStore FileStore(string path = null) => new FileEventOffsetStore(NullLogger<FileEventOffsetStore>.Instance, path ?? _path);

        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        [InlineData("{\"Offset\":-5}")]
        public void A_missing_or_bad_file_gives_minus_1(string content)
        {
            // null means no file at all; otherwise the file holds text that is not JSON, or a
            // negative offset, and each case must read as -1.
            if (content != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, content);
            }

            Assert.Equal(-1, FileStore().LastEventOffset);
        }

        [Fact]
        public void A_persisted_offset_is_read_back_by_the_next_store()
        {
            // Removes any registry.json left in the test output folder so the registry store
            // starts from -1.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "registry.json"));
            // A bare file name is kept in the working folder.
            var bareName = $"offset-{Guid.NewGuid()}.json";
            IEventOffsetStore[] stores = { FileStore(), FileStore(bareName), new RegistryEventOffsetStore(NullLogger<RegistryEventOffsetStore>.Instance) };

            foreach (var store in stores)
            {
                Assert.Equal(-1, store.LastEventOffset);
                store.UpdateEventOffset(41);
                store.PersistEventOffset();
            }

            // New instances read what the loop persisted, so the value survives beyond the object
            // that wrote it.
            Assert.Equal(41, FileStore().LastEventOffset);
            Assert.Equal(41, FileStore(bareName).LastEventOffset);
            // The bare-named file sits in the working folder, not in a temp folder, so it is
            // removed by hand.
            File.Delete(bareName);
            Assert.Equal(41, new RegistryEventOffsetStore(NullLogger<RegistryEventOffsetStore>.Instance).LastEventOffset);
        }
    }
}
