/*
 * A MassTransit bus on the local RabbitMQ that tests use to watch what the service publishes and
 * to send it requests. Handlers registered through Keep put each received message into a blocking
 * queue for its registered type. Next takes from that queue with a timeout, and RequestAsync sends
 * a request and waits for a typed response. StartAsync must be awaited before use, and
 * DisposeAsync stops the bus.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Ixdalin.Ace.Contracts;
using Ixdalin.MessageBroker.Contracts.Facts.Versions;
using MassTransit;
using MassTransit.RabbitMqTransport;

namespace Ixdalin.Ace.Api.Tests
{
    /// <summary>
    /// A bus on the local RabbitMQ that keeps what the service publishes and sends its requests.
    /// </summary>
    public sealed class TestBus : IAsyncDisposable
    {
        /// <summary>
        /// One blocking queue per message type, created on first use by a handler or by Next, so a
        /// test can start waiting before anything arrives.
        /// </summary>
        private readonly ConcurrentDictionary<Type, BlockingCollection<object>> _received = new ConcurrentDictionary<Type, BlockingCollection<object>>();

        private TestBus()
        {
            Bus = MassTransit.Bus.Factory.CreateUsingRabbitMq(config =>
            {
                // Connects to the default virtual host with the guest account.
                config.Host("localhost", "/", host =>
                {
                    host.Username("guest");
                    host.Password("guest");
                });
                // The handlers registered here subscribe this endpoint to those message types, so
                // their published messages reach it.
                config.ReceiveEndpoint(endpoint =>
                {
                    // One message at a time, so they are kept in the order they were published.
                    endpoint.PrefetchCount = 1;
                    Keep<LoggifierPublisherConnected>(endpoint);
                    Keep<LoggifierPublisherDisconnected>(endpoint);
                    Keep<AcsEvent>(endpoint);
                    // Subscribing to the IVersionFact interface lets the endpoint receive messages
                    // published as that type.
                    Keep<IVersionFact>(endpoint);
                });
            });
        }

        public IBusControl Bus { get; }

        public static async Task<TestBus> StartAsync()
        {
            var bus = new TestBus();
            await bus.Bus.StartAsync();
            return bus;
        }

        /// <summary>
        /// The next message of type T, or null when none arrives in time.
        /// </summary>
        public T Next<T>(TimeSpan timeout) where T : class
        {
            // TryTake blocks up to the timeout and removes the message, so each call returns the
            // next message not yet taken.
            return Received(typeof(T)).TryTake(out var message, timeout) ? (T)message : null;
        }

        public async Task<TResponse> RequestAsync<TRequest, TResponse>(object values, TimeSpan timeout)
            where TRequest : class where TResponse : class
        {
            // MassTransit builds the TRequest message from the given values object and waits up to
            // the timeout for a TResponse.
            var response = await Bus.CreateRequestClient<TRequest>(timeout).GetResponse<TResponse>(values);
            return response.Message;
        }

        public ValueTask DisposeAsync()
        {
            return new ValueTask(Bus.StopAsync());
        }

        private void Keep<T>(IRabbitMqReceiveEndpointConfigurator endpoint) where T : class
        {
            endpoint.Handler<T>(context =>
            {
                // Messages are stored under the registered type T, not their runtime type, so
                // Next<IVersionFact> finds version facts.
                Received(typeof(T)).Add(context.Message);
                return Task.CompletedTask;
            });
        }

        private BlockingCollection<object> Received(Type type)
        {
            return _received.GetOrAdd(type, _ => new BlockingCollection<object>());
        }
    }
}
