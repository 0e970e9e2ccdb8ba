namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// IP切换阶段枚举
    /// </summary>
    public enum ServerIPSwitchStage
    {
        /// <summary>
        /// 未切换
        /// </summary>
        None,

        /// <summary>
        /// 正在切换Http连接
        /// </summary>
        RestfulAPI,

        /// <summary>
        /// 正在切换MQTT服务器
        /// </summary>
        MQTTServer,

        /// <summary>
        /// 正在切换MQTT客户端
        /// </summary>
        MQTTClient
    }


}
