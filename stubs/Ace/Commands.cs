// Stand-in for the engine's command client: a proxy for a controller (MAC) of the master named by
// the settings. The master is a folder; a command is logged and reported as executed.
using System;
using System.Collections.Generic;
using System.IO;
using Ixdalin.Ace.Common;

namespace Ixdalin.Ace.Commands
{
    public class CommandProxyFactoryOptions
    {
        public string MasterAddress { get; set; }
        public string DbConnection { get; set; }
        public string DbDriver { get; set; }
    }

    public class CommandProxyCreateOptions
    {
        public string UserName { get; set; }
        public string WorkstationName { get; set; }
        public string MacId { get; set; }
    }

    public class CommandContext
    {
        public string Id { get; set; }
        public IDictionary<string, string> Parameters { get; set; }
    }

    public class CommandResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public IDictionary<string, object> Payload { get; set; }
    }

    public interface ICommandProxy
    {
        CommandResult Execute(string commandTypeId, string deviceId, CommandContext context);
    }

    public interface ICommandProxyFactory
    {
        ICommandProxy Create(CommandProxyCreateOptions options);
    }

    public class CommandProxyFactory : ICommandProxyFactory
    {
        private readonly ISettingsProvider<CommandProxyFactoryOptions> _settingsProvider;
        private readonly IAceLogger _logger;

        public CommandProxyFactory(ISettingsProvider<CommandProxyFactoryOptions> settingsProvider, IAceLogger logger)
        {
            _settingsProvider = settingsProvider;
            _logger = logger;
        }

        public ICommandProxy Create(CommandProxyCreateOptions options)
        {
            var settings = _settingsProvider.GetSettings();
            if (!Directory.Exists(settings.MasterAddress))
            {
                throw new DirectoryNotFoundException($"Master '{settings.MasterAddress}' is not reachable.");
            }

            return new CommandProxy(_logger, options);
        }

        private sealed class CommandProxy : ICommandProxy, IDisposable
        {
            private readonly IAceLogger _logger;
            private readonly CommandProxyCreateOptions _options;

            public CommandProxy(IAceLogger logger, CommandProxyCreateOptions options)
            {
                _logger = logger;
                _options = options;
            }

            public CommandResult Execute(string commandTypeId, string deviceId, CommandContext context)
            {
                _logger.LogInformation("Command {CommandId}: {CommandTypeId} for device {DeviceId} on {MacId} by {UserName} at {WorkstationName}",
                    context.Id, commandTypeId, deviceId, _options.MacId, _options.UserName, _options.WorkstationName);

                return new CommandResult
                {
                    Success = true,
                    ErrorCode = 0,
                    Payload = new Dictionary<string, object>
                    {
                        ["CommandId"] = context.Id,
                        ["MacId"] = _options.MacId,
                        ["CommandTypeId"] = commandTypeId
                    }
                };
            }

            public void Dispose()
            {
            }
        }
    }
}
