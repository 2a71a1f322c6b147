namespace lanralia.pelletor.module.database {

    ///poi交互类型
    public enum PointInteractionType {
        /// <summary>
        /// Leading underscores are needed because identifiers cannot start with a digit.
        /// </summary>
        _3dof = 0, // 三自由度
        _6dof = 1 // 六自由度
    }
}
