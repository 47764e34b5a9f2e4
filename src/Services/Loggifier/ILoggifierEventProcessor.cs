namespace Ixdalin.Ace.Api.Services.Loggifier
{
    /// <summary>
    /// Marks the hosted service that streams the engine's logbook to the bus.
    /// </summary>
    public interface ILoggifierEventProcessor
    {
    }
}
