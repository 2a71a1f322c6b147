/*
 * Event reporting a PoiStat for a Poi id, with its open type and an error message. ToString prints
 * neither of the last two.
 */
namespace lanralia.pelletor.module
{
    public class PoiStatEvent : EventBase
    {
        public PoiStat PoiStat;
        public string PoiId;
        public IPoiManager.PoiOpenType PoiOpenType;
        public string ErrMsg;

        public override string ToString()
        {
            return $"PoiStatEvent EventId:{EventId} EventType:{PoiStat} PoiId:{PoiId}";
        }
    }
}
