/*
 * Builds CommandProxyFactoryOptions from the host's AceOptions by copying the master address,
 * database connection and database driver into a new options object on each call.
 */
using Ixdalin.Ace.Commands;
using Ixdalin.Ace.Common;
using Ixdalin.Ace.Hosting.Configuration;

using System.Collections.Generic;

namespace Ixdalin.Ace.Api.Application.Services.Commands
{
    public class CommandProxyFactoryOptionsProvider : ISettingsProvider<CommandProxyFactoryOptions>
    {
        private readonly AceOptions _options;

        public CommandProxyFactoryOptionsProvider(AceOptions options)
        {
            _options = options;
        }

        public CommandProxyFactoryOptions GetSettings()
        {
            return GetSettings(null);
        }

        /// <summary>
        /// The parameters dictionary is never read, so the null passed by the overload above is
        /// accepted.
        /// </summary>
        public CommandProxyFactoryOptions GetSettings(IDictionary<string, string> parameters)
        {
            return new CommandProxyFactoryOptions
            {
                MasterAddress = _options.MasterAddress,
                DbConnection = _options.DbConnection,
                DbDriver = _options.DbDriver
            };
        }
    }
}
