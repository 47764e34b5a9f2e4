/*
 * Contract used by EventStream: Initialize once with a client, then Start with a filter and Stop;
 * disposing releases the proxy.
 */
using Ixdalin.Ace.Loggifier.Client;
using Ixdalin.Ace.Services.Framework.Events.Filters;

using System;


namespace Ixdalin.Ace.Api.Application.Services.Loggifier
{
    public interface ILoggifierNotificationProxy : IDisposable
    {
        void Initialize(ILoggifierClient client);
        void Start(EventFilter filter);
        void Stop();
    }
}
