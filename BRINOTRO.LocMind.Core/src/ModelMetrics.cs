using System.Text.RegularExpressions;
using BRINOTRO.LocMind.Core;

namespace BRINOTRO.LocMind.Recommend;

/// <summary>量化档位：规范键（如 Q4_K_M）与平均每权重位数。</summary>
public sealed record QuantInfo(string Key, double BitsPerWeight);

/// <summary>一个模型在本机的适配评估。</summary>
public sealed class FitAssessment
{
    public FitLevel Level { get; init; }
    /// <summary>0~1，越大越适合。</summary>
    public double Score { get; init; }
    /// <summary>估算生成速度上限（token/s）。</summary>
    public double SpeedHigh { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = [];
}

/// <summary>模型体量、量化与内存估算（推荐引擎、模型库与下载共用）。</summary>
public static class ModelMetrics
{
    private const double Gb = 1024d * 1024 * 1024;

    private static readonly Regex QuantRegex = new(
        @"(?<![A-Za-z0-9])(IQ\d_(?:XXS|XS|S|M|NL)|Q\d_K_[SML]|Q\d_K|Q\d_\d|BF16|F16|F32)(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ParamsRegex = new(
        @"(?<![A-Za-z0-9.])(\d+(?:\.\d+)?)\s*([BM])(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Dictionary<string, double> Bits = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Q2_K"] = 2.63, ["Q3_K_S"] = 3.5, ["Q3_K_M"] = 3.91, ["Q3_K_L"] = 4.27, ["Q3_K"] = 3.91,
        ["Q4_0"] = 4.55, ["Q4_1"] = 5.0, ["Q4_K_S"] = 4.58, ["Q4_K_M"] = 4.85, ["Q4_K"] = 4.85,
        ["Q5_0"] = 5.54, ["Q5_1"] = 6.0, ["Q5_K_S"] = 5.54, ["Q5_K_M"] = 5.69, ["Q5_K"] = 5.69,
        ["Q6_K"] = 6.59, ["Q8_0"] = 8.5, ["F16"] = 16, ["BF16"] = 16, ["F32"] = 32,
        ["IQ1_S"] = 1.56, ["IQ1_M"] = 1.75, ["IQ2_XXS"] = 2.06, ["IQ2_XS"] = 2.31, ["IQ2_S"] = 2.5, ["IQ2_M"] = 2.7,
        ["IQ3_XXS"] = 3.06, ["IQ3_XS"] = 3.3, ["IQ3_S"] = 3.44, ["IQ3_M"] = 3.66, ["IQ4_XS"] = 4.25, ["IQ4_NL"] = 4.5,
    };

    /// <summary>GGUF general.file_type 的取值（llama.cpp 的 ftype 编号）。</summary>
    private static readonly Dictionary<int, string> FileTypes = new()
    {
        [0] = "F32", [1] = "F16", [2] = "Q4_0", [3] = "Q4_1", [7] = "Q8_0", [8] = "Q5_0", [9] = "Q5_1",
        [10] = "Q2_K", [11] = "Q3_K_S", [12] = "Q3_K_M", [13] = "Q3_K_L", [14] = "Q4_K_S", [15] = "Q4_K_M",
        [16] = "Q5_K_S", [17] = "Q5_K_M", [18] = "Q6_K", [19] = "IQ2_XXS", [20] = "IQ2_XS", [22] = "IQ3_XS",
        [23] = "IQ3_XXS", [24] = "IQ1_S", [25] = "IQ4_NL", [26] = "IQ3_S", [27] = "IQ3_M", [28] = "IQ2_S",
        [29] = "IQ2_M", [30] = "IQ4_XS", [31] = "IQ1_M", [32] = "BF16",
    };

    /// <summary>先看文件名里的量化标记，再看 GGUF 头的 file_type；都没有时按常见的 Q4_K_M 体量估算，键为 GGUF。</summary>
    public static QuantInfo DetectQuant(string nameOrPath, int? fileType = null)
    {
        var m = QuantRegex.Match(Path.GetFileName(nameOrPath ?? string.Empty));
        var key = m.Success ? m.Value.ToUpperInvariant()
            : fileType is { } ft && FileTypes.TryGetValue(ft, out var k) ? k : null;
        return key is not null && Bits.TryGetValue(key, out var bpw) ? new QuantInfo(key, bpw) : new QuantInfo("GGUF", 4.85);
    }

    /// <summary>从名称解析参数量（单位 B），如 "Qwen2.5-7B" → 7、"SmolLM-360M" → 0.36；解析不到返回 null。</summary>
    public static double? ParseParamsB(string name)
    {
        foreach (Match m in ParamsRegex.Matches(Path.GetFileName(name ?? string.Empty)))
        {
            if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0) continue;
            return m.Groups[2].Value is "M" or "m" ? v / 1000.0 : v;
        }
        return null;
    }

    /// <summary>由文件大小与量化位数反推参数量（与 CatalogEntry.ApproxSizeBytes 互逆）。</summary>
    public static double EstimateParamsB(long sizeBytes, double bitsPerWeight)
        => bitsPerWeight <= 0 ? 0 : sizeBytes / (bitsPerWeight / 8.0 * 1.02 * 1e9);

    public static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{Math.Max(0, bytes)} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / Gb:0.##} GB",
    };

    /// <summary>
    /// 评估模型能否在本机运行：权重 + KV 缓存 + 运行时开销，与可用内存（GPU 运行时加上显存）比较；
    /// 速度按内存带宽粗估（生成一个 token 约读一遍权重）。
    /// </summary>
    public static FitAssessment AssessFit(HardwareProfile hw, long sizeBytes, double paramsB, QuantInfo quant,
        int context, int blockCount = 32, bool gpuRuntime = false)
    {
        var reasons = new List<string>();
        // KV 缓存（f16，K+V，按 GQA 常见的 1024 维估算）+ 约 0.4 GB 运行时开销。
        double kv = Math.Max(512, context) * (double)Math.Max(1, blockCount) * 2 * 1024 * 2;
        double need = sizeBytes + kv + 0.4 * Gb;
        bool useGpu = gpuRuntime && hw.VramBytes > 0;
        double vram = useGpu ? hw.VramBytes * 0.9 : 0;
        double ramFree = hw.RamAvailableBytes > 0 ? hw.RamAvailableBytes : hw.RamTotalBytes * 0.6;
        double budget = vram + ramFree;
        double ratio = budget > 0 ? need / budget : double.PositiveInfinity;

        var level = need > hw.RamTotalBytes + vram ? FitLevel.TooLarge
            : ratio <= 0.5 ? FitLevel.Perfect
            : ratio <= 0.7 ? FitLevel.Smooth
            : ratio <= 0.85 ? FitLevel.Runnable
            : ratio <= 1.0 ? FitLevel.Tight
            : FitLevel.TooLarge;
        reasons.Add($"需要约 {FormatBytes((long)need)}，可用 {FormatBytes((long)budget)}{(useGpu ? "（含显存）" : "")}");

        // 带宽（GB/s）：CPU 随核数增长，GPU 随显存规模增长；部分卸载按比例混合。
        double cpuBw = 12 + 2.5 * Math.Min(Math.Max(1, hw.Cores), 12);
        double gpuBw = Math.Min(900, 120 + 30 * hw.VramBytes / Gb);
        double onGpu = useGpu ? Math.Clamp(vram / need, 0, 1) : 0;
        double bw = onGpu * gpuBw + (1 - onGpu) * cpuBw;
        double sizeGb = Math.Max(0.05, sizeBytes / Gb);
        double high = level == FitLevel.TooLarge ? 0 : Math.Round(bw / sizeGb, 1);
        double low = Math.Round(high * 0.55, 1);
        if (high > 0) reasons.Add(onGpu >= 1 ? $"模型可全部放入显存，约 {low:0}–{high:0} token/s"
            : onGpu > 0 ? $"部分卸载到显卡，约 {low:0}–{high:0} token/s"
            : $"CPU 推理，约 {low:0}–{high:0} token/s");
        if (level == FitLevel.TooLarge) reasons.Add("内存不足，建议选择更小的模型或量化");
        else if (paramsB > 0 && quant.BitsPerWeight >= 8) reasons.Add($"{quant.Key} 精度高但体积大，可考虑 Q4_K_M");

        double baseScore = level switch
        {
            FitLevel.Perfect => 0.9, FitLevel.Smooth => 0.75, FitLevel.Runnable => 0.55, FitLevel.Tight => 0.3, _ => 0.02,
        };
        double score = Math.Clamp(baseScore + 0.1 * Math.Clamp(high / 40.0, 0, 1), 0, 1);
        return new FitAssessment { Level = level, Score = score, SpeedHigh = high, Reasons = reasons };
    }
}
