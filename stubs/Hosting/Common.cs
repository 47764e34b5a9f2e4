// Stand-in for the maker's hosting library helpers. The Windows registry is replaced by a small
// JSON file beside the program (registry.json); certificates come from the machine's X509 stores
// or a .pfx file.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Ace.Hosting.Configuration;
using Newtonsoft.Json;

namespace Ixdalin.Ace.Hosting.Common
{
    public static class CertificateHelper
    {
        /// <summary>
        /// With a store, the certificate whose subject is the endpoint's host; else the .pfx file.
        /// </summary>
        public static X509Certificate2 LoadCertificate(EndpointConfiguration config, bool validOnly)
        {
            if (!string.IsNullOrEmpty(config.StoreName) && !string.IsNullOrEmpty(config.StoreLocation))
            {
                using (var store = new X509Store(Enum.Parse<StoreName>(config.StoreName, true), Enum.Parse<StoreLocation>(config.StoreLocation, true)))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var certificates = store.Certificates.Find(X509FindType.FindBySubjectName, config.Host, validOnly);
                    if (certificates.Count == 0)
                    {
                        throw new InvalidOperationException($"Certificate for {config.Host} not found in {config.StoreLocation}/{config.StoreName}.");
                    }

                    return certificates[0];
                }
            }

            if (!string.IsNullOrEmpty(config.FilePath) && config.Password != null)
            {
                return X509CertificateLoader.LoadPkcs12FromFile(config.FilePath, config.Password);
            }

            throw new InvalidOperationException($"No certificate configured for {config.Host}.");
        }
    }

    public static class RegistryHelper
    {
        private static readonly object Sync = new object();
        private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "registry.json");

        public static string LoadKeyValue(string key, string valueName)
        {
            lock (Sync)
            {
                return Load().TryGetValue(key, out var values) && values.TryGetValue(valueName, out var value) ? value : null;
            }
        }

        public static void SetKeyValue(string key, string valueName, string value)
        {
            lock (Sync)
            {
                var keys = Load();
                if (!keys.TryGetValue(key, out var values))
                {
                    keys[key] = values = new Dictionary<string, string>();
                }

                values[valueName] = value;
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(keys, Formatting.Indented));
            }
        }

        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath))
                : new Dictionary<string, Dictionary<string, string>>();
        }
    }

    public static class AceOptionsExtensions
    {
        private const string RegistryKeyName = @"SOFTWARE\Micos\SPS\DEFAULT\Access API";

        /// <summary>
        /// Registry values, where present, replace the bound options.
        /// </summary>
        public static void LoadOptionsFromRegistry(this AceOptions options)
        {
            options.MasterAddress = RegistryHelper.LoadKeyValue(RegistryKeyName, nameof(AceOptions.MasterAddress)) ?? options.MasterAddress;
            options.DbConnection = RegistryHelper.LoadKeyValue(RegistryKeyName, nameof(AceOptions.DbConnection)) ?? options.DbConnection;
            options.DbDriver = RegistryHelper.LoadKeyValue(RegistryKeyName, nameof(AceOptions.DbDriver)) ?? options.DbDriver;
        }
    }

    public static class ConnectionStringExtensions
    {
        public static string TransformAceConnectionString(this string connectionString, bool trustCertificate, string initialCatalog)
        {
            if (connectionString == null) throw new ArgumentNullException(nameof(connectionString));

            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            builder["TrustServerCertificate"] = trustCertificate;
            if (!string.IsNullOrEmpty(initialCatalog))
            {
                builder["Initial Catalog"] = initialCatalog;
            }

            return builder.ConnectionString;
        }
    }
}
