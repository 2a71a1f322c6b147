/*
 * Event naming the scene it concerns by type and id. ToString prints both with the event id.
 */
namespace lanralia.pelletor.module
{
    public class SceneEvent : EventBase
    {
        public SceneType SceneType;
        public string SceneId;

        public override string ToString()
        {
            return $"SceneEvent EventId:{EventId} SceneType:{SceneType} SceneId:{SceneId}";
        }
    }
}
