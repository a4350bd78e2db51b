/*
 * Builds CustomSlotConfig presets for ten more OpenAI-compatible providers, following the same
 * pattern as ChinaApiPresets. Each factory takes a key, returns a new config, and sets Enabled
 * only when the key is neither null nor empty. AllTemplates calls all ten with an empty key to
 * produce disabled templates in a fixed order. DisplayNames and Meta, keyed by the same Id
 * strings, supply labels and ApiProviderMeta records. Two factories also fill ExtraHeaders:
 * AnthropicClaude copies the key into a header, and OpenRouter adds fixed identifying headers.
 * Priorities run from 21 to 29, with OpenRouter and FireworksAI both at 29.
 */
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// V2.1.5e - 国际主流 LLM API 厂商预设（10 个）。
/// 跟 ChinaApiPresets 10 个国内 API（DeepSeek/Qwen/GLM/百度/Kimi/豆包/MiniMax/商汤/百川/零一）
/// 互补，玩家开箱即用接入全球主流 LLM。
/// </summary>
/// <remarks>
/// 所有厂商均以 OpenAI 兼容协议接入（Type = "openai-compat"）。
///
/// 预覆盖 10 厂商：
/// 1. OpenAI GPT-4o                https://api.openai.com/v1
/// 2. Anthropic Claude 4 Sonnet    https://api.anthropic.com/v1
/// 3. Google Gemini 2.0 Flash      https://generativelanguage.googleapis.com/v1beta/openai
/// 4. Mistral Large                https://api.mistral.ai/v1
/// 5. Groq LPU（Llama 3.3 70B）    https://api.groq.com/openai/v1
/// 6. Together AI（Llama 3.1）     https://api.together.xyz/v1
/// 7. Perplexity Sonar Pro         https://api.perplexity.ai
/// 8. Cohere Command R+            https://api.cohere.com/compatibility/v1
/// 9. OpenRouter（聚合路由）        https://openrouter.ai/api/v1
/// 10. Fireworks AI（DeepSeek V3） https://api.fireworks.ai/inference/v1
///
/// ⚠️ Anthropic 特例：anthropic.com 走 OpenAI 兼容层，ExtraHeaders 额外带上
/// x-api-key 与 anthropic-version 头。
/// </remarks>
public static class GlobalApiPresets
{
    /// <summary>OpenAI GPT-4o - Slot 21。</summary>
    public static CustomSlotConfig OpenAI(string apiKey = "")
    {
        // Priority 21 is the smallest value set by either preset class. OpenAI("") gives Enabled
        // false, while any non-empty key gives true, the same as every other factory here.
        return new CustomSlotConfig
        {
            Id = "openai-gpt4o",
            DisplayName = "OpenAI GPT-4o",
            Type = "openai-compat",
            BaseUrl = "https://api.openai.com/v1",
            Model = "gpt-4o",
            ApiKey = apiKey,
            Priority = 21,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Anthropic Claude 4 Sonnet - Slot 22。</summary>
    public static CustomSlotConfig AnthropicClaude(string apiKey = "")
    {
        // The key is written twice, into ApiKey and into the x-api-key header, and the header copy
        // is taken when the config is built. Setting ApiKey later leaves the header holding the
        // value passed in, which is an empty string for the AllTemplates entry. The other two
        // headers are fixed strings that do not depend on the key.
        return new CustomSlotConfig
        {
            Id = "anthropic-claude",
            DisplayName = "Anthropic Claude 4 Sonnet",
            Type = "openai-compat",
            BaseUrl = "https://api.anthropic.com/v1",
            Model = "claude-sonnet-4-6",
            ApiKey = apiKey,
            Priority = 22,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
            ExtraHeaders = new Dictionary<string, string>
            {
                ["x-api-key"] = apiKey,
                ["anthropic-version"] = "2023-06-01",
                ["anthropic-beta"] = "messages-2023-12-15",
            },
        };
    }

    /// <summary>Google Gemini 2.0 Flash - Slot 23。</summary>
    public static CustomSlotConfig GoogleGemini(string apiKey = "")
    {
        // BaseUrl points at a path under the provider's v1beta API rather than its root, which
        // fits Type openai-compat. Priority is 23 and the probe timeout 8000 ms.
        return new CustomSlotConfig
        {
            Id = "google-gemini",
            DisplayName = "Google Gemini 2.0 Flash",
            Type = "openai-compat",
            BaseUrl = "https://generativelanguage.googleapis.com/v1beta/openai",
            Model = "gemini-2.0-flash",
            ApiKey = apiKey,
            Priority = 23,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Mistral Large - Slot 24。</summary>
    public static CustomSlotConfig Mistral(string apiKey = "")
    {
        // Uses Priority 24. Probe timeouts in this class are 8000 ms for every preset except Groq
        // at 6000 ms and FireworksAI at 7000 ms.
        return new CustomSlotConfig
        {
            Id = "mistral-large",
            DisplayName = "Mistral Large（Mistral AI）",
            Type = "openai-compat",
            BaseUrl = "https://api.mistral.ai/v1",
            Model = "mistral-large-latest",
            ApiKey = apiKey,
            Priority = 24,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Groq LPU（Llama 3.3 70B 推理加速）- Slot 25。</summary>
    public static CustomSlotConfig Groq(string apiKey = "")
    {
        // The 6000 ms probe timeout is the shortest of any preset in either class, yet still above
        // the 5000 ms CustomSlotConfig default.
        return new CustomSlotConfig
        {
            Id = "groq-llama",
            DisplayName = "Groq LPU（Llama 3.3）",
            Type = "openai-compat",
            BaseUrl = "https://api.groq.com/openai/v1",
            Model = "llama-3.3-70b-versatile",
            ApiKey = apiKey,
            Priority = 25,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 6000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Together AI（Llama 3.3 70B serverless）- Slot 26。</summary>
    public static CustomSlotConfig TogetherAI(string apiKey = "")
    {
        // Model is a namespaced identifier containing a slash. It is kept as one string in Model,
        // and neither Id nor DisplayName is derived from it.
        return new CustomSlotConfig
        {
            Id = "together-llama",
            DisplayName = "Together AI（Llama 3.1）",
            Type = "openai-compat",
            BaseUrl = "https://api.together.xyz/v1",
            Model = "meta-llama/Llama-3.3-70B-Instruct-Turbo",
            ApiKey = apiKey,
            Priority = 26,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Perplexity Sonar Pro（联网搜索增强）- Slot 27。</summary>
    public static CustomSlotConfig Perplexity(string apiKey = "")
    {
        // BaseUrl is a bare host with no path segment, unlike the other presets here, so request
        // paths are appended directly to the root. DisplayName carries a suffix that the
        // DisplayNames entry for perplexity-sonar lacks, because the two are independent literals.
        return new CustomSlotConfig
        {
            Id = "perplexity-sonar",
            DisplayName = "Perplexity Sonar Pro（联网）",
            Type = "openai-compat",
            BaseUrl = "https://api.perplexity.ai",
            Model = "sonar-pro",
            ApiKey = apiKey,
            Priority = 27,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>Cohere Command R+（企业级 RAG）- Slot 28。</summary>
    public static CustomSlotConfig Cohere(string apiKey = "")
    {
        // Priority 28 with the usual 8000 ms probe timeout. BaseUrl sits under a compatibility
        // path rather than the provider's own versioned root.
        return new CustomSlotConfig
        {
            Id = "cohere-command-r",
            DisplayName = "Cohere Command R+",
            Type = "openai-compat",
            BaseUrl = "https://api.cohere.com/compatibility/v1",
            Model = "command-r-plus",
            ApiKey = apiKey,
            Priority = 28,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>OpenRouter（400+ 模型聚合路由）- Slot 29。</summary>
    public static CustomSlotConfig OpenRouter(string apiKey = "")
    {
        // Adds two identifying headers, a referer and a title, that do not depend on the key, so
        // they are present even in the disabled template. The Model string includes a suffix after
        // a colon as part of the identifier. This preset shares Priority 29 with FireworksAI, so
        // priority alone does not order the two.
        return new CustomSlotConfig
        {
            Id = "openrouter",
            DisplayName = "OpenRouter（400+ 模型聚合）",
            Type = "openai-compat",
            BaseUrl = "https://openrouter.ai/api/v1",
            Model = "google/gemini-2.0-flash-exp:free",
            ApiKey = apiKey,
            Priority = 29,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 8000,
            Enabled = !string.IsNullOrEmpty(apiKey),
            ExtraHeaders = new Dictionary<string, string>
            {
                ["HTTP-Referer"] = "https://brinotro.example",
                ["X-Title"] = "BRINOTRO TrayTool",
            },
        };
    }

    /// <summary>Fireworks AI（DeepSeek V3 托管）- Slot 30。</summary>
    public static CustomSlotConfig FireworksAI(string apiKey = "")
    {
        // Priority 29 equals OpenRouter's. The 7000 ms probe timeout sits between Groq's 6000 ms
        // and the 8000 ms used by the rest of this class.
        return new CustomSlotConfig
        {
            Id = "fireworks-deepseek",
            DisplayName = "Fireworks AI（DeepSeek V3）",
            Type = "openai-compat",
            BaseUrl = "https://api.fireworks.ai/inference/v1",
            Model = "accounts/fireworks/models/deepseek-v3",
            ApiKey = apiKey,
            Priority = 29,
            EnabledForAgent = true,
            EnabledForChat = false,
            ProbeTimeoutMs = 7000,
            Enabled = !string.IsNullOrEmpty(apiKey),
        };
    }

    /// <summary>获全部 10 个国际主流 LLM API 模板的快捷工厂方法（空 Key，玩家自填）。</summary>
    public static IReadOnlyList<CustomSlotConfig> AllTemplates()
    {
        // Returns a new array of ten new configs on each call, each with an empty key and Enabled
        // false. The AnthropicClaude entry also has an empty x-api-key header value. The order
        // matches the Slot 21 to 30 numbering in the summaries.
        return new[]
        {
            OpenAI(""),
            AnthropicClaude(""),
            GoogleGemini(""),
            Mistral(""),
            Groq(""),
            TogetherAI(""),
            Perplexity(""),
            Cohere(""),
            OpenRouter(""),
            FireworksAI(""),
        };
    }

    /// <summary>全球厂商 Slot ID → 中文显示名映射（对齐 ChinaApiPresets.DisplayNames 模式）。</summary>
    public static readonly IReadOnlyDictionary<string, string> DisplayNames = new Dictionary<string, string>
    {
        ["openai-gpt4o"] = "OpenAI GPT-4o",
        ["anthropic-claude"] = "Anthropic Claude 4 Sonnet",
        ["google-gemini"] = "Google Gemini 2.0 Flash",
        ["mistral-large"] = "Mistral Large（Mistral AI）",
        ["groq-llama"] = "Groq LPU（Llama 3.3）",
        ["together-llama"] = "Together AI（Llama 3.1）",
        ["perplexity-sonar"] = "Perplexity Sonar Pro",
        ["cohere-command-r"] = "Cohere Command R+",
        ["openrouter"] = "OpenRouter（聚合路由）",
        ["fireworks-deepseek"] = "Fireworks AI（DeepSeek V3）",
    };

    /// <summary>国际源 Slot ID → 厂商控制台 / API key 文档 URL + 品牌色 单一真源。</summary>
    public static readonly IReadOnlyDictionary<string, ApiProviderMeta> Meta = new Dictionary<string, ApiProviderMeta>
    {
        ["openai-gpt4o"] = new("openai-gpt4o", "OpenAI",
            ConsoleUrl: "https://platform.openai.com/api-keys",
            DocsUrl: "https://platform.openai.com/docs/api-reference",
            AccentColor: "#10A37F", Description: "GPT-4o — 行业基准，工具调用首选"),
        ["anthropic-claude"] = new("anthropic-claude", "Claude",
            ConsoleUrl: "https://console.anthropic.com/account/keys",
            DocsUrl: "https://docs.anthropic.com/en/api/getting-started",
            AccentColor: "#D97706", Description: "Claude 4 Sonnet — 最强推理 + 200K 上下文"),
        ["google-gemini"] = new("google-gemini", "Gemini",
            ConsoleUrl: "https://aistudio.google.com/app/apikey",
            DocsUrl: "https://ai.google.dev/gemini-api/docs/openai",
            AccentColor: "#4285F4", Description: "Gemini 2.0 Flash — Google 官方 OpenAI 兼容"),
        ["mistral-large"] = new("mistral-large", "Mistral",
            ConsoleUrl: "https://console.mistral.ai/api-keys/",
            DocsUrl: "https://docs.mistral.ai/api/",
            AccentColor: "#F97316", Description: "Mistral Large — 欧洲 GDPR 合规，开源领先"),
        ["groq-llama"] = new("groq-llama", "Groq",
            ConsoleUrl: "https://console.groq.com/keys",
            DocsUrl: "https://console.groq.com/docs/api-reference",
            AccentColor: "#F43F5E", Description: "Groq LPU — 1000+ tokens/s 极速推理"),
        ["together-llama"] = new("together-llama", "Together",
            ConsoleUrl: "https://api.together.xyz/settings/api-keys",
            DocsUrl: "https://docs.together.ai/docs/openai-api-compatibility",
            AccentColor: "#8B5CF6", Description: "Together AI — 200+ 开源模型 serverless"),
        ["perplexity-sonar"] = new("perplexity-sonar", "Perplexity",
            ConsoleUrl: "https://www.perplexity.ai/settings/api",
            DocsUrl: "https://docs.perplexity.ai/docs/getting-started",
            AccentColor: "#20B2AA", Description: "Sonar Pro — 实时联网搜索，答案精准"),
        ["cohere-command-r"] = new("cohere-command-r", "Cohere",
            ConsoleUrl: "https://dashboard.cohere.com/api-keys",
            DocsUrl: "https://docs.cohere.com/docs/compatibility-api",
            AccentColor: "#3B82F6", Description: "Command R+ — 企业 RAG / 检索增强专家"),
        ["openrouter"] = new("openrouter", "OpenRouter",
            ConsoleUrl: "https://openrouter.ai/keys",
            DocsUrl: "https://openrouter.ai/docs/api/reference/overview",
            AccentColor: "#7C3AED", Description: "OpenRouter — 400+ 模型聚合，支持免费 tier"),
        ["fireworks-deepseek"] = new("fireworks-deepseek", "Fireworks",
            ConsoleUrl: "https://fireworks.ai/account/api-keys",
            DocsUrl: "https://docs.fireworks.ai/getting-started/quickstart",
            AccentColor: "#EF4444", Description: "Fireworks AI — 极速开源推理，DeepSeek V3"),
    };
}
