/*
 * Starts the service as a process after deleting its registry file, with a test bus already
 * listening. It checks that the service runs as a process and announces itself with
 * LoggifierPublisherConnected at start offset -1. It also checks that the service logs starting
 * from log number 0 and exits with code 0 on Stop.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Ixdalin.Ace.Contracts;
using Xunit;

namespace Ixdalin.Ace.Api.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task Service_started_as_a_process_comes_up_and_says_hello_over_the_bus()
        {
            File.Delete(ServiceProcess.RegistryFile);
            // The bus starts before the service, so its endpoint is already listening when the
            // service publishes its hello.
            await using var bus = await TestBus.StartAsync();
            using var service = new ServiceProcess("Production", ServiceProcess.CopyStandIns());

            var hello = bus.Next<LoggifierPublisherConnected>(TimeSpan.FromSeconds(60));

            Assert.True(service.WaitForOutput("Running as process.", TimeSpan.FromSeconds(5)), service.Output);
            Assert.NotNull(hello);
            // -1 matches the empty store left by deleting the registry file.
            Assert.Equal(-1, hello.StartOffset);
            Assert.True(service.WaitForOutput("Starting from log number 0", TimeSpan.FromSeconds(10)), service.Output);
            Assert.True(service.Stop() == 0, service.Output);
        }
    }
}
