/*
 * Contract for getting a license value by key, with a function that fetches it.
 */
using Ixdalin.Ace.Api.Models.Licenses;

using System;


namespace Ixdalin.Ace.Api.Application.Services.Licenses
{
    public interface ILicenseCache
    {
        LicenseValue GetOrFetch(string key, Func<string, LicenseValue> fetchValue);
    }
}
