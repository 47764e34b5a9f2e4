/*
 * Reads every child of HttpServer:Endpoints into an EndpointConfiguration and opens a Kestrel
 * listener for each resulting address. When the endpoint's scheme is https, it adds HTTPS with a
 * loaded certificate. The configuration and hosting environment are resolved from
 * ApplicationServices, which must provide both.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Ace.Hosting.Common;
using Ixdalin.Ace.Hosting.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixdalin.Ace.Api.Extensions
{
    /// <summary>
    /// Extensions for <see cref="KestrelServerOptions"/>.
    /// </summary>
    public static class KestrelServerOptionsExtensions
    {
        [ExcludeFromCodeCoverage]
        // The unit test host uses different base address (http://localhost vs https://localhost) than our configuration
        // This breaks the self-hosted API tests when this code is executed
        // As a result, we exclude this method from the code coverage
        // https://stackoverflow.com/questions/48282852/in-memory-testserver-and-https-not-working
        public static void ConfigureEndpoints(this KestrelServerOptions options)
        {
            IConfiguration configuration = options.ApplicationServices.GetRequiredService<IConfiguration>();
            IHostingEnvironment environment = options.ApplicationServices.GetRequiredService<IHostingEnvironment>();

            // Section names serve as dictionary keys only for the iteration below. Each child is
            // bound onto a fresh EndpointConfiguration, so settings that are absent keep the
            // object's defaults.
            IDictionary<string, EndpointConfiguration> endpoints = configuration.GetSection("HttpServer:Endpoints")
                .GetChildren()
                .ToDictionary(section => section.Key, section =>
                {
                    var endpoint = new EndpointConfiguration();
                    section.Bind(endpoint);
                    return endpoint;
                });

            foreach (KeyValuePair<string, EndpointConfiguration> item in endpoints)
            {
                EndpointConfiguration config = item.Value;

                // A missing port falls back on the scheme: https gives 443, and anything else,
                // including a null scheme, gives 80.
                int port = config.Port ?? (config.Scheme == "https" ? 443 : 80);

                var addresses = new List<IPAddress>();
                // The literal "localhost" opens two listeners, IPv6 loopback and then IPv4
                // loopback. A parsable address opens just that one, and any other host name, or no
                // host, binds IPv6Any.
                if (config.Host == "localhost")
                {
                    addresses.Add(IPAddress.IPv6Loopback);
                    addresses.Add(IPAddress.Loopback);
                }
                else
                {
                    if (IPAddress.TryParse(config.Host, out IPAddress address))
                    {
                        addresses.Add(address);
                    }
                    else
                    {
                        addresses.Add(IPAddress.IPv6Any);
                    }
                }

                foreach (IPAddress address in addresses)
                {
                    options.Listen(address, port, listenOptions =>
                    {
                        // Any scheme other than exactly "https" stays plain HTTP.
                        if (config.Scheme != "https")
                        {
                            return;
                        }


                        // The certificate is loaded inside the callback, once per address, so a
                        // localhost endpoint loads it twice. The flag passed is true outside
                        // development.
                        X509Certificate2 cert = CertificateHelper.LoadCertificate(config, !environment.IsDevelopment());

                        listenOptions.UseHttps(cert);
                    });
                }
            }
        }
    }
}
