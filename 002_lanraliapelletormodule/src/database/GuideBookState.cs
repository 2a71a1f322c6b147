namespace lanralia.pelletor.module.database {
    // 导览进度状态
    public enum GuideBookState {
        /// <summary>
        /// Stored as explicit integers, so keep existing values when adding states.
        /// </summary>
        NeverWatched = 0, // 从未看过
        RecentlyWatch = 1, //最近看过
        Watched = 2, // 看过
        WillWatch = 3, //等待看
    }
}
