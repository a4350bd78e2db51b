using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Hub;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.SpryClaw.Hub;

/// <summary>
/// 连接配置文件根容器（profiles.json 文件格式）。
/// 版本化的 JSON 文件，包含所有已保存的连接配置。
/// </summary>
internal sealed class ProfileStoreRoot
{
    /// <summary>文件格式版本号（当前为 1）。</summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>所有已保存的连接配置文件列表。</summary>
    [JsonPropertyName("profiles")]
    public List<OcConnectionProfile> Profiles { get; set; } = new();
}
