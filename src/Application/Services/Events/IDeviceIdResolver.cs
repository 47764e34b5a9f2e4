/*
 * Contracts for mapping an event to its device's DeviceInfo, which EventAdapter uses for device
 * and division ids, and for storing DeviceInfo by id.
 */
using System.Threading.Tasks;

using Ixdalin.Ace.Queries.Models;

using Ixdalin.Ace.Services.Framework.Events;


namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public interface IDeviceIdResolver
    {
        Task<DeviceInfo> ResolveDeviceIdAsync(AceEvent aceEvent);
    }

    public interface IDeviceInfoCache
    {
        DeviceInfo Get(string id);
        void Update(DeviceInfo info);
    }
}
