/*
 * Describes the space configuration document read with Newtonsoft.Json. SpaceConfig is the root
 * and holds languages, reminders, voice commands, areas, scenes, POIs, plans and a file table.
 * Records point at each other through id strings rather than by nesting, such as a scene's areaId,
 * a POI's sceneId, a plan entry's poiId and file ids resolved through Files, so lookups like those
 * DatabaseDao declares join them. Trigger enums pass through SafeEnumConverter, so an unknown
 * string falls back to the enum's zero value instead of failing the parse. Each POI groups its
 * content items by category in ViewDatas.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanralia.pelletor.module.database
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SpaceConfig
    {
        [JsonProperty("spaceId")]
        public string SpaceId { get; set; }

        [JsonProperty("spaceName")]
        public string SpaceName { get; set; }

        [JsonProperty("version")]
        public string Version{ get; set; }

        [JsonProperty("platform")]
        public string Platform{ get; set; }
    
        /// <summary>
        /// Read as an int, not a bool, so the JSON carries a number here.
        /// </summary>
        [JsonProperty("isDisplayIdentifyBubble")]
        public int IsDisplayIdentifyBubble{ get; set; }

        /// <summary>
        /// A plain string list. RemindInfo and VoiceCommand tie their text to a language through
        /// their own LanguageType strings.
        /// </summary>
        [JsonProperty("multiLanguageConfig")]
        public List<string> MultiLanguageConfig{ get; set; }

        [JsonProperty("voiceCommands")]
        public List<VoiceCommand> VoiceCommands{ get; set; }
        
        [JsonProperty("remindInfos")]
        public List<RemindInfo> remindInfos { get; set; }
    
        [JsonProperty("areas")]
        public List<Area> Areas{ get; set; }
    
        [JsonProperty("scenes")]
        public List<Scene> Scenes { get; set; }

        [JsonProperty("pois")]
        public List<Poi> Pois{ get; set; }
    
        [JsonProperty("plans")]
        public List<Plan> Plans{ get; set; }
    
        /// <summary>
        /// A flat file table. Other records store only a file id, and the ResFile with that FileId
        /// gives its name, size, checksum and URL.
        /// </summary>
        [JsonProperty("files")]
        public List<ResFile> Files{ get; set; }
    
        [JsonProperty("identificationImageBinFileId")]
        public string IdentificationImageBinFileId{ get; set; }
    }

    /// <summary>
    /// Not opt-in, so any public property added later is also serialized.
    /// </summary>
    public class  RemindInfo
    {
        [JsonProperty("remindInfo")]
        public string remindInfo { get; set; }

        [JsonProperty("languageType")]
        public string LanguageType { get; set; }


    }

    [JsonObject(MemberSerialization.OptIn)]
    public class VoiceCommand
    {
        [JsonProperty("command")]
        public string Command { get; set; }
    
        [JsonProperty("pinyin")]
        public string Pinyin { get; set; }
    
        [JsonProperty("languageType")]
        public string LanguageType { get; set; }
    }


    [JsonObject(MemberSerialization.OptIn)]
    public class Area
    {
        [JsonProperty("areaId")]
        public string AreaId { get; set; }

        [JsonProperty("areaName")]
        public string AreaName { get; set; }
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class Scene
    {
        /// <summary>
        /// Links the scene to an Area by id. Areas and scenes are sibling lists in SpaceConfig, not
        /// nested.
        /// </summary>
        [JsonProperty("areaId")]
        public string AreaId { get; set; }

        [JsonProperty("sceneId")]
        public string SceneId { get; set; }

        [JsonProperty("sceneName")]
        public string SceneName { get; set; }

        [JsonProperty("SceneType")]
        public int SceneType { get; set; }

        [JsonProperty("sceneExtraInfo")]
        public SceneExtraInfo  SceneExtraInfo { get; set; }

        /// <summary>
        /// The points are read as Position objects, so each vertex is x/y/z and any missing axis
        /// reads as 0.
        /// </summary>
        [JsonProperty("pointCloudAreaPoints")]
        public List<Position> PointCloudAreaPoints { get; set; }
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class SceneExtraInfo
    {
        [JsonProperty("pointCloudModelThumbnailFileId")]
        public string PointCloudModelThumbnailFileId { get; set; }

        [JsonProperty("pointCloudModelFileId")]
        public string PointCloudModelFileId { get; set; }

        [JsonProperty("pointCloudInfos")]
        public List<PointCloudInfo>  PointCloudInfos { get; set; }
    }

    public class PointCloudInfo
    {
        [JsonProperty("pointCloudMapId")]
        public string PointCloudMapId { get; set; }

        [JsonProperty("pointCloudDataFileId")]
        public string PointCloudDataFileId { get; set; }

        [JsonProperty("pointCloudMetadataFileId")]
        public string MetaDataFileId { get; set; }

        [JsonProperty("relocationDuration")]
        public float RelocationDuration { get; set; }

        /// <summary>
        /// The initializer value stays only when "periodTag" is absent. A JSON null replaces it
        /// with null under Newtonsoft's default null handling.
        /// </summary>
        [JsonProperty("periodTag")]
        public string Tag { get; set; } = "全天";
    }


    [JsonObject(MemberSerialization.OptIn)]
    public class Poi
    {
        [JsonProperty("poiId")]
        public string PoiId { get; set; }
    
        [JsonProperty("sceneId")]
        public string SceneId { get; set; }
    
        [JsonProperty("poiName")]
        public string PoiName { get; set; }
    
        /// <summary>
        /// ItemConverterType runs SafeEnumConverter on each element, so an unknown trigger name
        /// becomes the enum's zero value in place. The list keeps its length, and one bad entry
        /// does not fail the whole POI.
        /// </summary>
        [JsonProperty(PropertyName = "poiTriggers", ItemConverterType = typeof(SafeEnumConverter<PoiTriggerType>))]
        public List<PoiTriggerType> PoiTriggers { get; set; }

        [JsonProperty("poiTriggerRule")]
        public PoiTriggerRule  PoiTriggerRule { get; set; }
    
        [JsonProperty("voiceCommands")]
        public List<VoiceCommand>  VoiceCommands { get; set; }
    
        /// <summary>
        /// This is a string, not the PointCloudInfo class declared above.
        /// </summary>
        [JsonProperty("pointCloudInfo")]
        public string  PointCloudInfo { get; set; }
        
        /// <summary>
        /// Read from "slamViewDatas". The two ViewDatas properties hold separate content sets for
        /// the same POI, selected by key.
        /// </summary>
        [JsonProperty("slamViewDatas")]
        public ViewDatas NormalViewDatas { get; set; }

        [JsonProperty("cloudViewDatas")]
        public ViewDatas CloudViewDatas { get; set; }
        
        [JsonProperty("thumbnailImageFileId")]
        public string ThumbnailImageFileId { get; set; }
        
        /// <summary>
        /// The _6dof default applies only when the key is absent. This enum has no
        /// SafeEnumConverter, so unknown text follows Newtonsoft's normal enum handling.
        /// </summary>
        [JsonProperty("pointInteractionType")]
        public PointInteractionType pointInteractionType { get; set; } = PointInteractionType._6dof;
    }

    /// <summary>
    /// Each trigger channel is parsed on its own through SafeEnumConverter, so an unknown value
    /// resets only that channel to the zero value.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PoiTriggerRule
    {
        [JsonProperty("visualIdentification")]
        [JsonConverter(typeof(SafeEnumConverter<PoiTriggerRuleType>))]
        public PoiTriggerRuleType VisualIdentification { get; set; }

        [JsonProperty("pointCloudLocalization")]
        [JsonConverter(typeof(SafeEnumConverter<PoiTriggerRuleType>))]
        public PoiTriggerRuleType PointCloudLocalization { get; set; }
        
        [JsonProperty("voiceOnDemand")]
        [JsonConverter(typeof(SafeEnumConverter<PoiTriggerRuleType>))]
        public PoiTriggerRuleType VoiceOnDemand { get; set; }
        
        [JsonProperty("nfc")]
        [JsonConverter(typeof(SafeEnumConverter<PoiTriggerRuleType>))]
        public PoiTriggerRuleType Nfc { get; set; }

        [JsonProperty("markerLocalization")]
        [JsonConverter(typeof(SafeEnumConverter<PoiTriggerRuleType>))]
        public PoiTriggerRuleType MarkerLocalization { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Plan
    {
        [JsonProperty("planId")]
        public string PlanId { get; set; }

        [JsonProperty("planName")]
        public string PlanName { get; set; }

        [JsonProperty("programFileId")]
        public string ProgramFileId { get; set; }

        /// <summary>
        /// The key is spelled "guidbooks", so JSON using any other spelling leaves GuideBooks null.
        /// </summary>
        [JsonProperty("guidbooks")]
        public List<GuideBook> GuideBooks { get; set; }
        
        /// <summary>
        /// Per-plan voice commands for POIs, tied to them by poiId instead of holding a copy of the
        /// Poi.
        /// </summary>
        [JsonProperty("planPoiInfos")]
        public List<PlanPoiInfo> PlanPoiInfos { get; set; }
        
        [JsonProperty("defaultFlag")]
        public int DefaultFlag { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PlanPoiInfo
    {
        [JsonProperty("poiId")]
        public string PoiId { get; set; }

        [JsonProperty("voiceCommands")]
        public List<VoiceCommand> VoiceCommands { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ResFile
    {
        [JsonProperty("fileId")]
        public string FileId { get; set; }
    
        [JsonProperty("fileMd5")]
        public string FileMd5 { get; set; }
    
        [JsonProperty("fileName")]
        public string FileName { get; set; }
    
        /// <summary>
        /// An int, so sizes above 2,147,483,647 bytes do not fit this field.
        /// </summary>
        [JsonProperty("fileSize")]
        public int FileSize { get; set; }
    
        [JsonProperty("fileUrl")]
        public string FileUrl { get; set; }
    
        [JsonProperty("fileType")]
        public string FileType { get; set; }
    }

    /// <summary>
    /// Each key names one content category and maps to a list of TemplateView with that category's
    /// config type. A category missing from the JSON leaves its list null rather than empty. A new
    /// category needs its own config class and a property here.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ViewDatas
    {
        [JsonProperty("GUIDE")]
        public List<TemplateView<GuidBallConfig>> GuideBallViews { get; set; }
        
        [JsonProperty("VIDEO")]
        public List<TemplateView<VideoConfig>> VideoViews { get; set; }
        
        [JsonProperty("AUDIO")]
        public List<TemplateView<AudioConfig>> AudioViews { get; set; }
        
        [JsonProperty("PICTURE")]
        public List<TemplateView<PictureConfig>> PictureViews { get; set; }
        
        [JsonProperty("MODEL")]
        public List<TemplateView<ModelConfig>> ModelViews { get; set; }
        
        [JsonProperty("TEXT")]
        public List<TemplateView<TextConfig>> TextViews { get; set; }
        
        [JsonProperty("EXPLAIN")]
        public List<TemplateView<AiExplainConfig>> AiExplainViews { get; set; }
        
        [JsonProperty("PANORAMIC_VIDEO")]
        public List<TemplateView<PanoramicVideoConfig>> PanoramicVideoViews { get; set; }
        
        [JsonProperty("PANORAMIC_PICTURE")]
        public List<TemplateView<PanoramicPictureConfig>> PanoramicPictureViews { get; set; }
        
        [JsonProperty("THIRD_RESOURCE")]
        public List<TemplateView<ThirdResourceConfig>> ThirdResourceViews { get; set; }
        
        /// <summary>
        /// Baffle wall and collision items carry only the BaseView fields, because their config
        /// classes are empty.
        /// </summary>
        [JsonProperty("BAFFLE_WALL")]
        public List<TemplateView<BaffleWallConfig>> BaffleWallViews { get; set; }
        
        [JsonProperty("COLLISION")]
        public List<TemplateView<CollisionConfig>> CollisionViews { get; set; }

        [JsonProperty("APK")]
        public List<TemplateView<ApkConfig>> ApkViews { get; set; }
    }
}
