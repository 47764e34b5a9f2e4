/*
 * Answers a version command by publishing a version fact for this service rather than replying to
 * the sender. The fact combines fixed identity strings with the assembly version and the file's
 * product version, both read from the executing assembly on each request.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Commands.Versions;
using Ixdalin.MessageBroker.Contracts.Facts.Versions;
using MassTransit;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Consumers
{
    internal class VersionConsumer : IConsumer<ISendVersionCommand>
    {
        private readonly ILogger<VersionConsumer> _logger;

        public VersionConsumer(ILogger<VersionConsumer> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Consume(ConsumeContext<ISendVersionCommand> context)
        {
            // A missing context or message is ignored silently, with nothing logged or published.
            if (context?.Message == null)
                return;

            _logger.LogDebug("Received version request");

            // Publish delivers the fact to every subscriber of IVersionFact, not only to the
            // requester.
            await context.Publish(HandleMessage(context.Message));
        }

        private IVersionFact HandleMessage(ISendVersionCommand e)
        {
            // GetExecutingAssembly is the assembly that contains this consumer, so both versions
            // describe this service's binary. The content of the incoming command is not used.
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version.ToString();
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            var fact = new VersionFact()
            {
                Id = "AccessManagementSystemAce",
                Name = "Access Management System ACE Service",
                Description = "Provides services related to ACE Integration for Access Management System.",
                IsApi = false,
                Version = version,
                ProductVersion = fileVersionInfo.ProductVersion
            };

            return fact;
        }
        
        private class VersionFact : IVersionFact
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public bool IsApi { get; set; }
            public string Version { get; set; }
            public string ProductVersion { get; set; }
        }
    }
}
