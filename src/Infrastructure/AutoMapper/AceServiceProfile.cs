using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using Ixdalin.Ace.Api.Models;

namespace Ixdalin.Ace.Api.Infrastructure.AutoMapper
{
    /// <summary>
    ///     A profile for mapping ACE service messages.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AceServiceProfile : Profile
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="AceServiceProfile"/> class.
        /// </summary>
        public AceServiceProfile()
        {
            // Property names match one to one, so the default convention mapping needs no member
            // configuration.
            CreateMap<AcsCommandResult, CommandExecutionResponse>();
        }
    }
}
