/*
 * Reads events from an event stream into a bounded in-memory queue and republishes them one by one
 * on the message bus, recording each published offset in an offset store. StartAsync waits for the
 * bus, publishes a Hello, opens the stream and launches the publish loop. StopAsync stops the
 * loop, closes the stream, persists the offset and publishes a Goodbye. The stream callback
 * OnEvent fills the queue and PublishAsync drains it; when the queue stays full the stream is
 * paused, and the publish loop resumes it from the last queued position. An unexpected stream
 * close can schedule a reconnect, and fatal start, reconnect or publish errors end the process
 * with a negative exit code.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ace.Api.Application.Services.Events;
using Ixdalin.Ace.Api.Services.Loggifier.Models;
using Ixdalin.Ace.Contracts;
using Ixdalin.Ace.Loggifier.Client.Exceptions;
using Ixdalin.Ace.Services.Framework.Events;
using MassTransit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using IHostingEnvironment = Microsoft.AspNetCore.Hosting.IHostingEnvironment;
using Ixdalin.Ace.Api.Extensions;
using Ixdalin.MessageBroker.Integration;

namespace Ixdalin.Ace.Api.Services.Loggifier
{
    public class LoggifierEventProcessor : ILoggifierEventProcessor, IHostedService
    {
        /// <summary>
        /// Upper bound on each bus publish: 5 seconds in Development, 30 seconds otherwise, as set
        /// in the constructor.
        /// </summary>
        private readonly TimeSpan _publishTimeout;
        /// <summary>
        /// Client id passed to the stream factory; in Development it is prefixed with the machine
        /// name, so clients on different machines get different ids.
        /// </summary>
        private readonly string _clientId;
        /// <summary>
        /// One id per processor instance, set as ConversationId on every message this instance
        /// publishes, so its Hello, its events and its Goodbye share it.
        /// </summary>
        private readonly Guid _conversationId;

        private readonly ILogger<LoggifierEventProcessor> _logger;
        private readonly LoggifierEventProcessorOptions _options;
        private readonly IPublishEndpoint _publishEndpoint;
        private readonly IMessageBrokerStateProvider _messageBrokerStateProvider;
        private readonly IEventOffsetStore _eventOffsetStore;
        private readonly IEventStreamFactory _streamFactory;
        private readonly IEventAdapter _eventAdapter;
        /// <summary>
        /// Bounded hand-off between the stream callback and the publish loop, with capacity 5 in
        /// Development and 256 otherwise; items left in it stay for a later publish loop of the
        /// same instance.
        /// </summary>
        private readonly BlockingCollection<AceEvent> _eventsQueue;
        /// <summary>
        /// Guards the stream, _streamPaused and the start, pause and resume transitions; Monitor
        /// locks are reentrant, so StartLoggifierStream can call ResumeLoggifierStream while
        /// holding it.
        /// </summary>
        private readonly object _streamLock = new object();

        /// <summary>
        /// Stream position of the newest queued event, from which a resume restarts; -1 means no
        /// position. It is written by the stream callback and read under _streamLock, so it is only
        /// accessed through Interlocked, which keeps the 64-bit value from tearing.
        /// </summary>
        private long _lastOffset;

        /// <summary>
        /// True while the stream is not delivering; it starts true so the first
        /// ResumeLoggifierStream calls Start, and OnStopped sets it back so a later restart starts
        /// again.
        /// </summary>
        private bool _streamPaused = true;
        /// <summary>
        /// Set when an event fails to queue, until the stream is resumed: the events delivered
        /// before the pause takes effect are dropped too, so that they are replayed in order.
        /// </summary>
        private volatile bool _queueFull;
        private IEventStream _eventStream;
        private CancellationTokenSource _receiveCts;

        private Task _publishTask;
        private CancellationTokenSource _publishCts;

        private Task _reconnectTask;
        private CancellationTokenSource _reconnectCts;

        /// <summary>
        /// Set by StopAsync and FatalExit; it suppresses reconnects and keeps the publish loop's
        /// cancellation from being handled as fatal.
        /// </summary>
        private bool _stopping;

        public LoggifierEventProcessor(
            ILogger<LoggifierEventProcessor> logger,
            IHostingEnvironment environment,
            LoggifierEventProcessorOptions options,
            IPublishEndpoint publishEndpoint,
            IMessageBrokerStateProvider messageBrokerStateProvider,
            IEventOffsetStore eventOffsetStore,
            IEventStreamFactory streamFactory,
            IEventAdapter eventAdapter)
        {
            _logger = logger;
            _options = options;
            _publishEndpoint = publishEndpoint;
            _messageBrokerStateProvider = messageBrokerStateProvider;
            _eventOffsetStore = eventOffsetStore;
            _streamFactory = streamFactory;
            _eventAdapter = eventAdapter;

            _clientId = environment.IsDevelopment() ? $"{Environment.MachineName}/{nameof(LoggifierEventProcessor)}" : nameof(LoggifierEventProcessor);
            _publishTimeout = environment.IsDevelopment() ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(30);
            
            var queueSize = environment.IsDevelopment() ? 5 : 256;
            _eventsQueue = new BlockingCollection<AceEvent>(queueSize);
            _conversationId = NewId.NextGuid();

            // Seeds the resume position from the store, so the first Start continues after the
            // stored offset, or uses -1 when the store has none.
            Interlocked.Exchange(ref _lastOffset, _eventOffsetStore.LastEventOffset);
        }

        /// <summary>
        /// Returns at once and runs the startup loop in the background, so host startup is not
        /// blocked while the broker is unavailable. Only LoggifierException is retried; cancelling
        /// the token ends the loop; any other error ends the process with code -500.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting LoggifierEventProcessor...");

            Task.Run(
                async () =>
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            while (!_messageBrokerStateProvider.IsBusReady)
                            {
                                _logger.LogInformation("Message Broker not ready yet. Waiting 5 seconds...");
                                await Task.Delay(5000, cancellationToken);
                            }
                            
                            // Hello goes out before the stream opens, so the bus gets the start
                            // offset before any event; StartPublishing only launches the loop and
                            // returns, so the break follows at once.
                            await PublishHello(cancellationToken);
                            StartLoggifierStream();
                            await StartPublishing();
                            break;
                        }
                        catch (LoggifierException exception)
                        {
                            _logger.LogError(exception, "Error while starting loggifier connection. Retrying in 3 seconds...");

                            // Tears down a partial start (an opened stream or a running loop)
                            // before the next attempt, without persisting the offset.
                            StopLoggifierStream(false);
                            await StopPublishing();
                            await Task.Delay(3000, cancellationToken);
                        }
                        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                        {
                            // Ends the process with exit code -500; the filter excludes the
                            // cancelled case, so a shutdown during startup propagates the
                            // cancellation instead.
                            FatalExit(exception, "Error during start", 500);
                            throw;
                        }
                    }
                },
                cancellationToken);

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {   
            _logger.LogInformation("Stopping LoggifierEventProcessor...");

            // Set first, so that the publish loop's cancellation and the stream stop that follow
            // are not handled as fatal errors and do not trigger a reconnect. A pending reconnect
            // is cancelled, so it does not restart the stream after the stop.
            _stopping = true;
            _reconnectCts?.Cancel();

            await StopPublishing();
            StopLoggifierStream(true);

            try
            {
                await PublishGoodbye(cancellationToken);
            }
            catch (Exception)
            {
                _logger.LogWarning("Failed to send goodbye, event bus might be offline");
            }
        }

        private Task Publish<T>(T message, CancellationToken cancellationToken)
            where T : class
        {
            // Only exceptions thrown while starting the publish reach these handlers; a failure or
            // cancellation of the returned task surfaces where the caller awaits it.
            try
            {
                var publishTask = _publishEndpoint.Publish(
                    message,
                    publishContext => { publishContext.ConversationId = _conversationId; }
                );

                // The wait is cancelled by the caller's token or when _publishTimeout elapses,
                // whichever comes first; for example, in Development a publish still pending after
                // 5 seconds is cancelled.
                var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cancellationTokenSource.CancelAfter(_publishTimeout);

                var publishWithTimeout = publishTask.WithCancellation(cancellationTokenSource.Token);
                // The linked source and its timer are released once the wait has ended.
                publishWithTimeout.ContinueWith(_ => cancellationTokenSource.Dispose(), TaskScheduler.Default);
                return publishWithTimeout;
            }
            catch (OperationCanceledException exception)
            {
                _logger.LogError("Timeout on publish, event bus might be blocked: {exception}", exception);
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogError("Error on publish, event bus might be offline: {exception}", exception);
                throw;
            }
        }

        private Task PublishHello(CancellationToken cancellationToken)
        {
            // Carries the store's offset, which is the last one published and recorded, not the
            // queued position held in _lastOffset.
            var hello = new Hello(_conversationId, _eventOffsetStore.LastEventOffset);
            return Publish<LoggifierPublisherConnected>(hello, cancellationToken);
        }

        private Task PublishEvent(Api.Models.Events.AcsEvent acsEvent, CancellationToken cancellationToken)
        {
            // Published under the contract type, so MassTransit routes it as AcsEvent rather than
            // as the internal adapter class.
            var publisherEvent = new AcsEventAdapter(acsEvent);
            return Publish<Ixdalin.Ace.Contracts.AcsEvent>(publisherEvent, cancellationToken);
        }

        private Task PublishGoodbye(CancellationToken cancellationToken)
        {
            // During StopAsync this runs after StopLoggifierStream(true) has persisted the store's
            // offset, so it reports that same value.
            var goodbye = new Goodbye(_conversationId, _eventOffsetStore.LastEventOffset);
            return Publish<LoggifierPublisherDisconnected>(goodbye, cancellationToken);
        }

        private void StartLoggifierStream()
        {
            lock (_streamLock)
            {
                // Disposes any previous stream first, so only one stream delivers into the queue.
                // Under the lock, so the publish loop cannot resume the old or a missing stream.
                StopLoggifierStream(false);
                // A fresh receive token for the new stream; StopLoggifierStream above cancelled
                // the previous one.
                _receiveCts = new CancellationTokenSource();
                _eventStream = _streamFactory.CreateEventStream(_clientId, OnEvent, OnStopped);

                // Starts the new stream only when _streamPaused is true, which holds at first and
                // after OnStopped.
                ResumeLoggifierStream();
            }
        }

        private void ResumeLoggifierStream()
        {
            lock (_streamLock)
            {
                if (!_streamPaused)
                {
                    return;
                }

                var lastOffset = Interlocked.Read(ref _lastOffset);
                // Example: position 41 gives Start(42), while position -1 is passed on unchanged
                // as Start(-1).
                var startOffset = lastOffset != -1 ? lastOffset + 1 : -1;

                // Cleared before Start, so events from the restarted stream are queued again;
                // events dropped while it was set are delivered anew from startOffset.
                _queueFull = false;
                _eventStream.Start(startOffset);
                _streamPaused = false;
            }
        }

        private void PauseLoggifierStream()
        {
            lock (_streamLock)
            {
                if (_streamPaused)
                {
                    return;
                }

                // Reached from Task.Run in OnEvent, so the callback does not wait for the lock or
                // for Stop.
                _eventStream.Stop();
                _streamPaused = true;
            }
        }

        private void OnEvent(AceEvent aceEvent)
        {
            _logger.LogDebug("OnEvent: LogNo={LogNo}, EventTypeId={EventType}", aceEvent.LogNumber, aceEvent.MessageId);

            if (_queueFull)
            {
                return;
            }

            // Waits up to 500 ms for space in the queue. On success the resume position becomes
            // the event's offset, LogNumber - 1, so a resume continues after this event. Example:
            // event 42 sets the position to 41, and the next Start(42) begins at log number 43.
            if (_eventsQueue.TryAdd(aceEvent, TimeSpan.FromMilliseconds(500)))
            {
                Interlocked.Exchange(ref _lastOffset, aceEvent.LogNumber - 1);
            }
            else
            {
                _logger.LogWarning("OnEvent: Degradation while queueing event [{LogNo}: {EventType}], pausing stream...", aceEvent.LogNumber, aceEvent.MessageId);

                _queueFull = true;
                // Runs on the thread pool so OnEvent returns at once; until the pause takes
                // effect, later callbacks are dropped by the _queueFull check.
                Task.Run(() => PauseLoggifierStream());
            }
        }

        private void OnStopped(bool isExpected)
        {
            if (!isExpected)
            {
                _logger.LogWarning("Event stream closed");
            }

            lock (_streamLock)
            {
                // Marks the stream stopped, so the next Start or Resume calls Start again.
                _streamPaused = true;
            }

            // Example: an unexpected close with ReconnectOnError true schedules a reconnect; an
            // expected close, or ReconnectOnError false, only logs.
            var reconnect = !isExpected && _options.ReconnectOnError;
            if (reconnect == false)
            {
                _logger.LogWarning("Event stream closed, no re-connect is scheduled");
                return;
            }

            ScheduleReconnect();
        }

        private void ScheduleReconnect()
        {
            if (_stopping)
            {
                _logger.LogDebug("Re-connect ignored, service is stopping...");
                return;
            }

            // At most one reconnect runs at a time: an unfinished task blocks a new one, while a
            // finished or null task lets it through.
            var alreadyReconnecting = _reconnectTask?.IsCompleted == false;
            if (alreadyReconnecting)
            {
                _logger.LogWarning("Re-connect ignored, one is already in progress");
                return;
            }

            _reconnectCts = new CancellationTokenSource();
            // ReconnectAsync runs synchronously up to its first await, so without a ReconnectPause
            // the stream restart happens on the thread that called OnStopped.
            _reconnectTask = ReconnectAsync(_reconnectCts.Token);
        }

        private async Task ReconnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogWarning("Loggifier stream is re-connecting...");

                if (_options.ReconnectPause.HasValue)
                {
                    await Task.Delay(_options.ReconnectPause.Value, cancellationToken);
                }

                if (_options.RetryPolicy == null)
                {
                    // A single attempt; any failure falls to the catch below and ends the process.
                    StartLoggifierStream();
                }
                else
                {
                    // Retries StartLoggifierStream under the configured policy; the lambda logs
                    // each failure the policy reports, and a failure that escapes the policy ends
                    // the process.
                    _options.RetryPolicy.Execute(
                        StartLoggifierStream,
                        exception =>
                        {
                            _logger.LogWarning("Re-connect attempt failed, retrying again: {Exception}", exception);
                        },
                        cancellationToken);
                }

                // Cleared on success, so ScheduleReconnect sees no reconnect in progress.
                _reconnectTask = null;
                _reconnectCts = null;

                _logger.LogWarning("Loggifier stream is re-connected");
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Re-connect was canceled");
            }
            catch (Exception exception)
            {
                // Exit code -503.
                FatalExit(exception, "Unrecoverable error, re-connect to ACE has failed", 503);
                throw;
            }
        }

        private Task StartPublishing()
        {
            _publishCts = new CancellationTokenSource();
            _publishTask = PublishAsync(_publishCts.Token);

            return Task.CompletedTask;
        }

        private async Task PublishAsync(CancellationToken cancellationToken)
        {
            // Yields so that StartPublishing returns before the loop's first blocking Take can run
            // on the caller's thread.
            await Task.Yield();

            try
            {
                _logger.LogDebug("Starting publish task");

                while (!cancellationToken.IsCancellationRequested)
                {
                    // Blocks until an event is queued; cancelling the token makes Take throw
                    // OperationCanceledException.
                    var aceEvent = _eventsQueue.Take(cancellationToken);

                    var acsEvent = await TransformAsync(aceEvent);
                    // A null result means the transform failed: the event is skipped, with no
                    // offset update and no resume.
                    if (acsEvent != null)
                    {
                        await PublishEvent(acsEvent, cancellationToken);
                        // The offset is recorded only after the publish has completed, so a failed
                        // publish is not counted as sent.
                        _eventOffsetStore.UpdateEventOffset(acsEvent.Offset);

                        // Resumes a stream that a full queue paused, now that one slot has been
                        // freed; while the stream runs this does nothing.
                        ResumeLoggifierStream();
                    }
                }
            }
            catch (OperationCanceledException exception)
            {
                _logger.LogWarning("Publish task canceled");
                // During StopAsync, cancellation is the normal end of the loop; at any other time
                // it is fatal.
                if (!_stopping)
                {
                    HandleFatalPublishException(exception);
                }

                throw;
            }
            catch (Exception exception)
            {
                HandleFatalPublishException(exception);
                throw;
            }
            finally
            {
                // Cleared however the loop ends, so later StartPublishing or StopPublishing calls
                // see no running loop.
                _publishTask = null;
                _publishCts = null;

                _logger.LogDebug("Publish task stopped");
            }
        }

        private void StopLoggifierStream(bool persistOffset)
        {
            try
            {
                if (_eventStream != null)
                {
                    // The stream is disposed before the receive token is cancelled; a failure in
                    // either is only logged, and the stream reference is dropped regardless.
                    _eventStream.Dispose();
                    _logger.LogInformation("Loggifier stream stopped successfully");
                }

                _receiveCts?.Cancel();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error while disposing Loggifier stream");
            }
            finally
            {
                _eventStream = null;

                // Only StopAsync passes true, which writes the store's offset out before the
                // Goodbye.
                if (persistOffset)
                {
                    var lastOffset = _eventOffsetStore.LastEventOffset;

                    _eventOffsetStore.PersistEventOffset();
                    _logger.LogInformation("Loggifier stream stopped at offset: {LastOffset}", lastOffset);
                }
            }
        }

        private async Task StopPublishing()
        {
            try
            {
                _publishCts?.Cancel();

                if (_publishTask != null)
                {
                    // Cancelling makes the loop rethrow OperationCanceledException, which the
                    // catch below treats as a normal end.
                    await _publishTask;

                    _logger.LogInformation("Publishing task stopped");

                    // Unpublished events stay in _eventsQueue, and a later StartPublishing in this
                    // instance takes them first.
                    if (_eventsQueue.Count != 0)
                    {
                        _logger.LogWarning(
                            "Events queue still has {EventCount} entries, will be published on next restart",
                            _eventsQueue.Count);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Publish task canceled");
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error while stopping publishing task");
            }
        }

        private async Task<Api.Models.Events.AcsEvent> TransformAsync(AceEvent aceEvent)
        {
            try
            {
                // Exceptions become null, so one bad event is logged and skipped instead of ending
                // the publish loop.
                return await _eventAdapter.TransformAsync(aceEvent);
            }
            catch (Exception x)
            {
                _logger.LogError(x, "Failed to transform event with log no {LogNo} and type {EventTypeId}", aceEvent.LogNumber, aceEvent.MessageId);
                return null;
            }
        }

        private void FatalExit(Exception exception, string reason, int errorCode)
        {
            // Set first, so the publish loop's cancellation below is not handled as fatal again
            // and no reconnect is scheduled.
            _stopping = true;

            _logger.LogError(exception, "Stopping process: {Reason}", reason);

            StopLoggifierStream(false);
            // Blocks until the publish loop ends; HandleFatalPublishException clears _publishTask
            // first, so a call made from inside the loop does not wait on itself.
            StopPublishing().Wait();

            if (_eventsQueue.Count != 0)
            {
                _logger.LogWarning(
                    "Events queue still has {EventCount} entries, will be published on next restart",
                    _eventsQueue.Count);
            }

            // Example: errorCode 504 gives exit code -504.
            Environment.ExitCode = -errorCode;
            Environment.Exit(-errorCode);
        }

        private void HandleFatalPublishException(Exception exception)
        {
            // The failing loop is the current _publishTask; clearing it first keeps FatalExit's
            // StopPublishing from waiting on the task that is running this code.
            _publishTask = null;
            _publishCts = null;

            FatalExit(exception, "Unrecoverable error, publishing to RabbitMQ has failed", 504);
        }
    }
}
