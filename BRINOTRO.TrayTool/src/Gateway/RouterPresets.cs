/*
 * Builds four RouterSection configurations and exposes them by name through the All dictionary.
 * Its values are the factory methods themselves, so every lookup and invoke produces a fresh
 * section. The presets differ in mode (auto or manual), probe interval, which of the three slot
 * configs are switched on, and whether the failover and promotion flags are assigned.
 */
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// Router 4 大预设。
/// 玩家一键切换：全自动 / OC-Only / 本地 / 开发者。
/// </summary>
public static class RouterPresets
{
    /// <summary>预设 1：全自动（推荐默认）- OC WS + OC HTTP API + Ollama + 故障秒切 + 自动回切。</summary>
    public static RouterSection AutoAll()
    {
        // This is the only preset that sets both AutoFailover and AutoPromote to true, with a 30 s
        // probe interval and all three slots enabled.
        return new RouterSection
        {
            Mode = "auto",
            ProbeIntervalSec = 30,
            AutoFailover = true,
            AutoPromote = true,
            OcWs = new OcWsSlotConfig { Enabled = true },
            OcHttpApi = new OcHttpApiSlotConfig { Enabled = true },
            Ollama = new OllamaSlotConfig { Enabled = true },
        };
    }

    /// <summary>预设 2：OC-Only 玩家（仅 OC WS + OC HTTP API，不用 Ollama）。</summary>
    public static RouterSection OcOnly()
    {
        // AutoFailover and AutoPromote are not assigned here, so they keep RouterSection's own
        // initial values. The disabled Ollama config keeps OllamaSlotConfig's defaults for its
        // other fields.
        return new RouterSection
        {
            Mode = "auto",
            ProbeIntervalSec = 30,
            OcWs = new OcWsSlotConfig { Enabled = true },
            OcHttpApi = new OcHttpApiSlotConfig { Enabled = true },
            Ollama = new OllamaSlotConfig { Enabled = false },
        };
    }

    /// <summary>预设 3：本地玩家（仅 Ollama，离线优先，完全本地推理）。</summary>
    public static RouterSection LocalOnly()
    {
        // Uses the longest probe interval of the four, 60 s. Both OC slots are off, leaving only
        // Ollama enabled, and the auto flags are again left at RouterSection's initial values.
        return new RouterSection
        {
            Mode = "auto",
            ProbeIntervalSec = 60,
            OcWs = new OcWsSlotConfig { Enabled = false },
            OcHttpApi = new OcHttpApiSlotConfig { Enabled = false },
            Ollama = new OllamaSlotConfig { Enabled = true },
        };
    }

    /// <summary>预设 4：开发者（手动选 + 探测间隔缩短 + OC HTTP API / Ollama 启用校验）。</summary>
    public static RouterSection Developer()
    {
        // Uses manual mode with both auto flags off and a 15 s interval. VerifyModelExists = true
        // equals the OllamaSlotConfig default, so only VerifyWithModelList is an explicit change
        // on the slot configs.
        return new RouterSection
        {
            Mode = "manual",
            ProbeIntervalSec = 15,
            AutoFailover = false,
            AutoPromote = false,
            OcWs = new OcWsSlotConfig { Enabled = true },
            OcHttpApi = new OcHttpApiSlotConfig { Enabled = true, VerifyWithModelList = true },
            Ollama = new OllamaSlotConfig { Enabled = true, VerifyModelExists = true },
        };
    }

    /// <summary>所有预设的工厂字典（key = 预设名，value = factory method）。</summary>
    public static readonly IReadOnlyDictionary<string, System.Func<RouterSection>> All =
        new Dictionary<string, System.Func<RouterSection>>
        {
            ["auto-all"] = AutoAll,
            ["oc-only"] = OcOnly,
            ["local-only"] = LocalOnly,
            ["developer"] = Developer,
        };
}
