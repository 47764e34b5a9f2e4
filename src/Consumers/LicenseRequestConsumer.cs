/*
 * Handles license requests from the message bus by passing the requested keys to
 * ILicenseRequestService and replying with the key/value pairs it finds. Failures inside the
 * service are logged and answered with an empty list rather than an error. A request without a
 * message gets no reply at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.Ace.Api.Application.Services.Licenses;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Licenses;
using MassTransit;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Consumers
{
    public class LicenseRequestConsumer : IConsumer<ILicenseRequest>
    {
        private readonly ILicenseRequestService _licenseRequestService;
        private readonly ILogger<LicenseRequestConsumer> _logger;

        public LicenseRequestConsumer(ILicenseRequestService licenseRequestService, ILogger<LicenseRequestConsumer> logger)
        {
            _licenseRequestService = licenseRequestService ?? throw new ArgumentNullException(nameof(licenseRequestService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Task Consume(ConsumeContext<ILicenseRequest> context)
        {
            if (context?.Message == null)
            {
                _logger.LogError("ILicenseRequest context is null.");
                return Task.CompletedTask;
            }
            
            _logger.LogDebug("Received license request");
            
            // Starts empty so that the reply still goes out if the service throws. For example,
            // null Keys make GetKeyValues throw ArgumentNullException, and the requester receives
            // zero values.
            var licenseValues = Enumerable.Empty<LicenseResponse>();
            
            try
            {
                var values = _licenseRequestService.GetKeyValues(context.Message.Keys);
                // Select is lazy; the response constructor's ToList materializes it before the
                // reply is sent.
                licenseValues = values.Select(x => new LicenseResponse(x.Key, x.Value));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while requesting license values");
            }
            
            return context.RespondAsync(new LicenseRequestResponse(licenseValues));
        }

        private class LicenseRequestResponse : ILicenseResponse
        {
            public LicenseRequestResponse(IEnumerable<LicenseResponse> licenseValues)
            {
                // Copying into a list fixes the values at construction.
                LicenseValues = licenseValues?.ToList() ?? throw new ArgumentNullException(nameof(licenseValues));
            }

            public IList<LicenseResponse> LicenseValues { get; }
        }
    }
}
