using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace Ixdalin.Ace.Api.Tests
{
    public class HttpEndpointTests
    {
        /// <summary>
        /// Shared upper bound for waiting on start-up and on log lines, since each test starts a
        /// full service process.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The Host header is set apart from the URL, which lets one test pose as a foreign host.
        /// Only the status code is returned, and the response is disposed before returning.
        /// </summary>
        private static async Task<HttpStatusCode> GetAsync(HttpClient client, string url, string host = "localhost")
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Host = host;
            using var response = await client.SendAsync(request);
            return response.StatusCode;
        }

        [Fact]
        public async Task The_http_endpoint_answers_and_logs_requests_from_allowed_hosts_only()
        {
            using var service = new ServiceProcess("Production", ServiceProcess.CopyStandIns());
            // Requests are sent only after this line appears, since the endpoint may not be
            // listening before then.
            Assert.True(service.WaitForOutput("Application started", Timeout), service.Output);
            using var client = new HttpClient();

            // The first request uses the default host "localhost" and an unmapped path, so a 404
            // shows it passed host filtering. The second names another host and is expected to be
            // refused with 400.
            var found = await GetAsync(client, $"http://127.0.0.1:{service.Port}/missing");
            var refused = await GetAsync(client, $"http://127.0.0.1:{service.Port}/elsewhere", "other.example");

            Assert.Equal(HttpStatusCode.NotFound, found);
            Assert.Equal(HttpStatusCode.BadRequest, refused);
            // The 404 must show up in the request log, while the refused request must leave no
            // trace of its path anywhere in the output.
            Assert.True(service.WaitForOutput("HTTP GET /missing responded 404", Timeout), service.Output);
            Assert.DoesNotContain("/elsewhere", service.Output);
            service.Stop();
        }

        [Fact]
        public async Task An_https_endpoint_serves_tls_with_the_certificate_file()
        {
            // A fresh self-signed certificate for CN=localhost, valid from one day ago to one day
            // ahead, is written as a PFX protected by the same password later passed in the
            // Password setting.
            var certificatePath = Path.Combine(Directory.CreateTempSubdirectory("cert-").FullName, "localhost.pfx");
            using var rsa = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllBytes(certificatePath, certificate.Export(X509ContentType.Pfx, "secret"));
            // A second port for the extra endpoint, since the Http endpoint already uses
            // ServiceProcess.Port.
            var port = ServiceProcess.FreePort();
            using var service = new ServiceProcess("Production", ServiceProcess.CopyStandIns(),
                "--HttpServer:Endpoints:Https:Host=localhost", $"--HttpServer:Endpoints:Https:Port={port}", "--HttpServer:Endpoints:Https:Scheme=https",
                $"--HttpServer:Endpoints:Https:FilePath={certificatePath}", "--HttpServer:Endpoints:Https:Password=secret");
            Assert.True(service.WaitForOutput("Application started", Timeout), service.Output);
            string served = null;
            // The callback records the presented thumbprint and then accepts the certificate
            // whenever that thumbprint is non-null. This way the self-signed certificate does not
            // fail the handshake.
            using var client = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, cert, _, _) => (served = cert.Thumbprint) != null
            });

            Assert.Equal(HttpStatusCode.NotFound, await GetAsync(client, $"https://localhost:{port}/missing"));
            // Matching thumbprints show the server used the certificate from the file.
            Assert.Equal(certificate.Thumbprint, served);
            service.Stop();
        }

        [Fact]
        public void An_endpoint_with_an_unknown_scheme_stops_the_start()
        {
            using var service = new ServiceProcess("Production", ServiceProcess.CopyStandIns(), "--HttpServer:Endpoints:Http:Scheme=ftp");

            // WaitForExit returns false if the process is still running when the timeout ends, so
            // this asserts that the start failed.
            Assert.True(service.WaitForExit(Timeout));
            // Output is read asynchronously and may land just after the exit, hence a short wait
            // for the error line.
            Assert.True(service.WaitForOutput("Endpoint 'Http' has the scheme 'ftp'", TimeSpan.FromSeconds(5)), service.Output);
        }
    }
}
