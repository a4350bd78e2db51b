/*
 * Exception signalling that the UI dispatcher is shutting down; it carries only a message.
 */
using System;

namespace BRINOTRO.TrayTool.CLI.Core
{
    /// <summary>
    /// WPF Dispatcher 不可用异常——应用程序正在关闭时抛出。
    /// </summary>
    public sealed class DispatcherUnavailableException : Exception
    {
        public DispatcherUnavailableException(string message) : base(message) { }
    }
}
