/*
 * Contract for converting a raw AceEvent into the API's AcsEvent, implemented by EventAdapter.
 */
using System.Threading.Tasks;

using Ixdalin.Ace.Api.Models.Events;

using Ixdalin.Ace.Services.Framework.Events;


namespace Ixdalin.Ace.Api.Application.Services.Events
{
    public interface IEventAdapter
    {
        Task<AcsEvent> TransformAsync(AceEvent aceEvent);
    }
}
