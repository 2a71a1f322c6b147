/*
 * Poi trigger rule kinds, with Unknown as the zero default.
 */
namespace lanralia.pelletor.module.database {
    public enum PoiTriggerRuleType {
        Unknown = 0,
        Immediate = 1,
        Collision = 2
    }
}
