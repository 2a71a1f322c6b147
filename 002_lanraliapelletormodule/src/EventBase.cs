/*
 * Base of the event classes. Each instance gets an id from IUtils.GetUUid at construction, and
 * that id stays fixed afterwards.
 */
namespace lanralia.pelletor.module
{
    public class EventBase
    {
        public readonly string EventId;
        
        public EventBase()
        {
            EventId = IUtils.GetUUid();
        }

        public override string ToString()
        {
            return "BaseEvent: EventId:"+EventId;
        }
    }
}
