/*
 * Declares the read-only metadata a plugin exposes, plus a small immutable result type for
 * capability binding. OpenWindowLabel is a default interface member that returns null, so
 * implementers need not supply it.
 */
namespace BRINOTRO.TrayTool.Plugins;

/// <summary>
/// 插件描述符。
/// </summary>
public interface IPluginDescriptor
{
    string Id { get; }

    string DisplayName { get; }

    string Description { get; }

    string LongDescription { get; }

    string Version { get; }

    string Category { get; }

    string IconGlyph { get; }

    string IconColor { get; }

    string Author { get; }

    bool RequiresFull { get; }

    string? GlobalHotkey { get; }

    string? DataDirectory { get; }

    IReadOnlyList<string> Tags { get; }

    string? OpenWindowLabel => null;
}

/// <summary>
/// 插件本次运行的绑定结果。
/// </summary>
public sealed class PluginCapabilityBindResult
{
    /// <summary>是否成功完成插件能力绑定。</summary>
    public bool Success { get; init; }

    /// <summary>成功绑定的能力数量。</summary>
    public int Count { get; init; }

    /// <summary>失败原因。</summary>
    public string? Error { get; init; }

    /// <summary>
    /// Ok leaves Error null and Fail leaves Count at zero, so Count is meaningful only when Success
    /// is true.
    /// </summary>
    internal static PluginCapabilityBindResult Ok(int n) => new() { Success = true, Count = n };
    internal static PluginCapabilityBindResult Fail(string? why) => new()
    {
        Success = false,
        Error = why
    };
}
