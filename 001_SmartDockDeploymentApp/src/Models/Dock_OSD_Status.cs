namespace SmartDockDeploymentApp.Models
{

    /// <summary>
    /// OSD广播状态
    /// </summary>
    public enum Dock_OSD_Status
    {
        /// <summary>
        /// 未选择
        /// </summary>
        NotSelected,
        /// <summary>
        /// 已选择，但未发送
        /// </summary>
        Selected,
        /// <summary>
        /// 发送成功，等待Dock响应
        /// </summary>
        WaitingForResponse,
        /// <summary>
        /// Dock响应成功
        /// </summary>
        DeviceReceived,
        /// <summary>
        /// Dock响应成功，但结果异常
        /// </summary>
        Responded,
        /// <summary>
        /// Dock超时未响应
        /// </summary>
        Timeout,
        /// <summary>
        /// 设备响应异常
        /// </summary>
        Error,
        /// <summary>
        /// 设备删除
        /// </summary>
        Deleted,


    }

}
