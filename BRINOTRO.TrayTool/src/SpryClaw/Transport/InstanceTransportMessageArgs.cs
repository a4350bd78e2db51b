/*
 * Event payload for one instance-level transport message: method name, JSON params and instance
 * id. Params stays null until an initializer sets it.
 */
using System;
using System.Text.Json.Nodes;

namespace BRINOTRO.TrayTool.SpryClaw.Transport
{
    /// <summary>
    /// 实例级传输消息的事件参数。
    /// </summary>
    public sealed class InstanceTransportMessageArgs : EventArgs
    {
        public JsonNode Params { get; init; } = null!;

        public string InstanceId { get; init; } = string.Empty;

        public string Method { get; init; } = string.Empty;
    }
}
