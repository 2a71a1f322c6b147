/*
 * Request body for NetHelper.RequestBindPoi, which ties a module to a point and a scene and is
 * serialized as JSON with these field names as keys.
 */
namespace lanralia.pelletor.module.editor
{
    public class NetRequestModuleBindPoi
    {
        // "点位场景id"
        public string sceneId;

        // "点位场景名称"
        public string sceneName;

        // "点位id"
        public string poiId;

        // "点云模型文件id"
        public string pointCloudFileId;

        // 节目code(AR填项目code，XR填节目code)
        public string programCode;

        //    定位数据
        public NetTransform transform;
    }

    public class NetVector3
    {
        public float x;
        public float y;
        public float z;
    }

    /// <summary>
    /// Position, rotation and scaling each hold three floats.
    /// </summary>
    public class NetTransform
    {
        public NetVector3 position;
        public NetVector3 rotation;
        public NetVector3 scaling;
    }
}
