using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// BRINOTRO 插件函数标记特性
///
/// 标注在插件类的方法上，告知 BRINOTROInvocationPipeline 扫描并注册。
/// 方法签名示例:
/// <code>
/// [BrinotroFunction("ping")]
/// public object? PingAsync(string host) { /* ... */ }
///
/// [BrinotroFunction("sendMessage")]
/// public async Task&lt;string&gt; SendAsync(string channel, string text, CancellationToken ct = default) { /* ... */ }
/// </code>
/// Pipeline 通过 GetCustomAttribute
/// 自动发现并绑定到注册名 <see cref="FunctionName"/>。
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class BrinotroFunctionAttribute : Attribute
{
    /// <param name="functionName">注册的函数名（区分大小写）</param>
    public BrinotroFunctionAttribute(string functionName) => FunctionName = functionName;

    /// <summary>
    /// Key used for registration and lookup; comparison is case-sensitive.
    /// </summary>
    public string FunctionName { get; }
}

/// <summary>
/// 函数执行上下文，沿 Filter 链传递
/// </summary>
public sealed class BrinotroInvocationContext
{
    private static readonly IReadOnlyDictionary<string, object?> s_emptyArgs =
        new Dictionary<string, object?>();

    public BrinotroInvocationContext(
        string pluginName,
        string functionName,
        IReadOnlyDictionary<string, object?>? arguments,
        CancellationToken cancellationToken = default)
    {
        PluginName = pluginName;
        FunctionName = functionName;
        // A shared read-only empty map stands in for null, so filters never need a null check.
        Arguments = arguments ?? s_emptyArgs;
        CancellationToken = cancellationToken;
    }

    public string PluginName { get; }
    public string FunctionName { get; }
    public IReadOnlyDictionary<string, object?> Arguments { get; }

    /// <summary>方法返回值（异步方法已自动解包 Task/ValueTask）</summary>
    public object? Result { get; set; }

    /// <summary>未处理异常（如有），Invoked 阶段可检查</summary>
    public Exception? Exception { get; set; }

    /// <summary>任务 ID，由调用方赋值</summary>
    public string? TaskId { get; set; }

    /// <summary>取消令牌</summary>
    public CancellationToken CancellationToken { get; }

    /// <summary>从 Result 中强转获取返回值（泛型便捷方法）</summary>
    public T? GetValue<T>()
    {
        // Returns default both when Result is null and when it holds a different type, so the two
        // cases cannot be told apart.
        return Result is T t ? t : default;
    }
}
