// Stand-in for the engine's database and its query library: the database is a JSON file (the
// Data Source of DatabaseOptions:ConnectionString, in the repo stubs/ace/ace-db.json) that each
// query reads afresh.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Hosting.Configuration;
using Ixdalin.Ace.Queries;
using Ixdalin.Ace.Queries.Models;
using Newtonsoft.Json;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IConnectionStringProvider
    {
        string GetConnectionString();
    }
}

namespace Ixdalin.Ace.Queries.Models
{
    public class AceDeviceQuery
    {
        public string DeviceId { get; set; }
        public IEnumerable<string> DivisionIds { get; set; }
    }

    public class DeviceQueryResult
    {
        public IList<AceDevice> Records { get; set; } = new List<AceDevice>();
    }

    public class AceDevice
    {
        [JsonProperty("properties")]
        private Dictionary<string, string> _properties = new Dictionary<string, string>();

        public string Id { get; set; }
        public string DivisionId { get; set; }
        public string Type { get; set; }
        public string ParentMac { get; set; }

        public IDictionary<string, string> GetProperties() => _properties;
    }

    public class AceWorkstationQuery
    {
        public string Name { get; set; }
    }

    public class AceWorkstation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DivisionId { get; set; }
    }

    public class DeviceInfo
    {
        public DeviceInfo(string deviceId, string divisionId)
        {
            DeviceId = deviceId;
            DivisionId = divisionId;
        }

        public string DeviceId { get; }
        public string DivisionId { get; }
    }
}

namespace Ixdalin.Ace.Queries
{
    public interface IDeviceQueries
    {
        Task<DeviceQueryResult> QueryAsync(AceDeviceQuery query);
    }

    public interface IWorkstationQueries
    {
        Task<IEnumerable<AceWorkstation>> QueryAsync(AceWorkstationQuery query);
    }

    public interface IPatrolReaderQueries
    {
        Task<DeviceInfo> GetDeviceAsync(string readerId);
    }

    public interface IEventTypeQueries
    {
    }

    public interface IDeviceTypeQueries
    {
    }

    public interface IAreaQueries
    {
    }

    public interface IThreatLevelQueries
    {
    }
}

namespace Ixdalin.Ace.Hosting.Queries
{
    public class ConnectionStringProvider : IConnectionStringProvider
    {
        private readonly DatabaseOptions _options;

        public ConnectionStringProvider(DatabaseOptions options)
        {
            _options = options;
        }

        public string GetConnectionString() => _options.ConnectionString;
    }

    internal class AceDatabase
    {
        public List<AceDevice> Devices { get; set; } = new List<AceDevice>();
        public List<AceWorkstation> Workstations { get; set; } = new List<AceWorkstation>();
        public List<PatrolReader> PatrolReaders { get; set; } = new List<PatrolReader>();

        public static async Task<AceDatabase> LoadAsync(IConnectionStringProvider provider)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = provider.GetConnectionString() };
            var path = (string)builder["Data Source"];
            return JsonConvert.DeserializeObject<AceDatabase>(await File.ReadAllTextAsync(path));
        }

        internal class PatrolReader
        {
            public string ReaderId { get; set; }
            public string DeviceId { get; set; }
            public string DivisionId { get; set; }
        }
    }

    public class DeviceQueries : IDeviceQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        public DeviceQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        public async Task<DeviceQueryResult> QueryAsync(AceDeviceQuery query)
        {
            var database = await AceDatabase.LoadAsync(_connectionStringProvider);
            return new DeviceQueryResult
            {
                Records = database.Devices
                    .Where(device => string.Equals(device.Id, query.DeviceId, StringComparison.OrdinalIgnoreCase))
                    .Where(device => query.DivisionIds == null || query.DivisionIds.Contains(device.DivisionId))
                    .ToList()
            };
        }
    }

    public class WorkstationQueries : IWorkstationQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        public WorkstationQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        public async Task<IEnumerable<AceWorkstation>> QueryAsync(AceWorkstationQuery query)
        {
            var database = await AceDatabase.LoadAsync(_connectionStringProvider);
            return database.Workstations.Where(ws => string.Equals(ws.Name, query.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    public class PatrolReaderQueries : IPatrolReaderQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        public PatrolReaderQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        public async Task<DeviceInfo> GetDeviceAsync(string readerId)
        {
            var database = await AceDatabase.LoadAsync(_connectionStringProvider);
            var reader = database.PatrolReaders.FirstOrDefault(r => r.ReaderId == readerId);
            return reader == null ? null : new DeviceInfo(reader.DeviceId, reader.DivisionId);
        }
    }

    public class EventTypeQueries : IEventTypeQueries
    {
    }

    public class DeviceTypeQueries : IDeviceTypeQueries
    {
    }

    public class AreaQueries : IAreaQueries
    {
    }

    public class ThreatLevelQueries : IThreatLevelQueries
    {
    }
}
