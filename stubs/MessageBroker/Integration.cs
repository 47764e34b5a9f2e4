// Stand-in for the maker's message broker integration library (and for MassTransit.Autofac, which
// no registry here serves): it builds one real MassTransit bus over RabbitMQ inside Autofac and
// starts it as a hosted service.
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using GreenPipes;
using Ixdalin.MessageBroker.Integration.Configuration;
using Ixdalin.MessageBroker.Integration.Options;
using MassTransit;
using MassTransit.AutofacIntegration;
using MassTransit.Context;
using MassTransit.RabbitMqTransport;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MassTransit.AutofacIntegration
{
    public interface IContainerBuilderConfigurator
    {
        void AddConsumer<T>() where T : class, IConsumer;
    }

    public static class AutofacReceiveEndpointExtensions
    {
        /// <summary>
        /// Connects consumer T to the endpoint; each message gets its T from a lifetime scope of its own.
        /// </summary>
        public static void ConfigureConsumer<T>(this IReceiveEndpointConfigurator configurator, IComponentContext context)
            where T : class, IConsumer
        {
            configurator.Consumer(new LifetimeScopeConsumerFactory<T>(context.Resolve<ILifetimeScope>()));
        }

        private class LifetimeScopeConsumerFactory<TConsumer> : IConsumerFactory<TConsumer>
            where TConsumer : class
        {
            private readonly ILifetimeScope _scope;

            public LifetimeScopeConsumerFactory(ILifetimeScope scope)
            {
                _scope = scope;
            }

            public async Task Send<TMessage>(ConsumeContext<TMessage> context, IPipe<ConsumerConsumeContext<TConsumer, TMessage>> next)
                where TMessage : class
            {
                using (var messageScope = _scope.BeginLifetimeScope())
                {
                    var consumer = messageScope.Resolve<TConsumer>();
                    await next.Send(new ConsumerConsumeContextScope<TConsumer, TMessage>(context, consumer)).ConfigureAwait(false);
                }
            }

            public void Probe(ProbeContext context)
            {
                context.CreateConsumerFactoryScope<TConsumer>("autofac");
            }
        }
    }
}

namespace Ixdalin.MessageBroker.Integration.Options
{
    public class MessageBrokerSettings
    {
        public string Host { get; set; }
        public string VirtualHost { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}

namespace Ixdalin.MessageBroker.Integration.Configuration
{
    public interface IMessageBrokerConfiguration
    {
        void ConfigureContainer(IContainerBuilderConfigurator config);
        void ConfigureEndpoints(IComponentContext context, IRabbitMqBusFactoryConfigurator config);
    }
}

namespace Ixdalin.MessageBroker.Integration
{
    public interface IMessageBrokerStateProvider
    {
        bool IsBusReady { get; }
    }

    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Registers the configuration's consumers and one RabbitMQ bus, with the host from
        /// MessageBrokerSettings and the configuration's endpoints.
        /// </summary>
        public static void AddMessageBroker(this ContainerBuilder builder, IMessageBrokerConfiguration configuration, bool isDevelopment)
        {
            configuration.ConfigureContainer(new ContainerBuilderConfigurator(builder));

            builder.Register(c =>
                {
                    var context = c.Resolve<IComponentContext>();
                    var settings = context.Resolve<MessageBrokerSettings>();
                    return Bus.Factory.CreateUsingRabbitMq(config =>
                    {
                        config.Host(settings.Host, settings.VirtualHost ?? "/", host =>
                        {
                            host.Username(settings.Username);
                            host.Password(settings.Password);
                        });
                        configuration.ConfigureEndpoints(context, config);
                    });
                })
                .As<IBusControl>()
                .As<IBus>()
                .As<IPublishEndpoint>()
                .SingleInstance();

            builder.RegisterType<MessageBrokerStateProvider>()
                .As<IMessageBrokerStateProvider>()
                .SingleInstance();
        }

        private class ContainerBuilderConfigurator : IContainerBuilderConfigurator
        {
            private readonly ContainerBuilder _builder;

            public ContainerBuilderConfigurator(ContainerBuilder builder)
            {
                _builder = builder;
            }

            public void AddConsumer<T>() where T : class, IConsumer
            {
                _builder.RegisterType<T>();
            }
        }

        private class MessageBrokerStateProvider : IMessageBrokerStateProvider
        {
            private readonly IBusControl _bus;

            public MessageBrokerStateProvider(IBusControl bus)
            {
                _bus = bus;
            }

            public bool IsBusReady => _bus.CheckHealth().Status == BusHealthStatus.Healthy;
        }
    }
}

namespace Ixdalin.MessageBroker.Integration.Services
{
    /// <summary>
    /// Starts the bus in the background, retrying while RabbitMQ is unreachable, so the host's
    /// start is not held up; stops it on shutdown.
    /// </summary>
    public class MessageBrokerService : IHostedService
    {
        private readonly IBusControl _bus;
        private readonly ILogger<MessageBrokerService> _logger;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private Task _starting = Task.CompletedTask;

        public MessageBrokerService(IBusControl bus, ILogger<MessageBrokerService> logger)
        {
            _bus = bus;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _starting = Task.Run(async () =>
            {
                while (!_stopping.IsCancellationRequested)
                {
                    try
                    {
                        await _bus.StartAsync(_stopping.Token);
                        _logger.LogInformation("Message broker bus started");
                        return;
                    }
                    catch (Exception exception) when (!_stopping.IsCancellationRequested)
                    {
                        _logger.LogWarning("Message broker unreachable, retrying in 5 seconds: {Message}", exception.Message);
                        await Task.Delay(5000, _stopping.Token);
                    }
                }
            });

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _stopping.Cancel();
            try
            {
                await _starting;
            }
            catch (Exception)
            {
                // A start still retrying when the stop comes ends with its last failure.
            }

            await _bus.StopAsync(cancellationToken);
        }
    }
}
