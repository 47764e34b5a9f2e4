// Stand-in for the engine's event and logbook client libraries. The engine's main logbook is the
// file logbook.txt in the master folder (AceOptions:MasterAddress), one event a line as JSON; the
// adapter delivers its lines to the client and keeps watching the file for lines added later.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.Loggifier.Client;
using Ixdalin.Ace.Loggifier.Client.Exceptions;
using Ixdalin.Ace.Loggifier.Client.Filters;
using Ixdalin.Ace.Services.Framework.Events;
using Ixdalin.Ace.Services.Framework.Events.Filters;
using Newtonsoft.Json;

namespace Ixdalin.Ace.Services.Framework.Events
{
    public enum PatrolMessageIds
    {
        ACCESS_REQUEST = 1
    }

    public class AceEvent
    {
        public long LogNumber { get; set; }
        public string MessageId { get; set; }
        public DateTimeOffset CreationTime { get; set; }
        public DateTimeOffset LogTime { get; set; }
        public string Sender { get; set; }
        public IDictionary<string, string> Items { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> OptionalItems { get; set; } = new Dictionary<string, string>();
    }
}

namespace Ixdalin.Ace.Services.Framework.Events.Filters
{
    public class EventFilter
    {
        public EventFilter(string name, long startLogNo)
        {
            Name = name;
            StartLogNo = startLogNo;
        }

        public string Name { get; }
        public long StartLogNo { get; }
        public int? Limit { get; set; }
    }
}

namespace Ixdalin.Ace.Loggifier.Client
{
    public enum LogbookType
    {
        Main
    }

    public class NotificationOptions
    {
        public long LogNo { get; set; }
        public int? Limit { get; set; }
        public LogbookType LogbookType { get; set; }
    }

    public interface ILoggifierClient
    {
        string ClientName { get; set; }
        long LastLogNo { get; set; }
        DateTime LastNotification { get; set; }
        void OnNotification(string message);
        void OnAlive();
        void OnStop();
        void OnTerminate();
    }

    public interface ILoggifierAdapter : IDisposable
    {
        void Initialize(Ixdalin.Ace.Events.LoggifierOptions options, ILoggifierClient client);
        void StartNotification(NotificationOptions options, LogbookFilter filter);
        void StopNotification();
    }
}

namespace Ixdalin.Ace.Loggifier.Client.Filters
{
    public class LogbookFilter
    {
        public string Name { get; set; }
    }

    public static class EventFilterExtensions
    {
        public static LogbookFilter AsLogbookFilter(this EventFilter filter) => new LogbookFilter { Name = filter.Name };
    }
}

namespace Ixdalin.Ace.Loggifier.Client.Exceptions
{
    public enum LoggifierErrorCode
    {
        DatabaseConnectionError,
        DatabaseError
    }

    public class LoggifierException : Exception
    {
        public LoggifierException(LoggifierErrorCode errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public LoggifierErrorCode ErrorCode { get; }
    }
}

namespace Ixdalin.Ace.Events
{
    public class EventManagerOptions
    {
        public string MasterAddress { get; set; }
        public string DbConnection { get; set; }
        public string DbDriver { get; set; }
    }

    public interface IEventManager
    {
    }

    public class EventManager : IEventManager
    {
    }

    public class LoggifierOptions
    {
        public string ClientName { get; set; }
        public string MasterAddress { get; set; }
        public string DbConnection { get; set; }
        public string DbDriver { get; set; }
    }

    public interface ILoggifierAdapterFactory
    {
        ILoggifierAdapter Create();
    }

    public class LoggifierAdapterFactory : ILoggifierAdapterFactory
    {
        private readonly IAceLogger _logger;

        public LoggifierAdapterFactory(IAceLogger logger)
        {
            _logger = logger;
        }

        public ILoggifierAdapter Create() => new LoggifierAdapter(_logger);
    }

    /// <summary>
    /// Reads one logbook line, a JSON object, as an event.
    /// </summary>
    public class EventMessageParser
    {
        public bool TryParse(string message, out AceEvent aceEvent)
        {
            try
            {
                aceEvent = JsonConvert.DeserializeObject<AceEvent>(message);
            }
            catch (JsonException)
            {
                aceEvent = null;
            }

            return aceEvent?.MessageId != null;
        }
    }

    /// <summary>
    /// Delivers the logbook's lines from a log number on, then the lines added later, on a task of
    /// its own; a new delivery begins only after the previous one has ended.
    /// </summary>
    public sealed class LoggifierAdapter : ILoggifierAdapter
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan AliveInterval = TimeSpan.FromSeconds(10);

        private readonly IAceLogger _logger;
        private readonly EventMessageParser _parser = new EventMessageParser();
        private readonly object _sync = new object();
        private ILoggifierClient _client;
        private string _path;
        private CancellationTokenSource _delivery;
        private Task _deliveryTask = Task.CompletedTask;

        public LoggifierAdapter(IAceLogger logger)
        {
            _logger = logger;
        }

        public void Initialize(LoggifierOptions options, ILoggifierClient client)
        {
            var path = Path.Combine(options.MasterAddress ?? string.Empty, "logbook.txt");
            if (!File.Exists(path))
            {
                throw new LoggifierException(LoggifierErrorCode.DatabaseConnectionError, $"No logbook at '{path}'.");
            }

            _path = path;
            _client = client;
            _logger.LogInformation("Client {ClientName} connected to logbook {Path}", options.ClientName, path);
        }

        public void StartNotification(NotificationOptions options, LogbookFilter filter)
        {
            lock (_sync)
            {
                EndDelivery();
                var delivery = _delivery = new CancellationTokenSource();
                _deliveryTask = _deliveryTask.ContinueWith(_ => Deliver(options.LogNo, delivery.Token), TaskScheduler.Default);
            }
        }

        public void StopNotification()
        {
            lock (_sync)
            {
                EndDelivery();
            }

            _client.OnStop();
        }

        public void Dispose()
        {
            lock (_sync)
            {
                EndDelivery();
            }
        }

        private void EndDelivery()
        {
            _delivery?.Cancel();
            _delivery = null;
        }

        private void Deliver(long logNo, CancellationToken token)
        {
            _logger.LogDebug("Delivering logbook {Path} from log number {LogNo}", _path, logNo);
            long position = 0;
            var nextAlive = DateTime.UtcNow + AliveInterval;

            while (!token.IsCancellationRequested)
            {
                byte[] added;
                try
                {
                    using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Position = position;
                        added = new byte[Math.Max(0, stream.Length - position)];
                        stream.ReadExactly(added);
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    _logger.LogError("Logbook {Path} can no longer be read: {Message}", _path, exception.Message);
                    _client.OnTerminate();
                    return;
                }

                // Only whole lines are delivered; a line still being written waits for the next read.
                var length = Array.LastIndexOf(added, (byte)'\n') + 1;
                position += length;
                foreach (var line in Encoding.UTF8.GetString(added, 0, length).Split('\n'))
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (_parser.TryParse(line, out var aceEvent) && aceEvent.LogNumber >= logNo)
                    {
                        _client.OnNotification(line.TrimEnd('\r'));
                    }
                }

                if (DateTime.UtcNow >= nextAlive)
                {
                    _client.OnAlive();
                    nextAlive = DateTime.UtcNow + AliveInterval;
                }

                token.WaitHandle.WaitOne(PollInterval);
            }
        }
    }
}
