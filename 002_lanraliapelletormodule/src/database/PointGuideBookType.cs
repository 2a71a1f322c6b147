/*
 * Guide book kinds, normal or AR, with NORMAL as the default.
 */
namespace lanralia.pelletor.module.database {


    public enum PointGuideBookType {
        NORMAL = 0, // 普通导览
        AR = 1  // AR导览
    }
}
