/*
 * List replies for choosing a project, then a space, a scene and a point: RequestSpaceList takes a
 * projectCode, RequestSceneList a spaceId and RequestPoiList a sceneId. A scene's
 * pointCloudModelFileInfo is a NetMapInfo, the type NetDataDownload.Begin accepts.
 * NetResponseCheckModuleIdent carries the boolean answer of RequestCheckIdent.
 */
namespace lanralia.pelletor.module.editor
{
    using System.Collections.Generic;

    public class NetProjectInfo
    {
        //    项目编码
        public string id;

        //    项目名称
        public string name;

        public string projectCode;
    }

    public class NetResponseProjectInfos : NetResponseBase
    {
        public List<NetProjectInfo> data;
    }

    public class NetSpaceInfo
    {
        // 数据库唯一标识
        public string spaceId;

        //    点位场景名称
        public string spaceName;
    }

    public class NetResponseSpaceInfos : NetResponseBase
    {
        public List<NetSpaceInfo> data;
    }

    public class NetSceneInfo
    {
        public string sceneId;
        public string sceneName;

        public NetMapInfo pointCloudModelFileInfo;
    }

    public class NetResponseSceneInfos : NetResponseBase
    {
        public List<NetSceneInfo> data;
    }

    public class NetPoiInfo
    {
        //    数据库唯一标识
        public string poiId;

        //    点位名称
        public string poiName;
    }

    public class NetResponsePoiInfos : NetResponseBase
    {
        public List<NetPoiInfo> data;
    }

    public class NetResponseCheckModuleIdent : NetResponseBase
    {
        public bool data;
    }
}
