// Stand-in for the maker's hosting library middleware: host filtering and request logging.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.Ace.Hosting.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Hosting.Middleware
{
    /// <summary>
    /// Answers 400 to a request whose host is not allowed; an empty list or "*" allows all.
    /// </summary>
    public class HostFilteringMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly HostingOptions _options;

        public HostFilteringMiddleware(RequestDelegate next, HostingOptions options)
        {
            _next = next;
            _options = options;
        }

        public Task Invoke(HttpContext context)
        {
            var allowed = _options.AllowedHosts;
            if (allowed.Count == 0 || allowed.Contains("*")
                || allowed.Any(host => string.Equals(host, context.Request.Host.Host, StringComparison.OrdinalIgnoreCase)))
            {
                return _next(context);
            }

            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Logs each request's method, path, status and time.
    /// </summary>
    public class SerilogMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<SerilogMiddleware> _logger;

        public SerilogMiddleware(RequestDelegate next, ILogger<SerilogMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            await _next(context);
            _logger.LogInformation("HTTP {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0.0000} ms",
                context.Request.Method, context.Request.Path, context.Response.StatusCode, stopwatch.Elapsed.TotalMilliseconds);
        }
    }
}
