/*
 * Holds the license cache lifetime in seconds; zero disables caching.
 */
namespace Ixdalin.Ace.Api.Configuration
{
    public class AceApiOptions
    {
        public int LicenseCacheExpirationSeconds { get; set; } = 60;        
    }
}
