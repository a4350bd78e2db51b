using System;

namespace BRINOTRO.TrayTool.SpryClaw.Transport
{
    /// <summary>
    /// OC WebSocket 认证失败异常。
    /// </summary>
    public sealed class OcAuthException : InvalidOperationException
    {
        /// <summary>
        /// 初始化 <see cref="OcAuthException"/> 的新实例。
        /// </summary>
        public OcAuthException(string message) : base(message)
        {
        }
    }
}
