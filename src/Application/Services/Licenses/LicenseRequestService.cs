/*
 * Answers license queries by reading key values from the ACE license client through ILicenseCache.
 * GetKeyValues drops null or empty keys and resolves each remaining key through the cache. The
 * cache's fetch delegate picks the boolean or the long client call by the key's prefix, and keys
 * whose lookup failed are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Ace.Api.Application.Services.Licenses;
using Ixdalin.Ace.Api.Models.Licenses;
using Ixdalin.Ace.LicClient.Framework;

namespace Ixdalin.Ace.Api.Application.Services.Licenses
{
    public class LicenseRequestService : ILicenseRequestService
    {
        private readonly ILicenseClient _licenseClient;
        private readonly ILicenseCache _licenseCache;

        public LicenseRequestService(ILicenseClient licenseClient, ILicenseCache licenseCache)
        {
            _licenseClient = licenseClient ?? throw new ArgumentNullException(nameof(licenseClient));
            _licenseCache = licenseCache ?? throw new ArgumentNullException(nameof(licenseCache));

            // Initialization happens here, at construction, so the client is ready before any
            // GetKeyValues call.
            if (!_licenseClient.IsInitialized)
            {
                _licenseClient.Initialize();
            }
        }
        
        /// <summary>
        /// Retrieves a key/value dictionary from ACE using the provided list of keys. 
        /// <para/>Currently, only handles the following key types:
        /// <para/> - Value starts with "Is": boolean result
        /// <para/> - Other: long result
        /// </summary>
        /// <param name="keys">The list of keys to request</param>
        /// <returns>A key/value dictionary with the result</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public IList<LicenseValue> GetKeyValues(IEnumerable<string> keys)
        {
            if (keys == null)
                throw new ArgumentNullException(nameof(keys));

            // ToList runs the whole pipeline at once, so a client exception surfaces from this
            // call rather than later, during enumeration.
            return keys.Where(x => !string.IsNullOrEmpty(x))
                                .Select(GetKeyValue)
                                .Where(x => x != null)
                                .ToList();
        }

        private LicenseValue GetKeyValue(string key)
        {
            return _licenseCache.GetOrFetch(key, licenseKey =>
            {
                // The prefix test ignores case, so isEnabled and IsEnabled both take the boolean
                // call, while a key such as MaxDoors takes the long call.
                if (licenseKey.StartsWith("Is", StringComparison.InvariantCultureIgnoreCase))
                {
                    var boolResult = _licenseClient.GetKeyBoolValue(licenseKey);

                    // A missing response, a missing result or an unsuccessful flag yields null,
                    // which GetKeyValues filters out.
                    if (boolResult?.Result == null || !boolResult.Success)
                        return null;

                    // The returned key is the one the client reports, and a boolean value renders
                    // as True or False.
                    return new LicenseValue(boolResult.Result.Key, boolResult.Result.Value.ToString());
                }

                var longResult = _licenseClient.GetKeyLongValue(licenseKey);

                if (longResult?.Result == null || !longResult.Success)
                    return null;

                return new LicenseValue(longResult.Result.Key, longResult.Result.Value.ToString());
            });
        }
    }
}
