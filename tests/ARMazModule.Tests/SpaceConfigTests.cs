/*
 * Checks how SpaceConfig reads JSON with Newtonsoft. Enum fields turn unknown names, numbers,
 * digit strings and nulls into Unknown instead of throwing, and absent fields get defaults. The
 * Trans extension methods then turn the parsed transform into Unity vectors.
 */
using lanralia.pelletor.module.database;
using Newtonsoft.Json;
using Xunit;

public class SpaceConfigTests
{
    /// <summary>
    /// Valid values are mixed with ones each enum should reject: unknown names, bare numbers, digit
    /// strings and null.
    /// </summary>
    const string Json = @"{ ""spaceId"": ""s1"", ""isDisplayIdentifyBubble"": 1,
      ""scenes"": [ { ""sceneId"": ""sc1"", ""SceneType"": 2,
        ""sceneExtraInfo"": { ""pointCloudInfos"": [ { ""pointCloudMapId"": ""m1"" }, { ""periodTag"": null } ] } } ],
      ""pois"": [ { ""poiId"": ""p1"", ""poiTriggers"": [ ""voice"", ""Bogus"", 3, ""PointCloud"", ""9"" ],
        ""poiTriggerRule"": { ""visualIdentification"": ""COLLISION"", ""pointCloudLocalization"": ""nope"",
                              ""voiceOnDemand"": 1, ""nfc"": null, ""markerLocalization"": ""7"" },
        ""slamViewDatas"": { ""MODEL"": [ { ""uuid"": ""v1"", ""config"": { ""modelAnimationName"": ""spin"" },
          ""transform"": { ""position"": { ""x"": 1, ""y"": 2, ""z"": 3 }, ""rotation"": { ""x"": 0, ""y"": 90, ""z"": 0 },
                           ""scaling"": { ""x"": 2, ""y"": 2, ""z"": 2 } } } ] } } ] }";

    [Fact]
    public void SpaceConfigReadsWithLenientEnumsAndDefaults()
    {
        var cfg = JsonConvert.DeserializeObject<SpaceConfig>(Json);
        var poi = cfg.Pois[0];
        // Name matching ignores case ("voice" reads as Voice), while 3 and "9" are not taken as
        // enum numbers.
        Assert.Equal(new[] { PoiTriggerType.Voice, PoiTriggerType.Unknown, PoiTriggerType.Unknown,
            PoiTriggerType.PointCloud, PoiTriggerType.Unknown }, poi.PoiTriggers);
        var rule = poi.PoiTriggerRule;
        Assert.Equal(PoiTriggerRuleType.Collision, rule.VisualIdentification);
        Assert.Equal(PoiTriggerRuleType.Unknown, rule.PointCloudLocalization);
        // The number 1 is not read as a member either.
        Assert.Equal(PoiTriggerRuleType.Unknown, rule.VoiceOnDemand);
        Assert.Equal(PoiTriggerRuleType.Unknown, rule.Nfc);
        Assert.Equal(PoiTriggerRuleType.Unknown, rule.MarkerLocalization); // a digit string naming no member
        // pointInteractionType is absent from the JSON, so it keeps its default _6dof.
        Assert.Equal(PointInteractionType._6dof, poi.pointInteractionType);
        var infos = cfg.Scenes[0].SceneExtraInfo.PointCloudInfos;
        // The first info has no periodTag and gets the default; the second's explicit null stays
        // null.
        Assert.Equal("全天", infos[0].Tag);
        Assert.Null(infos[1].Tag);
        Assert.Equal(2, cfg.Scenes[0].SceneType);
        // NormalViewDatas.ModelViews is read from the MODEL list under slamViewDatas.
        Assert.Equal("spin", poi.NormalViewDatas.ModelViews[0].Config.ModelAnimationName);
    }

    [Fact]
    public void TransExtensionsGiveUnityVectors()
    {
        var trans = JsonConvert.DeserializeObject<SpaceConfig>(Json).Pois[0].NormalViewDatas.ModelViews[0].Transform;
        Assert.Equal(new UnityEngine.Vector3(1, 2, 3), trans.GetPosition());
        Assert.Equal(new UnityEngine.Vector3(0, 90, 0), trans.GetRotationEuler());
        Assert.Equal(new UnityEngine.Vector3(2, 2, 2), trans.GetScaling());
        // A Trans with no position throws instead of returning zero.
        Assert.Throws<System.NullReferenceException>(() => new Trans().GetPosition());
    }
}
