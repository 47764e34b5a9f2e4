/*
 * Keeps the offset in memory only, starting from the given value; updates only ever raise it, and
 * persisting does nothing. Example: starting at 10, updates of 8 and then 12 leave 12.
 */
namespace Ixdalin.Ace.Api.Services.Loggifier.Persistence
{
    public class InMemoryEventOffsetStore : IEventOffsetStore
    {
        public InMemoryEventOffsetStore(long lastEventOffset)
        {
            LastEventOffset = lastEventOffset;
        }

        public long LastEventOffset { get; private set; }

        public void UpdateEventOffset(long offset)
        {
            if (offset > LastEventOffset)
            {
                LastEventOffset = offset;
            }
        }

        public void PersistEventOffset()
        {
        }
    }
}
