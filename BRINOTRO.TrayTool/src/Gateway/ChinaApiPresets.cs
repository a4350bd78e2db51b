/*
 * Builds ready-made CustomSlotConfig entries for ten OpenAI-compatible providers. Each factory
 * takes a key and returns a new config whose Enabled flag is true only when that key is neither
 * null nor empty. AllTemplates calls every factory with an empty key, which yields ten disabled
 * templates in a fixed order. Two static dictionaries, DisplayNames and Meta, use the same slot Id
 * strings as keys; Meta supplies an ApiProviderMeta record holding console and docs links, an
 * accent color and a short description. The Ids are plain string literals repeated in the
 * factories and both dictionaries, so renaming one means editing all three places.
 */
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// V2.1.6 - 国产 API 厂商预设（10 个）。
/// </summary>
/// <remarks>
/// 所有厂商均以 OpenAI 兼容协议接入（Type = "openai-compat"）。
/// 玩家填入 ApiKey 后该 Slot 才启用，使用自己在云端充值的 Token。
/// </remarks>
public static class ChinaApiPresets
{
    /// <summary>DeepSeek-V3（Slot 11）。</summary>
    public static CustomSlotConfig DeepSeek(string apiKey = "")
    {
        // Shows the key rule that every factory here shares. DeepSeek("sk-x") gives Enabled true,
        // while DeepSeek() or DeepSeek("") gives false. A key made only of spaces still counts as
        // present, because IsNullOrEmpty does not trim. ApiKey is stored exactly as passed.
        // Priority 31 starts a run that rises by one per factory and ends at 40 in YiAi.
        return new CustomSlotConfig
        {
            Id = "deepseek-v3",
            DisplayName = "DeepSeek-V3（深度求索）",
            Type = "openai-compat",
            BaseUrl = "https://api.deepseek.com",
            Model = "deepseek-chat",
            ApiKey = apiKey,
            Priority = 31,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>通义千问 Qwen-Max / Qwen 3.x 系列（Slot 12）。</summary>
    public static CustomSlotConfig QwenMax(string apiKey = "")
    {
        // BaseUrl ends in a compatibility path rather than a bare host, so any request path has to
        // be appended after that prefix. The probe timeout of 8000 ms, used by most presets here,
        // replaces the CustomSlotConfig default of 5000 ms.
        return new CustomSlotConfig
        {
            Id = "qwen-max",
            DisplayName = "通义千问 Qwen-Max（阿里云）",
            Type = "openai-compat",
            BaseUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1",
            Model = "qwen-max",
            ApiKey = apiKey,
            Priority = 32,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>GLM-4.5 / glm-4-flash 智谱 AI（Slot 13）。</summary>
    public static CustomSlotConfig ZhipuGlm4(string apiKey = "")
    {
        // Model is a separate field from Id: here Id zhipu-glm4 is paired with model glm-4-flash.
        // Changing the model string does not require touching the zhipu-glm4 keys in DisplayNames
        // and Meta.
        return new CustomSlotConfig
        {
            Id = "zhipu-glm4",
            DisplayName = "GLM-4（智谱 AI）",
            Type = "openai-compat",
            BaseUrl = "https://open.bigmodel.cn/api/paas/v4",
            Model = "glm-4-flash",
            ApiKey = apiKey,
            Priority = 33,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>文心一言 ERNIE-4.5（百度千帆 v2）（Slot 14）。</summary>
    public static CustomSlotConfig BaiduErnie(string apiKey = "")
    {
        // EnabledForAgent true and EnabledForChat false are the same values CustomSlotConfig
        // starts with. Because they are assigned explicitly, this preset keeps them even if the
        // class defaults are edited.
        return new CustomSlotConfig
        {
            Id = "baidu-ernie4",
            DisplayName = "文心一言 ERNIE-4.5（百度）",
            Type = "openai-compat",
            BaseUrl = "https://qianfan.baidubce.com/v2",
            Model = "ernie-4.5-8k",
            ApiKey = apiKey,
            Priority = 34,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Kimi（月之暗面 Moonshot）8K 上下文（Slot 15）。</summary>
    public static CustomSlotConfig MoonshotKimi(string apiKey = "")
    {
        // DisplayName here is a longer string than the DisplayNames entry for moonshot-kimi. The
        // two are separate literals, so a label edit in one place does not carry over to the
        // other.
        return new CustomSlotConfig
        {
            Id = "moonshot-kimi",
            DisplayName = "Kimi（月之暗面 Moonshot）",
            Type = "openai-compat",
            BaseUrl = "https://api.moonshot.cn/v1",
            Model = "moonshot-v1-8k",
            ApiKey = apiKey,
            Priority = 35,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>豆包 Doubao（火山引擎 ARK -> OpenAI 兼容）（Slot 16）。</summary>
    public static CustomSlotConfig VolcanoDoubao(string apiKey = "")
    {
        // This is the only factory in this class that assigns ExtraHeaders, and it assigns an
        // empty dictionary. That is the same as the property initializer, so the returned config
        // still starts with no extra headers and owns its own dictionary.
        return new CustomSlotConfig
        {
            Id = "volcano-doubao",
            DisplayName = "豆包 Seed 2.0（火山引擎）",
            Type = "openai-compat",
            BaseUrl = "https://ark.cn-beijing.volces.com/api/v3",
            Model = "doubao-seed-2-0-pro",
            ApiKey = apiKey,
            Priority = 36,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
            ExtraHeaders = new Dictionary<string, string>(),
        };
    }

    /// <summary>MiniMax-M2 双格式（OpenAI + Anthropic）（Slot 17）。</summary>
    public static CustomSlotConfig MiniMax(string apiKey = "")
    {
        // Fields not listed here keep CustomSlotConfig's initial values; for example,
        // AzureApiVersion stays an empty string because Type is openai-compat rather than
        // azure-openai.
        return new CustomSlotConfig
        {
            Id = "minimax-m2",
            DisplayName = "MiniMax-M2",
            Type = "openai-compat",
            BaseUrl = "https://api.minimax.io/v1",
            Model = "MiniMax-M2",
            ApiKey = apiKey,
            Priority = 37,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>日日新 SenseNova V6.5（商汤）（Slot 18）。</summary>
    public static CustomSlotConfig SenseNova(string apiKey = "")
    {
        // This is the only factory in this class whose probe timeout differs from 8000 ms. Its
        // 9000 ms is 1.8 times the 5000 ms class default.
        return new CustomSlotConfig
        {
            Id = "sensenova-v6",
            DisplayName = "日日新 V6（商汤 SenseNova）",
            Type = "openai-compat",
            BaseUrl = "https://platform.sensenova.cn/api/v1",
            Model = "SenseNova-V6.5-Pro",
            ApiKey = apiKey,
            Priority = 38,
            EnabledForAgent = true,
            EnabledForChat = false,
            // 中国大陆环境延迟偏高：扩大探测超时到 9s
            ProbeTimeoutMs = 9000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Baichuan 大模型 4（Slot 19）。</summary>
    public static CustomSlotConfig Baichuan(string apiKey = "")
    {
        // Id baichuan4 is the key that DisplayNames and Meta use for this provider. An indexer
        // lookup with an Id that is missing from a Dictionary throws KeyNotFoundException, so any
        // new preset needs entries in both maps.
        return new CustomSlotConfig
        {
            Id = "baichuan4",
            DisplayName = "百川 4（Baichuan AI）",
            Type = "openai-compat",
            BaseUrl = "https://api.baichuan-ai.com/v1",
            Model = "Baichuan4",
            ApiKey = apiKey,
            Priority = 39,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Yi-Lightning（零一万物 01.AI）推理加速大模型（Slot 20）。</summary>
    public static CustomSlotConfig YiAi(string apiKey = "")
    {
        // Priority 40 ends the 31 to 40 range used by this class. GlobalApiPresets stays within 21
        // to 29, so no priority here matches one there.
        return new CustomSlotConfig
        {
            Id = "yi-lightning",
            DisplayName = "Yi-Lightning（零一万物 01.AI）",
            Type = "openai-compat",
            BaseUrl = "https://api.01.ai/v1",
            Model = "yi-lightning",
            ApiKey = apiKey,
            Priority = 40,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>获全部 10 个国产 LLM API 模板的快捷工厂方法（空 Key，玩家自填）。</summary>
    public static IReadOnlyList<CustomSlotConfig> AllTemplates()
    {
        // Builds a new array of new config objects on every call, so callers can mutate the
        // returned items without affecting later calls. Passing an empty string leaves every
        // template disabled with an empty key. The order follows the Slot 11 to 20 numbering in
        // the summaries, DeepSeek first and YiAi last.
        return new[]
        {
            DeepSeek(""),
            QwenMax(""),
            ZhipuGlm4(""),
            BaiduErnie(""),
            MoonshotKimi(""),
            VolcanoDoubao(""),
            MiniMax(""),
            SenseNova(""),
            Baichuan(""),
            YiAi(""),
        };
    }

    /// <summary>Slot ID → 中文显示名映射。</summary>
    public static readonly IReadOnlyDictionary<string, string> DisplayNames =
        new Dictionary<string, string>
        {
            ["deepseek-v3"] = "DeepSeek-V3（深度求索）",
            ["qwen-max"] = "通义千问 Qwen-Max（阿里云）",
            ["zhipu-glm4"] = "GLM-4（智谱 AI）",
            ["baidu-ernie4"] = "文心一言 ERNIE-4.5（百度）",
            ["moonshot-kimi"] = "Kimi（月之暗面）",
            ["volcano-doubao"] = "豆包 Seed 2.0（火山引擎）",
            ["minimax-m2"] = "MiniMax-M2",
            ["sensenova-v6"] = "日日新 V6（商汤）",
            ["baichuan4"] = "百川 4（Baichuan AI）",
            ["yi-lightning"] = "Yi-Lightning（零一万物）",
        };

    /// <summary>
    /// Slot ID → 厂商控制台 / API key 文档 URL + 品牌色 单一真源。
    /// 玩家开箱即用："获取 Key"按钮跳厂商控制台注册，无需自己查链接。
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ApiProviderMeta> Meta =
        new Dictionary<string, ApiProviderMeta>
        {
            // 国产源（中国大陆可直连）
            ["deepseek-v3"] = new("deepseek-v3", "DeepSeek",
                ConsoleUrl: "https://platform.deepseek.com/api_keys",
                DocsUrl: "https://platform.deepseek.com/api_keys",
                AccentColor: "#1A6ED8", Description: "DeepSeek-V3/R1 — 国产顶级开源，极低成本"),
            ["qwen-max"] = new("qwen-max", "千问",
                ConsoleUrl: "https://dashscope.console.aliyun.com/apiKey",
                DocsUrl: "https://help.aliyun.com/zh/dashscope/",
                AccentColor: "#FF6A00", Description: "Qwen-Max — 阿里百炼，1M 超长上下文"),
            ["zhipu-glm4"] = new("zhipu-glm4", "智谱",
                ConsoleUrl: "https://open.bigmodel.cn/usercenter/apikeys",
                DocsUrl: "https://open.bigmodel.cn/dev/api",
                AccentColor: "#4E6EF2", Description: "GLM-4-Flash — 清华系，128K，免费额度充足"),
            ["baidu-ernie4"] = new("baidu-ernie4", "文心",
                ConsoleUrl: "https://console.bce.baidu.com/qianfan/ais/console/applicationConsole/application",
                DocsUrl: "https://cloud.baidu.com/doc/WENXINWORKSHOP/",
                AccentColor: "#2932E1", Description: "ERNIE-4.5 — 百度千帆，中文 NLP 强项"),
            ["moonshot-kimi"] = new("moonshot-kimi", "Kimi",
                ConsoleUrl: "https://platform.moonshot.cn/console/api-keys",
                DocsUrl: "https://platform.moonshot.cn/docs",
                AccentColor: "#7C3AED", Description: "Kimi — 月之暗面，128K 长文本首选"),
            ["volcano-doubao"] = new("volcano-doubao", "豆包",
                ConsoleUrl: "https://www.volcengine.com/product/ark",
                DocsUrl: "https://www.volcengine.com/docs/82379/",
                AccentColor: "#1664FF", Description: "豆包 Seed 2.0 — 字节 ARK 平台，超低价"),
            ["minimax-m2"] = new("minimax-m2", "MiniMax",
                ConsoleUrl: "https://platform.minimax.io/user-center/basic-information/interface-key",
                DocsUrl: "https://platform.minimax.io/docs/api-reference/text-openai-api",
                AccentColor: "#6366F1", Description: "MiniMax-M2 — 双格式兼容，多模态"),
            ["sensenova-v6"] = new("sensenova-v6", "日日新",
                ConsoleUrl: "https://platform.sensenova.cn/",
                DocsUrl: "https://platform.sensenova.cn/product/APIService/document/",
                AccentColor: "#0EA5E9", Description: "日日新 V6 — 商汤，实时多模态领先"),
            ["baichuan4"] = new("baichuan4", "百川",
                ConsoleUrl: "https://platform.baichuan-ai.com/console/apikey",
                DocsUrl: "https://platform.baichuan-ai.com/docs",
                AccentColor: "#10B981", Description: "百川 4 — 中文 RAG 与知识检索增强"),
            ["yi-lightning"] = new("yi-lightning", "零一",
                ConsoleUrl: "https://platform.01.ai/",
                DocsUrl: "https://platform.01.ai/docs",
                AccentColor: "#F59E0B", Description: "Yi-Lightning — 零一万物，极速推理"),
        };
}

// provider 元数据：Slot ID、短名、控制台 / 文档 URL、品牌色、描述。
// 玩家开箱即用：单一"获取 Key"按钮跳厂商控制台，无需自己查文档。
public sealed record ApiProviderMeta(
    string SlotId,
    string ShortName,
    string ConsoleUrl,
    string DocsUrl,
    string AccentColor,
    string Description);
