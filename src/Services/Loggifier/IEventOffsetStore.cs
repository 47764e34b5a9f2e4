/*
 * Contract for tracking the last event offset and persisting it as a separate step.
 */
namespace Ixdalin.Ace.Api.Services.Loggifier
{
    public interface IEventOffsetStore
    {
        long LastEventOffset { get; }
        void UpdateEventOffset(long offset);
        void PersistEventOffset();
    }
}
