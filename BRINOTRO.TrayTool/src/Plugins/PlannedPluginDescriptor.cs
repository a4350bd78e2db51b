/*
 * Holds fixed metadata for a plugin that exists only as a static entry. The constructor copies its
 * text arguments. Author and the full-mode flag are constants, and the hotkey and data directory
 * are always null.
 */
using System.Linq;

namespace BRINOTRO.TrayTool.Plugins;

/// <summary>静态占位插件描述符。</summary>
internal sealed class PlannedPluginDescriptor : IPluginDescriptor
{
    public PlannedPluginDescriptor(
        string id,
        string displayName,
        string description,
        string longDescription,
        string version,
        string category,
        string iconGlyph,
        string iconColor,
        string[]? tags = null)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        LongDescription = longDescription;
        Version = version;
        Category = category;
        IconGlyph = iconGlyph;
        IconColor = iconColor;
        // Copying the tags into a new list means later changes to the caller's array do not show
        // through Tags. A null tags argument becomes an empty array instead, so Tags is never
        // null.
        IReadOnlyList<string>? list = tags != null ? tags.ToList().AsReadOnly() : null;
        Tags = list ?? Array.Empty<string>();
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <inheritdoc />
    public string Description { get; }

    /// <inheritdoc />
    public string LongDescription { get; }

    /// <inheritdoc />
    public string Version { get; }

    /// <inheritdoc />
    public string Category { get; }

    /// <inheritdoc />
    public string IconGlyph { get; }

    /// <inheritdoc />
    public string IconColor { get; }

    /// <inheritdoc />
    public string Author => "BRINOTRO Team";

    /// <inheritdoc />
    public bool RequiresFull => false;

    /// <inheritdoc />
    public string? GlobalHotkey => null;

    /// <inheritdoc />
    public string? DataDirectory => null;

    /// <inheritdoc />
    public IReadOnlyList<string> Tags { get; }
}
