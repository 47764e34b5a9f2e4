/*
 * Wraps a license lookup in an in-memory cache whose lifetime comes from AceApiOptions. GetOrFetch
 * returns the cached value for a key, or it calls the supplied fetch delegate and stores the
 * result with a lifetime counted from the moment it is stored.
 */
using System;
using Ixdalin.Ace.Api.Configuration;
using Ixdalin.Ace.Api.Models.Licenses;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Application.Services.Licenses
{
    /// <summary>
    /// Because ACE becomes unstable with a lot of License requests, we are caching the license values for x seconds.
    /// In this way, we are not overloading the client ACE
    /// </summary>
    public class LicenseCache : ILicenseCache
    {
        private readonly IMemoryCache _memoryCache;
        private readonly ILogger<LicenseCache> _logger;
        private readonly object _sync = new object();
        private readonly int _cacheExpirationSeconds;

        public LicenseCache(IMemoryCache memoryCache, AceApiOptions options, ILogger<LicenseCache> logger)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            
            _memoryCache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _cacheExpirationSeconds = options.LicenseCacheExpirationSeconds;
        }

        public LicenseValue GetOrFetch(string key, Func<string, LicenseValue> fetchValue)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (fetchValue == null) throw new ArgumentNullException(nameof(fetchValue));

            // A lifetime of zero turns caching off: every call goes straight to the delegate, and
            // nothing is stored or locked.
            if (_cacheExpirationSeconds == 0) return fetchValue(key);
            
            // The fetch runs inside the lock, so concurrent misses for one key trigger a single
            // fetch, but requests for different keys also wait on each other.
            lock (_sync)
            {
                _logger.LogTrace("Request license value for key \"{Key}\" from cache", key);
                
                // The prefix keeps these entries apart from other entries in the same
                // IMemoryCache; for example, key IsFoo is stored as LicenseCacheKey_IsFoo.
                var cacheKey = $"LicenseCacheKey_{key}";

                if (!_memoryCache.TryGetValue(cacheKey, out LicenseValue result))
                {
                    _logger.LogTrace("License value for key \"{Key}\" not found or expired in cache", key);

                    result = fetchValue(key);
                    // With the TimeSpan overload the entry expires that many seconds after it is
                    // stored, whether or not it is read in between. The default is 60 seconds.
                    _memoryCache.Set(cacheKey, result, TimeSpan.FromSeconds(_cacheExpirationSeconds));
                }

                return result;                
            }
        }
    }
}
