/*
 * Contract for running an ACS command from its context and returning the result asynchronously.
 */
using System.Threading.Tasks;

using Ixdalin.Ace.Api.Models;


namespace Ixdalin.Ace.Api.Services.Commands
{
    public interface ICommandService
    {
        Task<AcsCommandResult> ExecuteCommandAsync(AcsCommandContext context);
    }
}
