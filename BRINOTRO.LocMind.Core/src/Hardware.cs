using System.Runtime.InteropServices;
using BRINOTRO.LocMind.Core;
using Microsoft.Win32;

namespace BRINOTRO.LocMind.Hardware;

/// <summary>本机硬件快照（推荐引擎与运行时选型的输入）。</summary>
public sealed class HardwareProfile
{
    private const double Gb = 1024d * 1024 * 1024;

    public string CpuName { get; init; } = "未知 CPU";
    public int Cores { get; init; }
    public int Threads { get; init; }
    public long RamTotalBytes { get; init; }
    public long RamAvailableBytes { get; init; }
    /// <summary>独立显卡名（未检测到时为空）。</summary>
    public string GpuName { get; init; } = string.Empty;
    public long VramBytes { get; init; }
    public string DiskRoot { get; init; } = string.Empty;
    public long DiskFreeBytes { get; init; }
    public string OsDescription { get; init; } = RuntimeInformation.OSDescription;

    public double RamTotalGb => RamTotalBytes / Gb;
    public double RamUsedPercent => RamTotalBytes > 0
        ? Math.Round(100.0 * Math.Max(0, RamTotalBytes - RamAvailableBytes) / RamTotalBytes, 1) : 0;

    /// <summary>cuda（NVIDIA 且显存 ≥ 2 GB）/ vulkan（其它显存 ≥ 2 GB 的显卡）/ cpu。</summary>
    public string RecommendedRuntime => VramBytes < 2 * Gb ? "cpu"
        : GpuName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "cuda" : "vulkan";

    public HardwareTier Tier
    {
        get
        {
            double ram = RamTotalGb, vram = VramBytes / Gb;
            if (vram >= 12 || (vram >= 8 && ram >= 32)) return HardwareTier.Flagship;
            if (vram >= 6 || ram >= 24) return HardwareTier.Balanced;
            if (vram >= 4 || ram >= 14) return HardwareTier.Light;
            return ram >= 7 ? HardwareTier.Entry : HardwareTier.Limited;
        }
    }

    public string TierKey => Tier.ToString().ToLowerInvariant();
    public string TierLabel => Tier switch
    {
        HardwareTier.Flagship => "旗舰", HardwareTier.Balanced => "均衡", HardwareTier.Light => "轻量",
        HardwareTier.Entry => "入门", _ => "受限",
    };
    public string TierColor => Tier switch
    {
        HardwareTier.Flagship or HardwareTier.Balanced => "#3DD68C", HardwareTier.Light => "#5C8FD0",
        HardwareTier.Entry => "#F0A020", _ => "#E05252",
    };
    public string TierSummary => Tier switch
    {
        HardwareTier.Flagship => "可流畅运行 7B~14B 模型",
        HardwareTier.Balanced => "适合 3B~7B 模型",
        HardwareTier.Light => "适合 1.5B~3B 模型",
        HardwareTier.Entry => "适合 0.5B~1.5B 轻量模型",
        _ => "本地推理受限，建议优先云端对话",
    };

    public string CpuDisplay => $"{CpuName} · {Cores} 核 / {Threads} 线程";
    public string GpuDisplay => string.IsNullOrEmpty(GpuName) ? "未检测到独立显卡"
        : VramBytes > 0 ? $"{GpuName} · {ModelMetrics.FormatBytes(VramBytes)}" : GpuName;
    public string RamDisplay => $"{RamTotalGb:0.#} GB · 可用 {RamAvailableBytes / Gb:0.#} GB";
    public string DiskDisplay => DiskFreeBytes > 0 ? $"{DiskRoot} 可用 {ModelMetrics.FormatBytes(DiskFreeBytes)}" : DiskRoot;

    public string ToDiagnosticText() =>
        $"硬件: {TierLabel}（{TierKey}）\nCPU: {CpuDisplay}\nGPU: {GpuDisplay}\n内存: {RamDisplay}\n磁盘: {DiskDisplay}\n推荐运行时: {RecommendedRuntime}";
}

/// <summary>硬件探测：内存来自 GC 的系统内存信息，核数来自运行时；CPU 名与显卡在 Windows 上读注册表。</summary>
public static class HardwareProbe
{
    private static HardwareProfile? _cached;

    public static Task<HardwareProfile> ProbeAsync(bool force, string modelsRoot, CancellationToken ct = default)
    {
        if (!force && _cached is { } c) return Task.FromResult(c);
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var mem = GC.GetGCMemoryInfo();
            var (gpu, vram) = ReadGpu();
            var root = Path.GetPathRoot(Path.GetFullPath(modelsRoot)) ?? string.Empty;
            var p = new HardwareProfile
            {
                CpuName = ReadCpuName(),
                Threads = Environment.ProcessorCount,
                // 逻辑处理器通常是物理核的两倍（超线程），探测不到物理核时按此估算。
                Cores = Math.Max(1, Environment.ProcessorCount / (Environment.ProcessorCount >= 4 ? 2 : 1)),
                RamTotalBytes = mem.TotalAvailableMemoryBytes,
                RamAvailableBytes = Math.Max(0, mem.TotalAvailableMemoryBytes - mem.MemoryLoadBytes),
                GpuName = gpu,
                VramBytes = vram,
                DiskRoot = root,
                DiskFreeBytes = LocMindPaths.GetFreeBytes(modelsRoot),
            };
            _cached = p;
            return p;
        }, ct);
    }

    private static string ReadCpuName()
    {
        try
        {
            if (OperatingSystem.IsWindows()
                && Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) is string s
                && !string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }
        catch { }
        return $"{RuntimeInformation.ProcessArchitecture} CPU";
    }

    /// <summary>显示适配器类下显存最大的一块（HardwareInformation.qwMemorySize）。</summary>
    private static (string Name, long Vram) ReadGpu()
    {
        var best = (Name: string.Empty, Vram: 0L);
        try
        {
            if (!OperatingSystem.IsWindows()) return best;
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (cls is null) return best;
            foreach (var sub in cls.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsDigit)))
            {
                using var k = cls.OpenSubKey(sub);
                var name = k?.GetValue("DriverDesc") as string;
                var raw = k?.GetValue("HardwareInformation.qwMemorySize");
                long vram = raw switch { long l => l, byte[] b when b.Length >= 8 => BitConverter.ToInt64(b), _ => 0 };
                if (!string.IsNullOrWhiteSpace(name) && vram > best.Vram) best = (name.Trim(), vram);
            }
        }
        catch { }
        return best;
    }
}
