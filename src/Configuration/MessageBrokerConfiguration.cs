/*
 * Wires the service's three message consumers into MassTransit over RabbitMQ. ConfigureContainer
 * registers them with Autofac, and ConfigureEndpoints attaches them to one receive endpoint.
 */
using Autofac;
using Ixdalin.Ace.Api.Consumers;
using Ixdalin.MessageBroker.Integration.Configuration;
using MassTransit;
using MassTransit.AutofacIntegration;
using MassTransit.RabbitMqTransport;

namespace Ixdalin.Ace.Api.Configuration
{
    internal class MessageBrokerConfiguration : IMessageBrokerConfiguration
    {
        public void ConfigureContainer(IContainerBuilderConfigurator config)
        {
            // ConfigureConsumer below resolves consumers from this registration, so each consumer
            // must be added both here and on the endpoint.
            config.AddConsumer<CommandExecutionConsumer>();
            config.AddConsumer<VersionConsumer>();
            config.AddConsumer<LicenseRequestConsumer>();
        }

        public void ConfigureEndpoints(IComponentContext context, IRabbitMqBusFactoryConfigurator config)
        {

            config.ReceiveEndpoint(ec =>
            {
                ec.ConfigureConsumer<CommandExecutionConsumer>(context);
                ec.ConfigureConsumer<VersionConsumer>(context);
                ec.ConfigureConsumer<LicenseRequestConsumer>(context);
            });
        }
    }
}
