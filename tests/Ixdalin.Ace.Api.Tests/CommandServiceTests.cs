/*
 * Unit tests for CommandService, run in process against fakes. FakeDeviceQueries answers device
 * lookups from a list, and FakeProxyFactory hands out one FakeProxy while recording the options it
 * was asked with. Each test builds a command context and lets the service look up the device,
 * choose the controller to open a proxy on and run the command. It then checks both the
 * AcsCommandResult and what the fakes recorded. xUnit makes a new class instance per test, so the
 * seeded devices and the fakes start fresh each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.Ace.Api.Models;
using Ixdalin.Ace.Api.Services.Commands;
using Ixdalin.Ace.Commands;
using Ixdalin.Ace.Queries;
using Ixdalin.Ace.Queries.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixdalin.Ace.Api.Tests
{
    public class CommandServiceTests
    {
        private readonly FakeDeviceQueries _devices = new FakeDeviceQueries();
        private readonly FakeProxyFactory _factory = new FakeProxyFactory();

        /// <summary>
        /// Seeds a controller MAC1, a door DOOR1 under it and a door ORPHAN with no ParentMac.
        /// </summary>
        public CommandServiceTests()
        {
            _devices.Records.Add(new AceDevice { Id = "MAC1", Type = "MAC" });
            _devices.Records.Add(new AceDevice { Id = "DOOR1", Type = "DOOR", ParentMac = "MAC1" });
            _devices.Records.Add(new AceDevice { Id = "ORPHAN", Type = "DOOR" });
        }

        private Task<AcsCommandResult> ExecuteAsync(string commandTypeId, string deviceId)
        {
            // A new service for each call, sharing the test's fakes, so a test can set those fakes
            // up before it executes.
            var service = new CommandService(NullLogger<CommandService>.Instance, _factory, _devices);
            var context = new AcsCommandContext(commandTypeId, deviceId, "operator", "FRONTDESK", DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow.AddMinutes(1), new Dictionary<string, string>());
            return service.ExecuteCommandAsync(context);
        }

        [Theory]
        [InlineData("EnableManualModeDoor", "EnableManualMode")]
        [InlineData("DisableManualModeDoor", "DisableManualMode")]
        [InlineData("ReaderRestoreConfiguration", "RestoreConfiguration")]
        [InlineData("DoorRestoreConfiguration", "RestoreConfiguration")]
        [InlineData("OpenDoor", "OpenDoor")]
        public async Task Door_and_reader_command_ids_fold_onto_the_controller_command(string requested, string sent)
        {
            var result = await ExecuteAsync(requested, "DOOR1");

            Assert.True(result.Success);
            // The fake proxy records the id it was given and echoes it in the payload, so both
            // checks see the id after folding; for example, DoorRestoreConfiguration arrives as
            // RestoreConfiguration.
            Assert.Equal(sent, _factory.Proxy.CommandTypeId);
            Assert.Equal(sent, result.Payload["CommandTypeId"]);
        }

        [Theory]
        [InlineData("MAC1", "MAC1")]
        [InlineData("DOOR1", "MAC1")]
        [InlineData("ORPHAN", null)]
        [InlineData("UNKNOWN", null)]
        public async Task The_proxy_is_opened_on_the_device_itself_when_a_controller_else_on_its_parent(string deviceId, string macId)
        {
            var result = await ExecuteAsync("OpenDoor", deviceId);

            // Options stays null when the factory was never called. So for ORPHAN (no parent) and
            // UNKNOWN (no record) the service answers 500 without opening a proxy, while DOOR1
            // opens on its parent MAC1.
            Assert.Equal(macId, _factory.Options?.MacId);
            Assert.Equal(macId != null, result.Success);
            Assert.Equal(macId != null ? 0 : 500, result.ErrorCode);
        }

        [Fact]
        public async Task A_failing_proxy_creation_is_answered_with_500()
        {
            _factory.Fail = true;

            var result = await ExecuteAsync("OpenDoor", "DOOR1");

            Assert.Equal(500, result.ErrorCode);
            Assert.Equal("Failed to create command proxy.", result.ErrorMessage);
        }

        [Fact]
        public async Task A_null_proxy_result_becomes_500_and_the_proxy_is_disposed()
        {
            // Makes the proxy's Execute return null; the service must still dispose the proxy and
            // answer 500 with an empty payload.
            _factory.Proxy.Result = null;

            var result = await ExecuteAsync("OpenDoor", "DOOR1");

            Assert.False(result.Success);
            Assert.Equal(500, result.ErrorCode);
            Assert.Empty(result.Payload);
            Assert.True(_factory.Proxy.Disposed);
        }

        private class FakeDeviceQueries : IDeviceQueries
        {
            public List<AceDevice> Records { get; } = new List<AceDevice>();

            /// <summary>
            /// Exact match on DeviceId; an unknown id yields an empty Records list, not null.
            /// </summary>
            public Task<DeviceQueryResult> QueryAsync(AceDeviceQuery query) =>
                Task.FromResult(new DeviceQueryResult { Records = Records.Where(d => d.Id == query.DeviceId).ToList() });
        }

        private class FakeProxyFactory : ICommandProxyFactory
        {
            public bool Fail { get; set; }
            public CommandProxyCreateOptions Options { get; private set; }
            public FakeProxy Proxy { get; } = new FakeProxy();

            public ICommandProxy Create(CommandProxyCreateOptions options)
            {
                // Throws before recording the options, so a failed creation leaves Options null.
                if (Fail) throw new InvalidOperationException("master unreachable");
                Options = options;
                return Proxy;
            }
        }

        private class FakeProxy : ICommandProxy, IDisposable
        {
            public CommandResult Result { get; set; } = new CommandResult { Success = true };
            public string CommandTypeId { get; private set; }
            public bool Disposed { get; private set; }

            public CommandResult Execute(string commandTypeId, string deviceId, CommandContext context)
            {
                CommandTypeId = commandTypeId;
                // The payload is set on the shared Result object, and only when there is one.
                if (Result != null) Result.Payload = new Dictionary<string, object> { ["CommandTypeId"] = commandTypeId };
                return Result;
            }

            public void Dispose() => Disposed = true;
        }
    }
}
