/*
 * Tests the event side of the service without a bus. It covers DeviceIdResolver choosing an
 * event's device and division, EventAdapter turning an AceEvent into an AcsEvent, the GetKeyValue
 * extension, and EventStream's handling of start offsets and of stop or terminate callbacks. The
 * resolver and adapter read from one in-memory Queries object that serves device, workstation and
 * patrol reader lookups, and each call builds them anew with a fresh DeviceInfoCache. EventStream
 * is driven through FakeNotificationProxy, whose recorded client lets a test raise OnStop and
 * OnTerminate itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.Ace.Api.Application.Services.Events;
using Ixdalin.Ace.Api.Application.Services.Loggifier;
using Ixdalin.Ace.Api.Extensions;
using Ixdalin.Ace.Loggifier.Client;
using Ixdalin.Ace.Queries;
using Ixdalin.Ace.Queries.Models;
using Ixdalin.Ace.Services.Framework.Events;
using Ixdalin.Ace.Services.Framework.Events.Filters;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace Ixdalin.Ace.Api.Tests
{
    public class EventRuleTests
    {
        private static readonly DateTimeOffset Created = new DateTimeOffset(2026, 8, 1, 8, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Builds an event from key=value pairs split on commas. Empty entries are skipped, so an
        /// empty string gives no items, and cards.cardid= gives an empty value. Only the text
        /// between the first and a second '=' becomes the value, so a value cannot hold a comma or
        /// a further '='.
        /// </summary>
        private static AceEvent Event(string items, string messageId = "5") => new AceEvent
        {
            LogNumber = 500,
            MessageId = messageId,
            CreationTime = Created,
            Sender = "SENDER",
            Items = items.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(i => i.Split('=')).ToDictionary(i => i[0], i => i[1])
        };

        private static readonly Queries Database = new Queries();

        /// <summary>
        /// Each row drops the item the row above relied on, so the resolver falls through in order.
        /// devices.id with devices.clientid keeps the event's own division, and devices.id alone
        /// takes DOOR1's division DIV1. Below that, macdevid gives MAC1, ws=WS1 gives the
        /// workstation WS1ID, and reader=7 gives the patrol reader READER1. With no items at all,
        /// the result is the device record FF00003300000001 in DEFAULTDIV.
        /// </summary>
        [Theory]
        [InlineData("devices.id=DOOR1,devices.clientid=EVENTDIV,macdevid=MAC1,ws=WS1,reader=7", "DOOR1", "EVENTDIV")]
        [InlineData("devices.id=DOOR1,macdevid=MAC1,ws=WS1,reader=7", "DOOR1", "DIV1")]
        [InlineData("macdevid=MAC1,ws=WS1,reader=7", "MAC1", "DIV1")]
        [InlineData("ws=WS1,reader=7", "WS1ID", "WSDIV")]
        [InlineData("reader=7", "READER1", "READERDIV")]
        [InlineData("", "FF00003300000001", "DEFAULTDIV")]
        public async Task Device_is_resolved_from_device_and_division_then_device_mac_workstation_reader_and_default(string items, string deviceId, string divisionId)
        {
            var resolver = new DeviceIdResolver(Database, Database, Database, new DeviceInfoCache());

            var device = await resolver.ResolveDeviceIdAsync(Event(items));

            Assert.Equal(deviceId, device.DeviceId);
            Assert.Equal(divisionId, device.DivisionId);
        }

        private static Task<Models.Events.AcsEvent> TransformAsync(AceEvent aceEvent) =>
            new EventAdapter(NullLogger<EventAdapter>.Instance, Database, new DeviceIdResolver(Database, Database, Database, new DeviceInfoCache()))
                .TransformAsync(aceEvent);

        [Fact]
        public async Task Display_text_tags_are_replaced_and_its_inputs_removed()
        {
            // The fmt template's tags are filled from the items; <areas.name>, which no item
            // supplies, is kept literally.
            var acsEvent = await TransformAsync(Event("persons.lastname=Smith,devices.displaytext=Gate,telegram=0A,fmt=<persons.lastname> at <devices.displaytext> <areas.name>"));

            Assert.Equal("Smith at Gate <areas.name>", acsEvent.Properties["EventPropertiesKeys.DisplayText"]);
            Assert.Equal("Gate", acsEvent.Properties["EventPropertiesKeys.DeviceName"]);
            Assert.DoesNotContain("fmt", acsEvent.Properties.Keys);
            Assert.DoesNotContain("telegram", acsEvent.Properties.Keys);
            // Id is the log number as text, and Offset is one less: 500 gives 499.
            Assert.Equal("500", acsEvent.Id);
            Assert.Equal(499, acsEvent.Offset);
        }

        [Theory]
        [InlineData("DOOR1", 15)]
        [InlineData("MAC1", 33)]
        [InlineData("UNKNOWN", 33)]
        public async Task An_access_request_expires_after_the_door_addtime_else_after_33_seconds(string deviceId, int seconds)
        {
            // MessageId 1 is the access request case here. DOOR1's addtime of 150 gives an expiry
            // 15 seconds after creation, while MAC1 without addtime and an unknown device both
            // fall back to 33 seconds. The expected time is compared in its Json.NET serialized
            // form.
            var acsEvent = await TransformAsync(Event("devices.id=" + deviceId, "1"));

            Assert.Equal(JsonConvert.SerializeObject(Created.AddSeconds(seconds)), acsEvent.Properties["EventPropertiesKeys.ExpirationTime"]);
        }

        [Fact]
        public async Task Empty_and_exclamation_values_are_dropped()
        {
            var aceEvent = Event("persons.firstname=!,cards.cardid=,users.clientid=U1");
            aceEvent.OptionalItems["companies.clientid"] = "!";

            var acsEvent = await TransformAsync(aceEvent);

            // Values of ! or empty are dropped from items and optional items alike;
            // devices.clientid, which no input gives, is added by the adapter.
            Assert.Equal(new[] { "devices.clientid", "users.clientid" }, acsEvent.Properties.Keys.OrderBy(k => k));
        }

        [Fact]
        public void Key_values_come_from_sender_items_then_optional_items()
        {
            var aceEvent = Event("a=item,bang=!,long=!x");
            aceEvent.OptionalItems["a"] = "optional";
            aceEvent.OptionalItems["b"] = "optional";
            aceEvent.OptionalItems["devicegroups.displaytext"] = "Lobby";

            // sndr reads Sender, and an item beats an optional item with the same key.
            // devices.devicegroups is read from devicegroups.displaytext. Only a value of exactly
            // ! counts as absent, and an unknown or empty key, or a null event, gives null.
            Assert.Equal("SENDER", aceEvent.GetKeyValue("sndr"));
            Assert.Equal("item", aceEvent.GetKeyValue("a"));
            Assert.Equal("optional", aceEvent.GetKeyValue("b"));
            Assert.Equal("Lobby", aceEvent.GetKeyValue("devices.devicegroups"));
            Assert.Null(aceEvent.GetKeyValue("bang"));
            Assert.Equal("!x", aceEvent.GetKeyValue("long"));
            Assert.Null(aceEvent.GetKeyValue("missing"));
            Assert.Null(aceEvent.GetKeyValue(""));
            Assert.Null(((AceEvent)null).GetKeyValue("a"));
        }

        private static (EventStream Stream, FakeNotificationProxy Proxy, List<bool> Stops) Stream()
        {
            var proxy = new FakeNotificationProxy();
            var stops = new List<bool>();
            // Ignores published events and records the flag of each reported stop.
            return (new EventStream(NullLoggerFactory.Instance, "client", proxy, _ => { }, stops.Add), proxy, stops);
        }

        [Theory]
        [InlineData(-1, 0)]
        [InlineData(41, 42)]
        public void Start_begins_at_the_log_number_after_the_offset(long offset, long logNo)
        {
            var (stream, proxy, _) = Stream();

            stream.Start(offset);

            // An offset of -1 starts at log number 0 and 41 starts at 42; anything below -1 is out
            // of range.
            Assert.Equal(logNo, proxy.Filter.StartLogNo);
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Start(-2));
        }

        [Theory]
        [InlineData(-1, 1)]
        [InlineData(41, 0)]
        public void The_first_stop_after_a_start_from_an_offset_only_repositions(long offset, int reported)
        {
            var (stream, proxy, stops) = Stream();

            // From -1 the first OnStop is reported; from 41 the first is swallowed and the second
            // is reported. Either way, two stops yield exactly one report, carrying true.
            stream.Start(offset);
            proxy.Client.OnStop();

            Assert.Equal(reported, stops.Count);
            proxy.Client.OnStop();
            Assert.Equal(1, stops.Count);
            Assert.True(stops[0]);
        }

        [Fact]
        public void A_terminate_is_reported_unless_the_stream_was_stopped()
        {
            var (stream, proxy, stops) = Stream();

            // A terminate while running is reported as false. After Stop, which also stops the
            // proxy, a further terminate is not reported.
            stream.Start(-1);
            proxy.Client.OnTerminate();
            stream.Stop();
            proxy.Client.OnTerminate();

            Assert.Equal(new[] { false }, stops);
            Assert.True(proxy.Stopped);
        }

        private class FakeNotificationProxy : ILoggifierNotificationProxy
        {
            public ILoggifierClient Client { get; private set; }
            public EventFilter Filter { get; private set; }
            public bool Stopped { get; private set; }

            public void Initialize(ILoggifierClient client) => Client = client;
            public void Start(EventFilter filter) => Filter = filter;
            public void Stop() => Stopped = true;
            public void Dispose() { }
        }

        private class Queries : IDeviceQueries, IWorkstationQueries, IPatrolReaderQueries
        {
            /// <summary>
            /// Json.NET accepts the unquoted names and single quotes used here. Only DOOR1 has a
            /// parent and an addtime.
            /// </summary>
            private readonly List<AceDevice> _devices = JsonConvert.DeserializeObject<List<AceDevice>>(@"[
                { id: 'FF00003300000001', divisionId: 'DEFAULTDIV' },
                { id: 'MAC1', divisionId: 'DIV1', type: 'MAC' },
                { id: 'DOOR1', divisionId: 'DIV1', parentMac: 'MAC1', properties: { addtime: '150' } }]");

            public Task<DeviceQueryResult> QueryAsync(AceDeviceQuery query) =>
                Task.FromResult(new DeviceQueryResult { Records = _devices.Where(d => d.Id == query.DeviceId).ToList() });

            /// <summary>
            /// Only the workstation name WS1 and reader 7 resolve; other inputs give an empty list
            /// or null.
            /// </summary>
            public Task<IEnumerable<AceWorkstation>> QueryAsync(AceWorkstationQuery query) =>
                Task.FromResult(query.Name == "WS1" ? new[] { new AceWorkstation { Id = "WS1ID", DivisionId = "WSDIV" } } : Enumerable.Empty<AceWorkstation>());

            public Task<DeviceInfo> GetDeviceAsync(string readerId) =>
                Task.FromResult(readerId == "7" ? new DeviceInfo("READER1", "READERDIV") : null);
        }
    }
}
