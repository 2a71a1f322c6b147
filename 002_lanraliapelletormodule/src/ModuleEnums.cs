/*
 * Shared enums for module kinds, scene enter/exit, poi state and trigger sources.
 */
using UnityEngine.Events;

namespace lanralia.pelletor.module {
    public enum ModuleType {
        Custom,
        Template,
        Story
    }

    /// <summary>
    /// Like PoiStat, values start at 1, so 0 matches no member.
    /// </summary>
    public enum SceneType {
        SceneEnter=1,
        SceneExit=2
    }

    public enum PoiStat {
        Opened=1,
        Closed=2
    }

    public enum TriggerType {
        None,
        Collision,
        Image,
        Nfc,
        Scene,
        PoiPointState,
        Voice,
        Button
    }
}
