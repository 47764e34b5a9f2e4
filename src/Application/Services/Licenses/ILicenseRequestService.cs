/*
 * Contract for looking up the license values for a set of keys in one call.
 */
using System.Collections.Generic;

using Ixdalin.Ace.Api.Models.Licenses;

namespace Ixdalin.Ace.Api.Application.Services.Licenses
{
    public interface ILicenseRequestService
    {
        IList<LicenseValue> GetKeyValues(IEnumerable<string> keys);
    }
}
