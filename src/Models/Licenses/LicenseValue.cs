/*
 * Immutable key/value pair; the constructor throws on a null key or value but accepts empty
 * strings.
 */
using System;

namespace Ixdalin.Ace.Api.Models.Licenses
{
    public class LicenseValue
    {
        public LicenseValue(string key, string value)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Key { get; }

        public string Value { get; }
    }
}
