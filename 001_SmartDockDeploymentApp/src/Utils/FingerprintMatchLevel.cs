namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// 指纹匹配级别
    /// </summary>
    public enum FingerprintMatchLevel
    {
        /// <summary>
        /// 未匹配
        /// </summary>
        None,
        /// <summary>
        /// 弱匹配
        /// </summary>
        Weak,

        /// <summary>
        /// 强匹配
        /// </summary>
        Strong
    }
}
