/*
 * Integration tests that run the service as a separate process and talk to it only over a
 * RabbitMQ-backed test bus, covering command, bulk command and licence requests and a published
 * version command. All tests in BusRequestTests share one RunningServiceFixture, so the service
 * starts once. Its hello, a LoggifierPublisherConnected message, must arrive before any request is
 * sent. Each test then sends one request and checks the fields of the reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixdalin.Ace.Contracts;
using Ixdalin.MessageBroker.Contracts.Commands.Versions;
using Ixdalin.MessageBroker.Contracts.Facts.Versions;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Commands;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Licenses;
using MassTransit;
using Xunit;

namespace Ixdalin.Ace.Api.Tests
{
    /// <summary>
    /// One running service for all bus request tests, ready once it has said hello.
    /// </summary>
    public sealed class RunningServiceFixture : IAsyncLifetime
    {
        public TestBus Bus { get; private set; }
        public ServiceProcess Service { get; private set; }

        public async Task InitializeAsync()
        {
            Bus = await TestBus.StartAsync();
            Service = new ServiceProcess("Development", ServiceProcess.CopyStandIns());
            // Blocks up to 60 seconds for the service's hello; Next gives null when nothing
            // arrives in time, and a null here fails the fixture.
            Assert.NotNull(Bus.Next<LoggifierPublisherConnected>(TimeSpan.FromSeconds(60)));
        }

        public async Task DisposeAsync()
        {
            Service.Stop();
            Service.Dispose();
            await Bus.DisposeAsync();
        }
    }

    public class BusRequestTests : IClassFixture<RunningServiceFixture>
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        private readonly TestBus _bus;

        public BusRequestTests(RunningServiceFixture fixture)
        {
            _bus = fixture.Bus;
        }

        /// <summary>
        /// Anonymous object whose property names match ICommandExecutionRequest; MassTransit builds
        /// the interface message from them. The request stays valid for one minute after it is
        /// issued.
        /// </summary>
        private static object CommandRequest(string domainId, string commandTypeId, string deviceId) => new
        {
            DomainId = domainId,
            CommandTypeId = commandTypeId,
            DeviceId = deviceId,
            UserContext = new { UserName = "operator", WorkstationName = "FRONTDESK" },
            IssuedAt = DateTimeOffset.UtcNow,
            ExpireAfter = DateTimeOffset.UtcNow.AddMinutes(1),
            Parameters = new Dictionary<string, string>()
        };

        [Fact]
        public async Task Command_for_a_door_runs_on_its_controller()
        {
            var response = await _bus.RequestAsync<ICommandExecutionRequest, ICommandExecutionResponse>(
                CommandRequest("ACE", "EnableManualModeDoor", "0013000100000002"), Timeout);

            Assert.True(response.Success);
            Assert.Equal(0, response.ErrorCode);
            // The device asked for is a door; the reply names its controller 0013000100000001 as
            // MacId and carries the folded command id, as CommandServiceTests checks in process.
            Assert.Equal("0013000100000001", response.Payload["MacId"]);
            Assert.Equal("EnableManualMode", response.Payload["CommandTypeId"]);
        }

        [Fact]
        public async Task Command_for_an_unknown_device_is_answered_with_500()
        {
            var response = await _bus.RequestAsync<ICommandExecutionRequest, ICommandExecutionResponse>(
                CommandRequest("ACE", "OpenDoor", "00130001000000FF"), Timeout);

            Assert.False(response.Success);
            Assert.Equal(500, response.ErrorCode);
            Assert.Equal("Failed to create command proxy.", response.ErrorMessage);
        }

        [Fact]
        public async Task Command_for_another_domain_gets_no_answer()
        {
            // A request whose DomainId is not ACE is left unanswered, so the short three-second
            // wait ends in RequestTimeoutException instead of a reply.
            await Assert.ThrowsAsync<RequestTimeoutException>(() => _bus.RequestAsync<ICommandExecutionRequest, ICommandExecutionResponse>(
                CommandRequest("VIDEO", "OpenDoor", "0013000100000002"), TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public async Task Bulk_commands_are_answered_with_one_501()
        {
            var response = await _bus.RequestAsync<IBulkCommandExecutionRequest, IBulkCommandExecutionResponse>(new { DomainId = "ACE" }, Timeout);

            // The bulk request carries only a DomainId, and the reply holds exactly one response,
            // which fails with 501.
            var single = Assert.Single(response.Responses);
            Assert.False(single.Success);
            Assert.Equal(501, single.ErrorCode);
        }

        [Fact]
        public async Task Version_command_publishes_the_version_fact()
        {
            await _bus.Bus.Publish<ISendVersionCommand>(new { });

            var fact = _bus.Next<IVersionFact>(Timeout);

            Assert.Equal("AccessManagementSystemAce", fact.Id);
            Assert.Equal("4.0.39.49246", fact.Version);
            Assert.Equal("4.0.39+5ec06bcdbc", fact.ProductVersion);
        }

        [Fact]
        public async Task Licence_requests_are_answered_and_refused_keys_left_out()
        {
            // Neither a request for two keys nor one for no keys gets any value back; the asked
            // keys are left out rather than answered with empty values.
            var response = await _bus.RequestAsync<ILicenseRequest, ILicenseResponse>(new { Keys = new[] { "IsVideoEnabled", "MaxDoors" } }, Timeout);
            var empty = await _bus.RequestAsync<ILicenseRequest, ILicenseResponse>(new { Keys = new string[0] }, Timeout);

            Assert.Empty(response.LicenseValues);
            Assert.Empty(empty.LicenseValues);
        }
    }
}
