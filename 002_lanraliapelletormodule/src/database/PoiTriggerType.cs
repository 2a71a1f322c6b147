namespace lanralia.pelletor.module.database {

    // 触发设备类型
    public enum PoiTriggerType {
        /// <summary>
        /// Unknown is 0; explicit values keep stored numbers stable.
        /// </summary>
        Unknown = 0,
        Voice = 1, // 语音触发
        Visual = 2, // 视觉触发
        PointCloud = 3, // 点云触发
    }
}
