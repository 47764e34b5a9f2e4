/*
 * Autofac module that registers the ACE-side services of the API, each bound to its interface:
 * event processing, command proxies, device and area queries, and licensing. Types without
 * SingleInstance use Autofac's default of a new instance per resolve. The types marked
 * SingleInstance, and the registered instances, are shared for the container's life. The hosting
 * environment given to the constructor decides which event offset store is used.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Ixdalin.Ace.Api.Application.Services;
using Ixdalin.Ace.Api.Application.Services.Commands;
using Ixdalin.Ace.Api.Application.Services.Events;
using Ixdalin.Ace.Api.Application.Services.Licenses;
using Ixdalin.Ace.Api.Services.Commands;
using Ixdalin.Ace.Api.Services.Loggifier;
using Ixdalin.Ace.Api.Services.Loggifier.Persistence;
using Ixdalin.Ace.Commands;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Events;
using Ixdalin.Ace.Hosting.Queries;
using Ixdalin.Ace.LicClient.Framework;
using Ixdalin.Ace.LicClient.Native;
using Ixdalin.Ace.Queries;
using Microsoft.AspNetCore.Hosting;

namespace Ixdalin.Ace.Api.Infrastructure.AutofacModules
{
    /// <summary>
    /// Represents an module to register ACS specific services.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AceModule : Module
    {
        /// <summary>
        /// Held only to choose the offset store in Load.
        /// </summary>
        private readonly IHostingEnvironment _environment;

        /// <summary>
        /// Initializes a new instance of the <see cref="AceModule"/> class.
        /// </summary>
        /// <param name="environment">The hosting environment.</param>
        public AceModule(IHostingEnvironment environment)
        {
            _environment = environment;
        }

        /// <inheritdoc/>
        protected override void Load(ContainerBuilder builder)
        {
            // The default options object is registered as an instance, so every consumer gets that
            // same object.
            builder.RegisterInstance(LoggifierEventProcessorOptions.Default);

            // Register event offset store
            if (_environment.IsDevelopment())
            {
                // In development, one InMemoryEventOffsetStore instance is built here and shared
                // by every resolve. Other environments get a new RegistryEventOffsetStore per
                // dependency.
                builder.RegisterInstance(new InMemoryEventOffsetStore(-1))
                    .As<IEventOffsetStore>();
            }
            else
            {
                builder.RegisterType<RegistryEventOffsetStore>()
                    .As<IEventOffsetStore>();
            }

            builder.RegisterType<AceClientLogger>()
                .As<IAceLogger>();

            // Single instance, so every resolve of IEventManager returns the same manager.
            builder.RegisterType<EventManager>()
                .As<IEventManager>()
                .SingleInstance();

            builder.RegisterType<LoggifierAdapterFactory>()
                .As<ILoggifierAdapterFactory>();

            builder.RegisterType<EventManagerOptionsProvider>()
                .As<ISettingsProvider<EventManagerOptions>>()
                .SingleInstance();

            // CommandService uses this factory to create a proxy for each command; its options
            // come from the singleton provider below.
            builder.RegisterType<CommandProxyFactory>()
                .As<ICommandProxyFactory>();

            builder.RegisterType<CommandProxyFactoryOptionsProvider>()
                .As<ISettingsProvider<CommandProxyFactoryOptions>>()
                .SingleInstance();

            builder.RegisterType<EventStreamFactory>()
                .As<IEventStreamFactory>()
                .SingleInstance();

            builder.RegisterType<EventStreamRepository>()
                .As<IEventStreamRepository>()
                .SingleInstance();

            builder.RegisterType<DeviceIdResolver>()
                .As<IDeviceIdResolver>();

            builder.RegisterType<EventAdapter>()
                .As<IEventAdapter>();

            // Registered as a single instance, so whatever it caches is shared across resolves.
            builder.RegisterType<DeviceInfoCache>()
                .As<IDeviceInfoCache>()
                .SingleInstance();

            // A new CommandService is created per resolve, built from the ICommandProxyFactory and
            // IDeviceQueries registered in this module plus a logger.
            builder.RegisterType<CommandService>()
                .As<ICommandService>();

            builder.RegisterType<ConnectionStringProvider>()
                .As<IConnectionStringProvider>()
                .SingleInstance();

            builder.RegisterType<EventTypeQueries>()
                .As<IEventTypeQueries>();

            builder.RegisterType<DeviceTypeQueries>()
                .As<IDeviceTypeQueries>();

            builder.RegisterType<DeviceQueries>()
                .As<IDeviceQueries>();

            builder.RegisterType<PatrolReaderQueries>()
                .As<IPatrolReaderQueries>();

            builder.RegisterType<AreaQueries>()
                .As<IAreaQueries>();

            builder.RegisterType<ThreatLevelQueries>()
                .As<IThreatLevelQueries>();

            builder.RegisterType<WorkstationQueries>()
                .As<IWorkstationQueries>();

            builder.RegisterType<LicenseRequestService>()
                .As<ILicenseRequestService>();

            // The license client adapter is shared, while LicenseCache and LicenseRequestService
            // are created per resolve.
            builder.RegisterType<LicenseClientAdapter>()
                .As<ILicenseClient>()
                .SingleInstance();

            builder.RegisterType<LicenseCache>()
                .As<ILicenseCache>();
        }
    }
}
