/*
 * Event reporting an image by its identifier. ToString prints it beside the event id.
 */
namespace lanralia.pelletor.module
{
    public class ImageRecoEvent: EventBase
    {
        public string ImageIdentify;

        public override string ToString()
        {
            return "ImageRecoEvent EventId:" + EventId +" ImageIdentify:"+ImageIdentify;
        }
    }
}
