namespace ConfigUpdateTool
{
    /// <summary>
    /// アセンブリ状態管理（DEBUGビルド判定等）
    /// </summary>
    public static class AssemblyState
    {
        /// <summary>
        /// DEBUGビルドかどうか
        /// </summary>
#if DEBUG
        public const bool IsDebug = true;
#else
        public const bool IsDebug = false;
#endif
    }
}
