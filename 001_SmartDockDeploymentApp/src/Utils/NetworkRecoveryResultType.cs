namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// 网络恢复结果的详细状态。
    /// 这个枚举可以让调用方更精确地了解发生了什么。
    /// </summary>
    public enum NetworkRecoveryResultType
    {
        /// <summary>
        /// 恢复失败（超时）。
        /// </summary>
        Timeout,

        /// <summary>
        /// 完全恢复（返回了最新IP）。
        /// </summary>
        Recovered,

        /// <summary>
        /// 操作被取消。
        /// </summary>
        Cancelled,

        /// <summary>
        /// 失败，但返回了最佳猜测。
        /// </summary>
        FallbackBestScore,

    }


}
