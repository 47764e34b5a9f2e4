// Stand-in for the maker's hosting library: the settings the service binds from configuration.
using System;
using System.Collections.Generic;

namespace Ixdalin.Ace.Hosting.Configuration
{
    public class AceOptions
    {
        public string MasterAddress { get; set; }
        public string DbConnection { get; set; }
        public string DbDriver { get; set; }
    }

    public class DatabaseOptions
    {
        public string ConnectionString { get; set; }
        public bool TrustDbCertificate { get; set; }
        public string InitialCatalog { get; set; }
    }

    public class HostingOptions
    {
        public List<string> AllowedHosts { get; set; } = new List<string>();
    }

    public class EndpointConfiguration
    {
        public string Host { get; set; }
        public int? Port { get; set; }
        public string Scheme { get; set; }
        public string StoreName { get; set; }
        public string StoreLocation { get; set; }
        public string FilePath { get; set; }
        public string Password { get; set; }
    }

    public class HttpServerConfiguration
    {
        public Dictionary<string, EndpointConfiguration> Endpoints { get; set; } = new Dictionary<string, EndpointConfiguration>();

        /// <summary>
        /// Throws, naming the endpoint, for settings Kestrel cannot bind.
        /// </summary>
        public void ValidateConfiguration(bool isProduction)
        {
            if (Endpoints.Count == 0)
            {
                throw new InvalidOperationException("No HTTP server endpoint is configured.");
            }

            foreach (var (name, endpoint) in Endpoints)
            {
                if (endpoint.Scheme != "http" && endpoint.Scheme != "https")
                {
                    throw new InvalidOperationException($"Endpoint '{name}' has the scheme '{endpoint.Scheme}'; only http and https are supported.");
                }

                var hasStore = !string.IsNullOrEmpty(endpoint.StoreName) && !string.IsNullOrEmpty(endpoint.StoreLocation);
                if (endpoint.Scheme == "https" && !hasStore && string.IsNullOrEmpty(endpoint.FilePath))
                {
                    throw new InvalidOperationException($"Endpoint '{name}' uses https but names no certificate.");
                }
            }
        }
    }
}

namespace Ixdalin.Ace.Hosting.Constants
{
    public static class PathConstants
    {
        public const string LogPath = "logs";
    }
}
