using System.Linq;
using Ixdalin.Ace.Api.Application.Services.Licenses;
using Ixdalin.Ace.Api.Configuration;
using Ixdalin.Ace.Api.Models.Licenses;
using Ixdalin.Ace.LicClient.Framework;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixdalin.Ace.Api.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// The lifetime in seconds comes from AceApiOptions; the tests use 0 for no caching and 60
        /// for caching.
        /// </summary>
        private static LicenseCache Cache(int expirationSeconds) =>
            new LicenseCache(new MemoryCache(new MemoryCacheOptions()), new AceApiOptions { LicenseCacheExpirationSeconds = expirationSeconds },
                NullLogger<LicenseCache>.Instance);

        [Fact]
        public void Is_keys_are_read_as_booleans_others_as_longs_and_refused_or_empty_keys_dropped()
        {
            var client = new FakeLicenseClient();
            var service = new LicenseRequestService(client, Cache(0));

            // Expected result: keys starting with "Is" in either case become booleans ("IsVideo"
            // and "isAudio" give True), and "MaxDoors" becomes the long 42. The refused key, the
            // empty key and null give no entry, and the input order is kept.
            var values = service.GetKeyValues(new[] { "IsVideo", "isAudio", "MaxDoors", "IsRefused", "", null });

            // The service is expected to call Initialize on the client as part of GetKeyValues.
            Assert.True(client.IsInitialized);
            Assert.Equal(new[] { "IsVideo=True", "isAudio=True", "MaxDoors=42" }, values.Select(v => v.Key + "=" + v.Value));
        }

        [Fact]
        public void Expiration_0_turns_caching_off()
        {
            var cache = Cache(0);
            var fetches = 0;

            cache.GetOrFetch("MaxDoors", key => new LicenseValue(key, (++fetches).ToString()));
            // With expiration 0 the second call fetches again, so the counter reaches 2 and the
            // returned value is "2".
            var second = cache.GetOrFetch("MaxDoors", key => new LicenseValue(key, (++fetches).ToString()));

            Assert.Equal("2", second.Value);
        }

        [Fact]
        public void A_cached_key_is_not_fetched_again()
        {
            var cache = Cache(60);
            var fetches = 0;

            cache.GetOrFetch("MaxDoors", key => new LicenseValue(key, (++fetches).ToString()));
            // With 60 seconds the second call returns the value stored by the first, so the
            // delegate runs once and the value is "1".
            var second = cache.GetOrFetch("MaxDoors", key => new LicenseValue(key, (++fetches).ToString()));

            Assert.Equal("1", second.Value);
            Assert.Equal(1, fetches);
        }

        /// <summary>
        /// Bool answers depend only on the key being "IsRefused"; long answers never fail.
        /// </summary>
        private class FakeLicenseClient : ILicenseClient
        {
            public bool IsInitialized { get; private set; }

            public void Initialize() => IsInitialized = true;

            public LicenseResult<bool> GetKeyBoolValue(string key) => key == "IsRefused"
                ? new LicenseResult<bool> { Success = false }
                : new LicenseResult<bool> { Success = true, Result = new LicenseKeyValue<bool> { Key = key, Value = true } };

            public LicenseResult<long> GetKeyLongValue(string key) =>
                new LicenseResult<long> { Success = true, Result = new LicenseKeyValue<long> { Key = key, Value = 42 } };
        }
    }
}
