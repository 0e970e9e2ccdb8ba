using System;

namespace SmartDockDeploymentApp.Models
{
    /// <summary>
    /// 刷新ViewModel中的FileUploadState状态
    /// </summary>
    public enum TaskStatusEnum
    {
        /// <summary>
        /// 进度
        /// </summary>
        Progress,

        /// <summary>
        /// 结束
        /// </summary>
        End
    }
}
