/*
 * End-to-end tests that run the service process on a copied folder holding logbook.txt and read
 * the AcsEvents it publishes to a test bus. Event writes one logbook line as JSON ending in a
 * newline, and NextEvents gathers a given number of events in arrival order. The tests cover
 * publishing the existing logbook and lines appended later, resuming from the last published
 * offset after a restart, and waiting for a logbook that is missing at start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.Ace.Contracts;
using Newtonsoft.Json;
using Xunit;

namespace Ixdalin.Ace.Api.Tests
{
    public class EventStreamingTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Doubled braces are literal braces in the interpolated string. Items is spliced in as raw
        /// JSON, so it must be a JSON object.
        /// </summary>
        private static string Event(long logNumber, string messageId = "5", string items = "{}") =>
            $"{{\"logNumber\":{logNumber},\"messageId\":\"{messageId}\",\"creationTime\":\"2026-08-01T09:00:00+00:00\",\"items\":{items}}}\n";

        private static List<AcsEvent> NextEvents(TestBus bus, int count)
        {
            var events = new List<AcsEvent>();
            // Next gives null on timeout; the exception then says how many of the events did
            // arrive.
            for (var i = 0; i < count; i++) events.Add(bus.Next<AcsEvent>(Timeout) ?? throw new TimeoutException($"{i} of {count} events received"));
            return events;
        }

        [Fact]
        public async Task The_logbook_and_lines_added_later_are_published_as_access_events_in_order()
        {
            var master = ServiceProcess.CopyStandIns();
            var logbook = Path.Combine(master, "logbook.txt");
            // Event 6 cannot be transformed (its items already hold a key the adapter adds): it is dropped.
            File.AppendAllText(logbook, Event(6, items: "{\"devices.displaytext\":\"X\",\"EventPropertiesKeys.DeviceName\":\"X\"}"));
            File.AppendAllText(logbook, string.Concat(Enumerable.Range(7, 10).Select(n => Event(n))));
            await using var bus = await TestBus.StartAsync();
            using var service = new ServiceProcess("Development", master);

            // Offsets 0 to 4 come from lines already in the copied logbook, followed by events 7
            // to 16. Offset is the log number minus one, so the dropped event 6 leaves a gap at 5.
            var events = NextEvents(bus, 15);
            File.AppendAllText(logbook, Event(17));
            // A line appended while the service runs is picked up and published with offset 16.
            var added = bus.Next<AcsEvent>(Timeout);

            Assert.Equal(new long[] { 0, 1, 2, 3, 4, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 }, events.Select(e => e.Offset));
            Assert.Equal(16, added?.Offset);
            var accessRequest = events[0];
            Assert.Equal("0013000100000002", accessRequest.DeviceId);
            Assert.Equal("0013000500000001", accessRequest.CredentialHolderId);
            Assert.Equal("Main entrance", accessRequest.Properties["EventPropertiesKeys.DeviceName"]);
            Assert.Equal("Access request by Smith, Anna at Main entrance", accessRequest.Properties["EventPropertiesKeys.DisplayText"]);
            Assert.Equal(JsonConvert.SerializeObject(DateTimeOffset.Parse("2026-08-01T08:00:15+00:00")), accessRequest.Properties["EventPropertiesKeys.ExpirationTime"]);
            Assert.Equal("0013000200000001", accessRequest.Properties["devices.clientid"]);
            Assert.DoesNotContain("telegram", accessRequest.Properties.Keys);
            Assert.DoesNotContain("fmt", accessRequest.Properties.Keys);
            // The result of Stop must be 0 once the events are checked.
            Assert.Equal(0, service.Stop());
        }

        [Fact]
        public async Task A_restart_continues_after_the_last_published_event()
        {
            File.Delete(ServiceProcess.RegistryFile);
            var master = ServiceProcess.CopyStandIns();
            await using var bus = await TestBus.StartAsync();

            // The first run publishes five events, offsets 0 to 4, before it stops; its goodbye
            // then reports LastOffset 4.
            using (var first = new ServiceProcess("Production", master))
            {
                bus.Next<LoggifierPublisherConnected>(Timeout);
                NextEvents(bus, 5);
                Assert.Equal(0, first.Stop());
            }

            var goodbye = bus.Next<LoggifierPublisherDisconnected>(Timeout);
            using var second = new ServiceProcess("Production", master);
            // The second process says hello with StartOffset 4, so the next appended line, log
            // number 6, comes out as offset 5.
            var hello = bus.Next<LoggifierPublisherConnected>(Timeout);
            File.AppendAllText(Path.Combine(master, "logbook.txt"), Event(6));
            var next = bus.Next<AcsEvent>(Timeout);

            Assert.Equal(4, goodbye.LastOffset);
            Assert.Equal(4, hello.StartOffset);
            Assert.Equal(5, next.Offset);
            second.Stop();
        }

        [Fact]
        public async Task A_missing_logbook_is_retried_until_it_appears()
        {
            var master = ServiceProcess.CopyStandIns();
            var logbook = Path.Combine(master, "logbook.txt");
            File.Move(logbook, logbook + ".later");
            await using var bus = await TestBus.StartAsync();
            using var service = new ServiceProcess("Development", master);

            // Passes the process output as the failure message if the retry line never shows up.
            Assert.True(service.WaitForOutput("Retrying in 3 seconds", Timeout), service.Output);
            File.Move(logbook + ".later", logbook);

            // Once the file is back, its first line is published with offset 0.
            Assert.Equal(0, bus.Next<AcsEvent>(Timeout)?.Offset);
            service.Stop();
        }
    }
}
