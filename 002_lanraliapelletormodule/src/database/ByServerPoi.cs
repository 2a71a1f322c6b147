/*
 * Defines the JSON shapes that Newtonsoft.Json fills for a POI's content items, route guide
 * entries and placement data. BaseView holds the fields every item shares, and TemplateView<T>
 * adds a "config" object whose type depends on the content category; ViewDatas picks T for each
 * list. Trans groups position, rotation and scaling, and TransExtensions turns each part into a
 * Unity Vector3.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using lanralia.pelletor.module.database;
using UnityEngine;

namespace lanralia.pelletor.module.database
{
    /// <summary>
    /// Not opt-in, unlike the config classes, so any public property added here is serialized by
    /// default. Several names differ from their JSON keys: Uid reads "uuid" and MarkerType reads
    /// "contentFormat".
    /// </summary>
    public class BaseView
    {
        [JsonProperty("uuid")]
        public string Uid { get; set; }
    
        [JsonProperty("name")]
        public string Name { get; set; }
    
        [JsonProperty("contentFormat")]
        public string MarkerType { get; set; }

        [JsonProperty("program")]
        public Program Program { get; set; }
    
        [JsonProperty("transform")]
        public Trans Transform { get; set; }
    }

    public class Program
    {
        [JsonProperty("programFileId")]
        public string ProgramFileId { get; set; }  
        
        [JsonProperty("windowsProgramFileId")]
        public string winProgramFileId { get; set; }
    }

    /// <summary>
    /// T is fixed for each content category by the ViewDatas property that holds the list. For
    /// example, the same "config" key is read into GuidBallConfig under "GUIDE" and into
    /// VideoConfig under "VIDEO".
    /// </summary>
    public class TemplateView<T> : BaseView
    {
        [JsonProperty("config")]
        public T Config { get; set; } 
    }

    /// <summary>
    /// Opt-in serialization: only members marked with JsonProperty are read or written, as in every
    /// config class below.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GuidBallConfig
    {
        [JsonProperty("content")]
        public string Text { get; set; }
    }
    
    /// <summary>
    /// Media configs hold a list of MultiLanguageFile, one language and file id pair per entry,
    /// rather than a single file.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class VideoConfig
    {
        [JsonProperty("resources")]
        public List<MultiLanguageFile> Resources { get; set; }
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class AudioConfig
    {
        [JsonProperty("resources")]
        public List<MultiLanguageFile> Resources { get; set; }
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class PictureConfig
    {
        [JsonProperty("resources")]
        public List<MultiLanguageFile> Resources { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ModelConfig
    {
        [JsonProperty("sceneAnimationConfig")]
        public ModelAnimationConfig SceneAnimationConfig { get; set; }
        
        [JsonProperty("modelAnimationName")]
        public string ModelAnimationName { get; set; }
        
        [JsonProperty("modelInteractionType")]
        public string ModelInteractionType { get; set; }
        
        [JsonProperty("interactionTitle")]
        public string InteractionTitle { get; set; }

        [JsonProperty("resources")]
        public List<MultiLanguageFile> Resources { get; set; }
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class TextConfig
    {
        [JsonProperty("content")]
        public string Content { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class AiExplainConfig
    {
        [JsonProperty("deploymentId")]
        public string DeploymentId { get; set; }

        [JsonProperty("cueWords")]
        public List<AiCueWord>  CueWords { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PanoramicVideoConfig
    {
        [JsonProperty("resources")]
        public List<MultiLanguageFile> Resources { get; set; }

        [JsonProperty("type")]
        public string  Type { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PanoramicPictureConfig
    {
        [JsonProperty("resources")]
        public List<MultiLanguageFile> Resources { get; set; }
        
        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Has no fields, so any keys inside "config" for this category are ignored.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ThirdResourceConfig
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class BaffleWallConfig
    {
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class CollisionConfig
    {
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class ApkConfig
    {
        [JsonProperty("packageName")]
        public string  PackageName { get; set; }

        [JsonProperty("resources")]
        public List<MultiLanguageFile> Resources { get; set; }
    }

    /*-------------扩展类------------*/
    [JsonObject(MemberSerialization.OptIn)]
    public class ModelAnimationConfig
    {
        [JsonProperty("type")]    
        public string Type { get; set; }
        
        /// <summary>
        /// A float, so a missing "cycle" key leaves 0.
        /// </summary>
        [JsonProperty("cycle")]
        public float Cycle { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class MultiLanguageFile
    {
        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("fileId")]
        public string FileId { get; set; }
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class AiCueWord
    {
        [JsonProperty("entryId")]
        public string EntryId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("segment")]
        public string Segment { get; set; }
    }
    /*
     * 指导，路线引导
     */
    public class PoiGuideItem
    {
        [JsonProperty("poiId")]
        public string poiId { get; set; }
    
        [JsonProperty("position")]
        public Position position { get; set; }
    
        /// <summary>
        /// A plain enum with no SafeEnumConverter, so the lenient fallback used for POI triggers
        /// does not apply to this field or to GuideBookState.
        /// </summary>
        [JsonProperty("pointType")]
        public PointGuideBookType pointType { get; set; }
        
        [JsonProperty("serialNumber")]
        public int SerialNumber {get;set;} 

        /// <summary>
        /// The key is "GuideBookState", capitalised unlike the other keys in this class.
        /// </summary>
        [JsonProperty("GuideBookState")]
        public GuideBookState GuideBookState {get;set;}
    }

    /*
     * 指导，路线引导
     */
    public class GuideBook
    {
        [JsonProperty("resourceId")]
        public string ResourceId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Reads the "pois" key. Each item names a POI by poiId and carries its own position and
        /// SerialNumber.
        /// </summary>
        [JsonProperty("pois")]
        public List<PoiGuideItem> PoiGuideItems { get; set; } 
    }
    /*
     * position 位置，坐标
     */
    public class Position
    {
        /// <summary>
        /// Position, Rotation and Scaling share the same x/y/z shape, but they are separate types
        /// so that each matches its own Trans property.
        /// </summary>
        [JsonProperty("x")]
        public float x { get; set; }
    
        [JsonProperty("y")]
        public float y { get; set; }
    
        [JsonProperty("z")]
        public float z { get; set; }
    }
    /*
     * Rotation 旋转，角度
     */
    public class Rotation
    {
        [JsonProperty("x")]
        public float x { get; set; }
    
        [JsonProperty("y")]
        public float y { get; set; }
    
        [JsonProperty("z")]
        public float z { get; set; }
    }
    /*
     * Scaling 缩放
     */
    public class Scaling
    {
        /// <summary>
        /// Absent axes read as 0, so a scaling object without keys gives a zero scale.
        /// </summary>
        [JsonProperty("x")]
        public float x { get; set; }
    
        [JsonProperty("y")]
        public float y { get; set; }
    
        [JsonProperty("z")]
        public float z { get; set; }
    }

    /*
     * 数据扩展
     */
    public class Trans
    {
        /// <summary>
        /// Any of the three parts is null if its key is missing from the JSON, and the
        /// TransExtensions accessors assume all three are present.
        /// </summary>
        [JsonProperty("position")]
        public Position Position { get; set; }

        [JsonProperty("rotation")]
        public Rotation Rotation { get; set; }

        [JsonProperty("scaling")]
        public Scaling Scaling { get; set; }
    }

    /// <summary>
    /// Converts the three Trans parts into Unity Vector3 values that match the position, rotation
    /// and scale arguments of IUtils.AddComponentFromNewGameObjectForType.
    /// </summary>
    public static  class TransExtensions
    {
        /// <summary>
        /// 转换为Unity原生Vector3（位置）
        /// </summary>
        public static Vector3 GetPosition(this Trans trans)
        {
            // Throws NullReferenceException if trans or trans.Position is null; no default is
            // substituted.
            return new Vector3(trans.Position.x, trans.Position.y, trans.Position.z);
        }

        /// <summary>
        /// 转换为Unity原生Vector3（旋转，欧拉角）
        /// </summary>
        public static Vector3 GetRotationEuler(this Trans trans)
        {
            // The angles are returned as they are; Quaternion.Euler, which IUtils uses for
            // rotations, reads them as degrees.
            return new Vector3(trans.Rotation.x, trans.Rotation.y, trans.Rotation.z);
        }

        /// <summary>
        /// 转换为Unity原生Vector3（缩放）
        /// </summary>
        public static Vector3 GetScaling(this Trans trans)
        {
            return new Vector3(trans.Scaling.x, trans.Scaling.y, trans.Scaling.z);
        }
    }
}
