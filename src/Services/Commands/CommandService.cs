/*
 * Executes one command against a device through a command proxy. ExecuteCommandAsync first builds
 * the proxy, which needs a user and workstation from the context and a MAC id resolved from the
 * device query, then asks the proxy factory for it. The requested command type is translated for a
 * few aliases and sent with a fresh GUID id and the parameters. The proxy's result is copied into
 * an AcsCommandResult with a string payload, and the proxy is disposed once execution has been
 * attempted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.Ace.Api.Models;
using Ixdalin.Ace.Commands;
using Ixdalin.Ace.Queries;
using Ixdalin.Ace.Queries.Models;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Services.Commands
{
    public class CommandService : ICommandService
    {
        private readonly ILogger<CommandService> _logger;
        private readonly ICommandProxyFactory _proxyFactory;
        private readonly IDeviceQueries _deviceQueries;

        public CommandService(ILogger<CommandService> logger, ICommandProxyFactory proxyFactory, IDeviceQueries deviceQueries)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _proxyFactory = proxyFactory ?? throw new ArgumentNullException(nameof(proxyFactory));
            _deviceQueries = deviceQueries ?? throw new ArgumentNullException(nameof(deviceQueries));
        }

        public async Task<AcsCommandResult> ExecuteCommandAsync(AcsCommandContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Any failure to build a proxy, whether a missing user, workstation or MAC id or a
            // throwing factory, arrives here as null and becomes a 500 result rather than an
            // exception. Exceptions from the device query itself are not caught and propagate.
            ICommandProxy proxy = await GetProxyAsync(context);
            if (proxy == null)
            {
                return InternalServerError("Failed to create command proxy.");
            }

            string commandTypeId;
            // Door- and reader-specific names map to the generic command; e.g.
            // "DoorRestoreConfiguration" and "ReaderRestoreConfiguration" both become
            // "RestoreConfiguration". Unknown names pass through unchanged.
            switch (context.CommandTypeId)
            {
                case "EnableManualModeDoor":
                    commandTypeId = "EnableManualMode";
                    break;
                case "DisableManualModeDoor":
                    commandTypeId = "DisableManualMode";
                    break;
                case "ReaderRestoreConfiguration":
                case "DoorRestoreConfiguration":
                    commandTypeId = "RestoreConfiguration";
                    break;
                default:
                    commandTypeId = context.CommandTypeId;
                    break;
            }

            try
            {
                _logger.LogInformation("Sending '{CommandTypeId}' for device {DeviceId}", commandTypeId, context.DeviceId);

                // Each execution gets a new GUID as its command id, and the parameters default to
                // an empty dictionary.
                var commandContext = new CommandContext
                {
                    Id = Guid.NewGuid()
                        .ToString(),
                    Parameters = context.Parameters ?? new Dictionary<string, string>()
                };

                // Execute is synchronous; a null result is replaced by a 500 failure, so Ok always
                // gets a value.
                CommandResult result = proxy.Execute(commandTypeId, context.DeviceId, commandContext) ?? new CommandResult
                {
                    Success = false,
                    ErrorCode = 500,
                    ErrorMessage = "Command execution failed due to internal server error."
                };

                AcsCommandResult commandResult = Ok(result);

                _logger.LogInformation("Responded to '{CommandTypeId}' for device {DeviceId} with code {ErrorCode}", commandTypeId, context.DeviceId,
                    commandResult.ErrorCode);

                return commandResult;
            }
            catch (Exception exception)
            {
                // Errors from Execute or Ok are logged with the mapped command type and rethrown
                // to the caller.
                _logger.LogError(exception, "Execution of '{CommandTypeId}' for device {DeviceId} failed", commandTypeId, context.DeviceId);

                throw;
            }
            finally
            {
                // Runs after success and failure alike. DisposeProxy swallows its own errors, so
                // they cannot replace the result or the original exception.
                DisposeProxy(proxy);
            }
        }

        private static AcsCommandResult InternalServerError(string message) => new AcsCommandResult
        {
            Success = false,
            ErrorCode = 500,
            ErrorMessage = message ?? "Command execution failed due to internal server error."
        };

        /// <summary>
        /// Copies the proxy payload into strings. Null values become the text "&lt;null&gt;", and
        /// entries with null or empty keys are dropped, so {"a": 1, "": 2, "b": null} becomes {"a":
        /// "1", "b": "&lt;null&gt;"}. A repeated key makes Add throw.
        /// </summary>
        private static AcsCommandResult Ok(CommandResult result)
        {
            var payload = new Dictionary<string, string>();

            if (result.Payload != null)
            {
                foreach (KeyValuePair<string, object> kvp in result.Payload)
                {
                    string key = kvp.Key;
                    string value = kvp.Value != null ? kvp.Value.ToString() : "<null>";

                    if (!string.IsNullOrEmpty(key))
                    {
                        payload.Add(key, value);
                    }
                }
            }

            return new AcsCommandResult
            {
                Success = result.Success,
                ErrorCode = result.ErrorCode,
                ErrorMessage = result.ErrorMessage,
                Payload = payload
            };
        }

        /// <summary>
        /// Returns null instead of throwing when a proxy cannot be made, logging why; the factory's
        /// exception is reduced to its message.
        /// </summary>
        private async Task<ICommandProxy> GetProxyAsync(AcsCommandContext context)
        {
            string username = context.UserId;

            if (string.IsNullOrEmpty(username))
            {
                _logger.LogError("Cannot create proxy without a user.");
                return null;
            }

            string workstationName = context.WorkstationName;

            if (string.IsNullOrEmpty(workstationName))
            {
                _logger.LogError("Failed to resolve caller origin");
                return null;
            }

            string macId = await GetMacIdAsync(context.DeviceId);

            if (macId == null)
            {
                _logger.LogError("Cannot create proxy without MAC id");
                return null;
            }

            try
            {
                var options = new CommandProxyCreateOptions
                {
                    UserName = username,
                    WorkstationName = workstationName,
                    MacId = macId
                };

                return _proxyFactory.Create(options);
            }
            catch (Exception exception)
            {
                _logger.LogError("Failed to create proxy for {macId}: {exception}", macId, exception.Message);

                return null;
            }
        }

        /// <summary>
        /// Only proxies that implement IDisposable are disposed.
        /// </summary>
        private void DisposeProxy(ICommandProxy proxy)
        {
            if (proxy == null)
            {
                return;
            }

            try
            {
                (proxy as IDisposable)?.Dispose();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to dispose command proxy");
            }
        }

        /// <summary>
        /// Takes the first device the query returns. A device of type "MAC" yields its own Id, and
        /// any other device yields its ParentMac when that is set. If there is no record, or
        /// neither value applies, it logs an error and returns null.
        /// </summary>
        private async Task<string> GetMacIdAsync(string deviceId)
        {
            var query = new AceDeviceQuery
            {
                DeviceId = deviceId,
                DivisionIds = null
            };

            DeviceQueryResult result = await _deviceQueries.QueryAsync(query);
            AceDevice device = result.Records.FirstOrDefault();

            if (device != null)
            {
                if (device.Type == "MAC")
                {
                    return device.Id;
                }

                if (!string.IsNullOrEmpty(device.ParentMac))
                {
                    return device.ParentMac;
                }
            }

            _logger.LogError("Fail to resolve MAC id for {deviceId}", deviceId);

            return null;
        }
    }
}
