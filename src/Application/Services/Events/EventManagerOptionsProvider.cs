/*
 * Builds EventManagerOptions from AceOptions by copying the master address, database connection
 * and driver into a new object on each call.
 */
using Ixdalin.Ace.Common;
using Ixdalin.Ace.Events;
using Ixdalin.Ace.Hosting.Configuration;

using System.Collections.Generic;

namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public class EventManagerOptionsProvider : ISettingsProvider<EventManagerOptions>
    {
        private readonly AceOptions _options;

        public EventManagerOptionsProvider(AceOptions options)
        {
            _options = options;
        }

        public EventManagerOptions GetSettings()
        {
            return GetSettings(null);
        }

        /// <summary>
        /// The parameters are never read, so the null passed by the overload above is fine.
        /// </summary>
        public EventManagerOptions GetSettings(IDictionary<string, string> parameters)
        {
            return new EventManagerOptions
            {
                MasterAddress = _options.MasterAddress,
                DbConnection = _options.DbConnection,
                DbDriver = _options.DbDriver
            };
        }
    }
}
