/*
 * Configures the web host that Program builds. The host constructs Startup with the environment
 * and configuration, then calls ConfigureServices, then ConfigureContainer for Autofac
 * registrations, then Configure for the request pipeline. ConfigureServices binds configuration
 * sections to option objects and registers each as a singleton; it also adds two hosted services,
 * claims transformation, AutoMapper profiles and a memory cache. ConfigureLogging is static and is
 * handed to UseSerilog, so it does not depend on a Startup instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using AutoMapper;
using Ixdalin.Ace.Api.Configuration;
using Ixdalin.Ace.Api.Infrastructure.AutoMapper;
using Ixdalin.Ace.Api.Infrastructure.AutofacModules;
using Ixdalin.Ace.Api.Services.Loggifier;
using Ixdalin.Ace.Authorization.Client;
using Ixdalin.Ace.Hosting.Configuration;
using Ixdalin.Ace.Hosting.Common;
using Ixdalin.Ace.Hosting.Constants;
using Ixdalin.Ace.Hosting.Middleware;
using Ixdalin.Ace.Hosting.Queries;
using Ixdalin.Ace.LicClient.Framework;
using Ixdalin.MessageBroker.Integration;
using Ixdalin.MessageBroker.Integration.Options;
using Ixdalin.MessageBroker.Integration.Services;
using MassTransit;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Ixdalin.Ace.Api
{
  [ExcludeFromCodeCoverage]
  internal class Startup
  {
    /// <summary>
    /// Both values are kept because ConfigureOptions reads Configuration, and several methods
    /// branch on whether the environment is Development or Production.
    /// </summary>
    public Startup(IHostingEnvironment environment, IConfiguration configuration)
    {
      CurrentEnvironment = environment;
      Configuration = configuration;
    }

    public IHostingEnvironment CurrentEnvironment { get; set; }

    public IConfiguration Configuration { get; }

    public DatabaseOptions DatabaseOptions { get; private set; }

    // This method gets called by the runtime. Use this method to add services to the container
    public virtual void ConfigureServices(IServiceCollection services)
    {
      ConfigureOptions(services);
      ConfigureAceApi(services);
      services.AddScoped<IClaimsTransformation, ClaimsTransformation>();
      // Auto Mapper Configurations
      services.AddAutoMapper(new[] { typeof(AceServiceProfile).Assembly });
      services.AddMemoryCache();
    }

    public virtual void ConfigureAceApi(IServiceCollection services)
    {
      // The web host stops its services in this order, so the processor says goodbye before the
      // bus stops.
      services.AddHostedService<LoggifierEventProcessor>();
      services.AddHostedService<MessageBrokerService>();
    }

    // ConfigureContainer is where you can register things directly
    // with Autofac. This runs after ConfigureServices so the things
    // here will override registrations made in ConfigureServices.
    // Don't build the container; that gets done for you.
    public virtual void ConfigureContainer(ContainerBuilder builder)
    {
      builder.RegisterModule(new AceModule(CurrentEnvironment));
      // The second argument is true only in the Development environment; the broker gets a new
      // default MessageBrokerConfiguration.
      builder.AddMessageBroker(new MessageBrokerConfiguration(), CurrentEnvironment.IsDevelopment());
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline
    public virtual void Configure(IApplicationBuilder app)
    {
      // Exception handling is added first so it wraps every middleware added after it. Development
      // shows full exception details; other environments re-execute the request at /Error and send
      // HSTS headers.
      if (CurrentEnvironment.IsDevelopment())
      {
        app.UseDeveloperExceptionPage();
      }
      else
      {
        app.UseExceptionHandler("/Error");
        app.UseHsts();
      }
      // A plain HTTP request is answered with a redirect here and does not reach host filtering or
      // request logging.
      app.UseHttpsRedirection();
      app.UseMiddleware<HostFilteringMiddleware>();
      app.UseMiddleware<SerilogMiddleware>();
    }

    #region Startup configuration method
    //Serilog configuration
    public static void ConfigureLogging(WebHostBuilderContext hostContext, LoggerConfiguration config)
    {
      // Minimum levels come from configuration, while both sinks accept Verbose. The file name is
      // the application name plus a hyphen, followed by the rolling period. A new file starts each
      // day or after 100,000,000 bytes, and the 7 newest files are kept.
      config
        .ReadFrom.Configuration(hostContext.Configuration)
        .Enrich.FromLogContext()
        .WriteTo.File($"{PathConstants.LogPath}/{hostContext.HostingEnvironment.ApplicationName}-.log",
                      Serilog.Events.LogEventLevel.Verbose,
                      "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}",
                      fileSizeLimitBytes: 100000000L,
                      rollingInterval: RollingInterval.Day,
                      rollOnFileSizeLimit: true,
                      retainedFileCountLimit: 7)
        .WriteTo.Console(Serilog.Events.LogEventLevel.Verbose,
                         "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}");
    }

    //ACE configuration
    protected virtual void ConfigureOptions(IServiceCollection services)
    {
      // HTTP server configuration
      var httpServerConfiguration = Configuration.GetSection("HttpServer").Get<HttpServerConfiguration>();
      // If the HttpServer section is missing, Get returns null and this call throws, ending
      // startup; validation is told whether the environment is Production.
      httpServerConfiguration.ValidateConfiguration(CurrentEnvironment.IsProduction());
      services.AddSingleton(httpServerConfiguration);

      // ACE Options
      var aceOptions = Configuration.GetSection(nameof(AceOptions)).Get<AceOptions>() ?? new AceOptions();
      // Registry values are applied after configuration binding, to a default instance when the
      // AceOptions section is absent.
      aceOptions.LoadOptionsFromRegistry();
      services.AddSingleton(aceOptions);

      // Database configuration
      var databaseOptions = Configuration.GetSection(nameof(DatabaseOptions)).Get<DatabaseOptions>();
      // The singleton holds the transformed connection string, built with the trust-certificate
      // flag and the initial catalog. A missing section makes databaseOptions null, and this line
      // then throws.
      databaseOptions.ConnectionString = databaseOptions.ConnectionString.TransformAceConnectionString(databaseOptions.TrustDbCertificate, databaseOptions.InitialCatalog);

      // Remove the exposed ConnectionString from environment variables
      Environment.SetEnvironmentVariable("DatabaseOptions:ConnectionString", null);

      services.AddSingleton(databaseOptions);

      // Hosting configuration
      var hostingOptions = Configuration.GetSection(nameof(HostingOptions)).Get<HostingOptions>();
      // Unlike AceOptions and AceApiOptions, HostingOptions and MessageBrokerSettings get no
      // default instance, so a missing section passes null to AddSingleton.
      services.AddSingleton(hostingOptions);

      var messageBrokerSettings = Configuration
                       .GetSection(nameof(MessageBrokerSettings))
                       .Get<MessageBrokerSettings>();
      services.AddSingleton(messageBrokerSettings);

      // Service configuration
      var aceApiOptions = Configuration.GetSection(nameof(AceApiOptions)).Get<AceApiOptions>() ?? new AceApiOptions();
      services.AddSingleton(aceApiOptions);
    }
    #endregion
  }
}
