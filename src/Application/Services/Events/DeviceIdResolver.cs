/*
 * Maps an incoming ACE event to a DeviceInfo that holds a device id and a division id.
 * ResolveDeviceIdAsync tries the event's fields in a fixed order: device id, MAC device id,
 * workstation name, patrol reader, and finally a fixed default device id. Lookups by id or name
 * check the shared IDeviceInfoCache first and fall back to the query services. Resolved entries
 * are written back to the cache.
 */
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.Ace.Api.Extensions;
using Ixdalin.Ace.Queries;
using Ixdalin.Ace.Queries.Models;
using Ixdalin.Ace.Services.Framework.Events;

namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public class DeviceIdResolver : IDeviceIdResolver
    {
        private readonly IPatrolReaderQueries _patrolReaderQueries;
        private readonly IDeviceQueries _deviceQueries;
        private readonly IWorkstationQueries _wsQueries;
        private readonly IDeviceInfoCache _cache;

        public DeviceIdResolver(IPatrolReaderQueries patrolReaderQueries, IDeviceQueries deviceQueries, IWorkstationQueries wsQueries, IDeviceInfoCache deviceInfoCache)
        {
            _patrolReaderQueries = patrolReaderQueries;
            _deviceQueries = deviceQueries;
            _wsQueries = wsQueries;
            _cache = deviceInfoCache;
        }

        public async Task<DeviceInfo> ResolveDeviceIdAsync(AceEvent aceEvent)
        {
            // A null event resolves straight to the fixed default device, which is the same result
            // as an event in which no field matches.
            if (aceEvent == null)
            {
                return await GetDevice("FF00003300000001");
            }

            var device = aceEvent.GetKeyValue(EventConstants.DeviceIdField);
            var divisionId = aceEvent.GetKeyValue(EventConstants.DeviceDivisionIdField);

            if (!string.IsNullOrEmpty(device))
            {                
                // When the event carries both ids, they are taken as they are and cached without a
                // query, so later events that carry only this device id are answered from the
                // cache.
                if (!string.IsNullOrEmpty(divisionId)) 
                {
                    return UpdateCache(new DeviceInfo(device, divisionId));
                }                

                return await GetDevice(device);
            }

            var macDevice = aceEvent.GetKeyValue(EventConstants.MacDeviceIdField);
            if (!string.IsNullOrEmpty(macDevice))
            {
                var info = await GetDevice(macDevice);
                if (info != null) return info;
            }

            var workstation = aceEvent.GetKeyValue(EventConstants.WorkstationNameField);
            if (!string.IsNullOrEmpty(workstation))
            {
                var ws = await GetWorkstationByName(workstation);
                if (ws != null)
                {
                    return new DeviceInfo(ws.DeviceId, ws.DivisionId);
                }
            }

            var readerId = aceEvent.GetKeyValue(EventConstants.PatrolReaderField);
            if (!string.IsNullOrEmpty(readerId))
            {
                // Reader lookups skip the cache read and always go to the query service, but a
                // device that is found is still cached under its device id.
                var readerDevice = await _patrolReaderQueries.GetDeviceAsync(readerId);
                if (readerDevice != null)
                {
                    return UpdateCache(readerDevice);
                }
            }

            return await GetDevice("FF00003300000001");
        }

        /// <summary>
        /// Never returns null. An id that neither the cache nor the query service knows comes back
        /// paired with the fixed division id below, and that pairing is not cached, so the next
        /// call for the same id queries again.
        /// </summary>
        private async Task<DeviceInfo> GetDevice(string deviceId)
        {
            var info = _cache.Get(deviceId);
            if (info != null)
            {
                return info;
            }
            
            var deviceQuery = new AceDeviceQuery {DeviceId = deviceId};
            var device = (await _deviceQueries.QueryAsync(deviceQuery)).Records?.FirstOrDefault();            
            return device != null ? UpdateCache(new DeviceInfo(device.Id, device.DivisionId)) : new DeviceInfo(deviceId, "FF0000D300000002");
        }
        
        private async Task<DeviceInfo> GetWorkstationByName(string wsName)
        {            
            var info = _cache.Get(wsName);
            if (info != null)
            {
                return info;
            }
            
            var query = new AceWorkstationQuery {Name = wsName};
            var ws = (await _wsQueries.QueryAsync(query))?.FirstOrDefault();
            // Yields null when no workstation has this name, which lets the resolver move on to
            // the patrol reader field.
            return ws != null ? UpdateCache(new DeviceInfo(ws.Id, ws.DivisionId)) : null;
        }

        private DeviceInfo UpdateCache(DeviceInfo info)
        {
            _cache.Update(info);
            return info;
        }        
    }
}
