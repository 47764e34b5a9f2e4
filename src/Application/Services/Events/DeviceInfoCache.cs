/*
 * Keeps the latest DeviceInfo for each device id in a dictionary, and every read and write is
 * taken under one static lock that all instances share. Null or empty ids read as misses and null
 * entries are ignored. An Update for an id that is already present overwrites the entry.
 */
using System.Collections.Generic;
using Ixdalin.Ace.Queries.Models;

namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public sealed class DeviceInfoCache : IDeviceInfoCache
    {
        private static readonly object Lock = new object();

        private readonly Dictionary<string, DeviceInfo> _cache;

        public DeviceInfoCache()
        {
            _cache = new Dictionary<string, DeviceInfo>();
        }

        public DeviceInfo Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            
            lock (Lock)
            {
                return _cache.TryGetValue(id, out var info) ? info : null;
            }
        }

        public void Update(DeviceInfo info)
        {
            if (info == null) return;
            
            lock (Lock)
            {
                _cache[info.DeviceId] = info;
            }
        }
    }
}
