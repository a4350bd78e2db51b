using System.Collections.Generic;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace  BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// ImportResult 是预设导入结果的数据传输记录，由 <see cref="XmpPresetExportService"/> 产出，
/// 供上层 UI 展示导入反馈（成功数、跳过数、改名数）或错误信息。
/// </summary>
internal sealed class ImportResult
{
    /// <summary>导入操作是否成功。false 时通过 <see cref="ErrorMessage"/> 取值失败原因。</summary>
    public bool Success { get; init; }

    /// <summary>跳过的预设数量（内置预设 + 空值预设 + 数据残缺的预设）。</summary>
    public int SkippedCount { get; init; }

    /// <summary>检测到同名并被自动重命名的预设数量。</summary>
    public int RenamedCount { get; init; }

    /// <summary>导入失败时的错误描述。成功时为 null。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// 已准备好的预设对象列表（新 ID、补全 GameId、已去重），调用方可直接逐条传入 <see cref="XmpParamPresetStore.SavePresetAsync"/>。
    /// </summary>
    public List<XmpPreset> Imported { get; init; } = [];
}
