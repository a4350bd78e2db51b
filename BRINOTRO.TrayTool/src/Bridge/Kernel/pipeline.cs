/*
 * Binds plugin methods to string keys and runs them by reflection through a filter chain.
 * RegisterPlugin scans one instance for methods carrying BrinotroFunctionAttribute and stores each
 * one by plugin name, then function name. InvokeAsync looks up the entry and runs every
 * OnInvokingAsync filter. It then binds arguments by parameter name with type conversion, invokes
 * the method, and awaits and unwraps any Task or ValueTask. Finally it records the result and
 * error on the context, runs every OnInvokedAsync filter, and rethrows the method's error. Filters
 * are copied under a lock for each phase, so a filter added during a call applies from the next
 * phase.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// BRINOTRO 插件函数调用管线
///
/// 核心职责
///   1. 扫描插件实例上的 [BrinotroFunction] 方法并注册
///   2. InvokeAsync 统一入口：Filter 链 → 反射调用 → 返回值解包
///   3. ChatClient 置于 Pipeline 中，供函数内部调用 LLM
///
/// 支持的插件函数签名
///   同步:    object? Method(params)          → 自动包装到 [object?] Task
///   异步无返: Task Method(params)
///   异步有返: Task&lt;T&gt; Method(params)
///   值类型:  ValueTask Method(params)
///   值类型:  ValueTask&lt;T&gt; Method(params)
/// </summary>
public sealed class BRINOTROInvocationPipeline
{
    /// <summary>LLM 代理客户端</summary>
    public IChatClient ChatClient { get; }

    /// <summary>
    /// The outer key is the plugin name and the inner key is the attribute's function name; both
    /// use the default ordinal, case-sensitive string comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, FunctionEntry>> _plugins = new();
    /// <summary>
    /// Filters run in the order they were added, in both phases.
    /// </summary>
    private readonly List<IBrinotroFunctionFilter> _filters = [];
    private readonly object _filterLock = new();

    public BRINOTROInvocationPipeline(IChatClient chatClient)
        => ChatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));

    // ── Filter ──────────────────────────────────────────────────────

    public void AddFilter(IBrinotroFunctionFilter filter)
    {
        lock (_filterLock) _filters.Add(filter);
    }

    // ── 插件注册 ────────────────────────────────────────────────────

    /// <summary>
    /// 将插件实例上所有带 [BrinotroFunction] 的 public 方法注册为函数
    /// </summary>
    /// <param name="pluginName">插件名（出现在日志/事件中）</param>
    /// <param name="instance">含 [BrinotroFunction] 方法的插件实例</param>
    /// <returns>注册函数数量</returns>
    public int RegisterPlugin(string pluginName, object instance)
    {
        if (string.IsNullOrWhiteSpace(pluginName))
            throw new ArgumentException("插件名不能为空", nameof(pluginName));
        ArgumentNullException.ThrowIfNull(instance);

        // Registering a plugin name that already exists adds to its dictionary rather than
        // replacing it, and a function name already present is overwritten with the new instance
        // and method.
        var functions = _plugins.GetOrAdd(pluginName,
            _ => new ConcurrentDictionary<string, FunctionEntry>());

        int count = 0;
        // DeclaredOnly limits the scan to methods the concrete type declares, so attributed
        // methods in a base class are not found. Static methods are included, and at invocation
        // the instance argument is ignored for them.
        var methods = instance.GetType().GetMethods(
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
        foreach (var method in methods)
        {
            var attr = method.GetCustomAttribute<BrinotroFunctionAttribute>(false);
            if (attr is null) continue;
            functions[attr.FunctionName] = new FunctionEntry(instance, method);
            count++;
        }

        Utils.Logger.Info($"[InvocationPipeline] 插件注册成功  {pluginName}（{count} 函数）");
        // The count covers attributed methods found in this call only; CountFunctions gives the
        // plugin's total.
        return count;
    }

    /// <summary>查询已注册的插件名</summary>
    public bool HasPlugin(string pluginName) => _plugins.ContainsKey(pluginName);

    /// <summary>查询插件注册函数数</summary>
    public int CountFunctions(string pluginName)
        => _plugins.TryGetValue(pluginName, out var fns) ? fns.Count : 0;

    // ── 调用 ──────────────────────────────────────────────────────

    /// <summary>
    /// 按插件名 + 函数名调用已注册的插件方法
    /// </summary>
    /// <param name="pluginName">注册时使用的插件名</param>
    /// <param name="functionName">[BrinotroFunction] 指定的函数名</param>
    /// <param name="arguments">命名参数（键=参数名）</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>方法返回值（解包后的值）</returns>
    public async Task<object?> InvokeAsync(
        string pluginName,
        string functionName,
        IReadOnlyDictionary<string, object?>? arguments = null,
        CancellationToken ct = default)
    {
        // An unknown plugin or function throws before any filter runs.
        if (!_plugins.TryGetValue(pluginName, out var functions) ||
            !functions.TryGetValue(functionName, out var entry))
        {
            throw new InvalidOperationException(
                $"[InvocationPipeline] 未找到函数: {pluginName}.{functionName}（未注册或名称不匹配）");
        }

        var method = entry.Method;
        // Null arguments appear on the context as an empty dictionary, while BindArguments still
        // receives the original null and handles it itself.
        var ctx = new BrinotroInvocationContext(pluginName, functionName, arguments, ct);

        // ── 前置 Filter ──────────────────────────────────────────
        foreach (var filter in SnapshotFilters())
            await filter.OnInvokingAsync(ctx, ct).ConfigureAwait(false);

        // ── 反射调用 ──────────────────────────────────────────────
        Exception? invokeError = null;
        // Only the synchronous part of the call runs inside this try; a faulted Task is caught
        // by the unwrap step and likewise reaches OnInvoked filters.
        object? raw;

        // Binding is inside the try, so conversion failures such as an unknown enum name are
        // recorded like method failures and still reach the OnInvoked filters.
        try
        {
            var boundArgs = BindArguments(method, arguments, ct);
            raw = method.Invoke(entry.Instance, boundArgs);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // Reflection wraps anything the method throws synchronously, cancellation included, so
            // the inner exception is what filters see and what gets rethrown.
            invokeError = tie.InnerException;
            raw = null;
        }
        catch (OperationCanceledException)
        {
            // 让取消自然传播，不包装
            throw;
        }
        catch (Exception ex)
        {
            invokeError = ex;
            raw = null;
        }

        // ── 返回值解包 ────────────────────────────────────────────
        object? result = null;
        if (invokeError is null)
        {
            try
            {
                // A faulted task's exception is recorded here. A cancelled task's
                // OperationCanceledException slips past the when clause and leaves InvokeAsync
                // without running the OnInvoked filters.
                result = await UnwrapResultAsync(raw).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                invokeError = ex;
                result = null;
            }
        }

        // The caller receives the local result, so a post filter that replaces ctx.Result does not
        // change the returned value, and clearing ctx.Exception does not stop the rethrow.
        ctx.Result = result;
        ctx.Exception = invokeError;

        // ── 后置 Filter ──────────────────────────────────────────
        foreach (var filter in SnapshotFilters())
            await filter.OnInvokedAsync(ctx, ct).ConfigureAwait(false);

        if (invokeError is not null)
        {
            // 重新抛出原始异常（保留 StackTrace）
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(invokeError).Throw();
        }

        return result;
    }

    // ── 私有 ──────────────────────────────────────────────────────

    private IBrinotroFunctionFilter[] SnapshotFilters()
    {
        // Copying under the lock lets filters be added while another call is iterating.
        lock (_filterLock) return [.. _filters];
    }

    /// <summary>
    /// Builds the argument array in parameter order. Example: for (string host, int port = 80,
    /// CancellationToken ct) with only host supplied, the array is [host value, 80, pipeline
    /// token].
    /// </summary>
    private static object?[] BindArguments(
        MethodInfo method,
        IReadOnlyDictionary<string, object?>? arguments,
        CancellationToken ct)
    {
        var parameters = method.GetParameters();
        var bound = new object?[parameters.Length];

        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];

            // CancellationToken 参数自动注入
            if (typeof(CancellationToken).IsAssignableFrom(p.ParameterType))
            {
                // The pipeline token is used even when the arguments contain a key with the same
                // name.
                bound[i] = ct;
                continue;
            }

            // The lookup uses the caller dictionary's own comparer, so whether parameter names
            // match case-insensitively depends on how that dictionary was built.
            if (arguments is not null && p.Name is not null &&
                arguments.TryGetValue(p.Name, out var val))
            {
                bound[i] = ConvertArgument(val, p.ParameterType);
                continue;
            }

            // A missing argument falls back to the declared default, then to a zero value for
            // value types, then to null; a missing required parameter raises no error.
            if (p.HasDefaultValue)
                bound[i] = p.DefaultValue;
            else if (p.ParameterType.IsValueType)
                bound[i] = Activator.CreateInstance(p.ParameterType);
            else
                bound[i] = null!;
        }

        return bound;
    }

    /// <summary>
    /// 将 JSON 输入值转换为目标参数类型
    /// </summary>
    private static object? ConvertArgument(object? value, Type targetType)
    {
        // Null passes through unchanged whatever the target type.
        if (value is null) return null;

        // A nullable target converts to its underlying type, so int? is handled as int.
        var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (underlying.IsInstanceOfType(value)) return value;

        // JsonElement → 目标类型
        if (value is JsonElement je)
        {
            if (underlying == typeof(object)) return value;
            // Deserialization errors propagate to InvokeAsync's try and become the invocation's
            // error.
            return JsonSerializer.Deserialize(je, underlying);
        }

        // 基础类型转换: string↔number, double↔int, string↔bool
        if (value is IConvertible)
        {
            // Enum names are parsed ignoring case and numbers go through Enum.ToObject; a name
            // that matches no member throws.
            if (underlying.IsEnum)
                return value is string es ? Enum.Parse(underlying, es, true) : Enum.ToObject(underlying, value);
            // Covers primitive and string targets only. Convert rounds to the nearest even value,
            // so 2.5 becomes 2 for an int. Decimal is not primitive and falls through to the JSON
            // round trip.
            if (underlying.IsPrimitive || underlying == typeof(string))
                return Convert.ChangeType(value, underlying);
        }

        // Guid
        if (underlying == typeof(Guid) && value is string gs && Guid.TryParse(gs, out var guid))
            return guid;

        // DateTimeOffset
        if (underlying == typeof(DateTimeOffset) && value is string ds && DateTimeOffset.TryParse(ds, out var dto))
            return dto;
        
        // 最终手段: 走 JSON 序列化往返（处理复杂类型）
        try
        {
            // Every other case round-trips through JSON text, for example a dictionary into a
            // record type; strings that fail the Guid or DateTimeOffset parse also land here.
            var json = JsonSerializer.Serialize(value);
            return JsonSerializer.Deserialize(json, underlying);
        }
        catch (JsonException)
        {
            // Only JsonException becomes null; other serializer exceptions, such as
            // NotSupportedException, propagate.
            return null;
        }
    }

    /// <summary>
    /// 统一解包返回值，处理所有异步签名 + 同步
    /// </summary>
    private static async Task<object?> UnwrapResultAsync(object? raw)
    {
        // Void methods and methods that return null both yield null.
        if (raw is null) return null;

        // ValueTask（非泛型）
        if (raw is ValueTask vt)
        {
            // A non-generic ValueTask completes with no value, so null is returned.
            await vt.ConfigureAwait(false);
            return null;
        }

        var type = raw.GetType();

        // ValueTask<T> 泛型
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ValueTask<>))
        {
            // ValueTask<T> is not a Task and T is known only at run time, so AsTask is called by
            // reflection and Result is read after the task completes.
            var asTaskMethod = type.GetMethod("AsTask")
                ?? throw new InvalidOperationException($"[InvocationPipeline] 不支持的返回类型: {type}");
            var vtTask = (Task)asTaskMethod.Invoke(raw, null)!;
            await vtTask.ConfigureAwait(false);
            return vtTask.GetType().GetProperty("Result")!.GetValue(vtTask);
        }

        // 标准 Task
        if (raw is Task task)
        {
            // Awaiting rethrows the faulted task's first exception, which InvokeAsync records as
            // the invocation's error.
            await task.ConfigureAwait(false);

            // Task<T> → 取 Result
            var taskType = task.GetType();
            // Async methods declared as plain Task may have a generic runtime Task type whose
            // Result is an internal void placeholder; that case yields null.
            if (taskType.IsGenericType)
            {
                var resultProp = taskType.GetProperty("Result");
                if (resultProp is not null &&
                    resultProp.PropertyType.FullName != "System.Threading.Tasks.VoidTaskResult")
                    return resultProp.GetValue(task);
            }

            return null; // Task 无返回值
        }

        // 同步方法 → 已返回原始值
        return raw;
    }

    // ── 内部记录类型 ──────────────────────────────────────────────

    private sealed record FunctionEntry(object Instance, MethodInfo Method);
}

/// <summary>
/// IChatClient 便捷扩展
/// </summary>
public static class BrinotroChatClientExtensions
{
    /// <summary>
    /// 发送文本提示并返回助手回复文本
    /// </summary>
    public static async Task<string> GetTextAsync(
        this IChatClient client,
        string prompt,
        CancellationToken ct = default)
    {
        // Sends the prompt with null options; the string overload wraps it as a single user
        // message.
        var response = await client.GetResponseAsync(prompt, null, ct).ConfigureAwait(false);
        // Returns an empty string when the response carries no text.
        return response.Text ?? string.Empty;
    }
}
