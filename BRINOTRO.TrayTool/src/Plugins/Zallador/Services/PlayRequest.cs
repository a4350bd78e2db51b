/*
 * Immutable play instruction naming the story, a local-only flag, an optional volume and an
 * optional correlation id; init-only properties fix each value once the record is built.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>统一播放内核：播放指令。
/// 字段命名与 MCP play_story 的参数习惯一致（LocalOnly ↔ local_only）。</summary>
internal sealed record PlayRequest
{
    public string StoryId { get; init; }
    public bool LocalOnly { get; init; }
    public double? Volume { get; init; }
    public string? CorrelationId { get; init; }
}
