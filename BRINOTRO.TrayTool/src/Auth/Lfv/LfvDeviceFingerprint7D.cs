/*
 * Collects seven device attributes from the registry, WMI and the process environment, normalizes
 * each into a fixed slot, and joins them with "|" in slot order before hashing the joined text
 * with SHA3-256. Collect runs this under a lock and caches the result for 30 minutes, so repeated
 * calls reuse one collection unless forceRefresh is set or InvalidateCache has cleared it. Each
 * result also carries a virtual-machine flag from a separate detection pass. ComputeSimilarity
 * compares two stored dimension arrays slot by slot, using the weights in LfvDimensionWeights, so
 * slot order here must match that weight table.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using BRINOTRO.TrayTool.Utils;
using Logger  = BRINOTRO.TrayTool.Utils.Logger;
using Microsoft.Win32;
using System.Management;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>
/// LFV 7维设备指纹采集引擎。
///
/// 维度与权重：
///   [0] MachineGuid        (25%) — 不可变硬件根标识
///   [1] MotherboardSerial  (20%) — 主板物理序列号
///   [2] CpuId              (20%) — 处理器唯一标识
///   [3] OsVersion          (10%) — 操作系统版本（大版本粒度）
///   [4] Username            (5%) — 当前登录用户名
///   [5] DiskSerial         (15%) — 主系统盘序列号
///   [6] MacAddress          (5%) — 主网卡MAC地址
///
/// 指纹哈希：SHA3-256(按维度索引顺序以 "|" 拼接的7维归一化字符串)
/// </summary>
public static partial class LfvDeviceFingerprint7D
{
    /// <summary>
    /// Bounds every WMI query (QueryWmi passes it to the searcher).
    /// </summary>
    private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(5);
    
    /// <summary>指纹缓存（有效期见 CacheTtl：30分钟）。</summary>
    private static LfvFingerprintResult? _cache;
    /// <summary>
    /// Only read when _cache is non-null, so the MinValue start value never decides a cache hit on
    /// its own.
    /// </summary>
    private static DateTime _cacheAt = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Guards _cache and _cacheAt together, so a reader never sees a new result paired with an old
    /// timestamp.
    /// </summary>
    private static readonly object _cacheLock = new();

    /// <summary>
    /// 异步采集当前设备的 7 维指纹（WMI 操作放入线程池，避免阻塞 UI 线程）。
    /// </summary>
    public static Task<LfvFingerprintResult> CollectAsync(bool forceRefresh = false)
        => Task.Run(() => Collect(forceRefresh));

    /// <summary>
    /// 同步采集当前设备的 7 维指纹。
    /// 失败的维度以 "UNKNOWN" 填充，不抛出异常（保证健壮性）。
    /// </summary>
    public static LfvFingerprintResult Collect(bool forceRefresh = false)
    {
        // The lock is held through the whole WMI collection, so concurrent callers wait and then
        // take the freshly cached result instead of collecting again.
        lock (_cacheLock)
        {
            // A result collected 29 minutes ago is returned as is; at 30 minutes or more, or with
            // forceRefresh, the device is queried again.
            if (!forceRefresh && _cache is not null && (DateTime.UtcNow - _cacheAt) < CacheTtl)
                return _cache;

            LfvFingerprintResult result = CollectInternal();
            _cache = result;
            // The time is taken after collection finishes, so the 30-minute window counts from
            // completion.
            _cacheAt = DateTime.UtcNow;
            return result;
        }
    }

    /// <summary>强制清除指纹缓存，下次调用 CollectAsync/Collect 将重新采集。</summary>
    public static void InvalidateCache()
    {
        // Only the result is cleared; the stale _cacheAt is harmless because Collect checks for
        // null first.
        lock (_cacheLock) { _cache = null; }
    }

    // -------------------------------------------------------
    // 内部采集实现
    // -------------------------------------------------------

    private static LfvFingerprintResult CollectInternal()
    {
        // Slot i must hold the dimension weighted by LfvDimensionWeights.Weights[i], because
        // ComputeSimilarity adds that weight when slot i matches.
        string[] d = new string[7];

        // [0] MachineGuid (HKLM 注册表)
        d[0] = Normalize(GetMachineGuid(), upper: true);

        // [1] 主板序列号 (WMI — Win32_BaseBoard)
        d[1] = Normalize(GetMotherboardSerial(), upper: true);

        // [2] CPU ID (WMI — Win32_Processor 的 ProcessorId)
        d[2] = Normalize(GetCpuId(), upper: true);

        // [3] OS 版本（主版本+次版本+构建号，去掉补丁级别以保证跨补丁稳定）
        d[3] = Normalize(GetOsVersionShort(), upper: false);

        // [4] 用户名
        d[4] = Normalize(GetUsername(), upper: false);

        // [5] 系统盘序列号 (WMI — Win32_DiskDrive 的 SerialNumber)
        d[5] = Normalize(GetDiskSerial(), upper: true);

        // [6] 主网卡 MAC 地址
        d[6] = Normalize(GetPrimaryMac(), upper: true);

        // ---------------------------------------------------
        // 按维度索引顺序直接拼接（不排序，保证权重与值一一对应）
        // ---------------------------------------------------
        string normalized = string.Join("|", d);
        // Any change in one slot changes the whole hash, which is why partial matching is done on
        // the raw dimensions and not on this value.
        byte[] hash = ComputeSha3_256(normalized);
        // Queries the motherboard serial and CPU id through WMI a second time rather than reusing
        // d[1] and d[2].
        bool isVM = DetectVm();

        // Math.Min keeps the range valid when the joined text is shorter than 60 characters.
        Logger.Debug(
            $"[LfvFp7D] 采集完成 normalized={normalized[..Math.Min(60, normalized.Length)]}...",
            nameof(CollectInternal));

        return new LfvFingerprintResult(d, normalized, hash, isVM);
    }

    // -------------------------------------------------------
    // 各维度采集方法
    // -------------------------------------------------------

    /// <summary>从注册表读取 MachineGuid（HKLM）。</summary>
    private static string GetMachineGuid()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            // A missing key or value gives "", which Normalize later turns into "UNKNOWN".
            return key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>WMI: 主板序列号。</summary>
    private static string GetMotherboardSerial()
        => QueryWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") ?? "";

    /// <summary>WMI: CPU ID（ProcessorId）。</summary>
    private static string GetCpuId()
    {
        // For example, "0000000000000000" is returned as "", so it is recorded as UNKNOWN rather
        // than as a shared all-zero id.
        string id = QueryWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId") ?? "";
        // VM 场景下 ProcessorId 常为全 0，视为无效
        return id.Length > 0 && id.All(c => c == '0') ? "" : id;
    }

    /// <summary>OS 版本：取主版本.次版本.构建号（如 "10.0.22631"）。</summary>
    private static string GetOsVersionShort()
    {
        try
        {
            Version v = Environment.OSVersion.Version;
            // Version 10.0.22631 with any revision gives "10.0.22631"; the revision is dropped.
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch { return ""; }
    }

    /// <summary>当前 Windows 用户名。</summary>
    private static string GetUsername()
    {
        try { return Environment.UserName?.Trim() ?? ""; }
        catch { return ""; }
    }

    /// <summary>WMI: 固定磁盘序列号（SerialNumber）。</summary>
    private static string GetDiskSerial()
        => QueryWmi("SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'", "SerialNumber") ?? "";

    /// <summary>
    /// 将任意格式的 MAC 地址规范化为 "XX:XX:XX:XX:XX:XX"（大写冒号分隔）。
    /// 返回 null 表示无效 MAC（长度或字符格式错误）。
    /// </summary>
    private static string? NormalizeMac(string raw)
    {
        // "aa-bb-cc-dd-ee-ff" becomes "AABBCCDDEEFF" here, and any other separator or length makes
        // it fail the checks below.
        string hex = raw.Replace(":", "").Replace("-", "").Trim().ToUpperInvariant();
        if (hex.Length != 12) return null;
        if (!hex.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F')) return null;

        return string.Create(17, hex, (span, h) =>
        {
            // i steps over hex pairs and j over output positions 0, 3, ... 15; the colon write is
            // skipped at j = 15, because 17 is not below 17, which gives "AA:BB:CC:DD:EE:FF".
            for (int i = 0, j = 0; i < 12; i += 2, j += 3)
            {
                span[j] = h[i];
                span[j + 1] = h[i + 1];
                if (j + 2 < 17) span[j + 2] = ':';
            }
        });
    }

    /// <summary>
    /// 字段归一化：去空白、转统一大小写、空值填充 "UNKNOWN"。
    /// </summary>
    private static string Normalize(string? raw, bool upper)
    {
        string s = raw?.Trim() ?? "";
        // Null, empty and whitespace-only input all become "UNKNOWN", so a slot that fails on both
        // the current and stored collection still counts as a match in ComputeSimilarity.
        if (string.IsNullOrEmpty(s)) return "UNKNOWN";
        return upper ? s.ToUpperInvariant() : s.ToLowerInvariant();
    }

    // -------------------------------------------------------
    // 虚拟机检测
    // -------------------------------------------------------

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool IsProcessorFeaturePresent(uint processorFeature);

    /// <summary>
    /// Runs three checks in order and returns true on the first hit, so the later WMI queries run
    /// only when the earlier checks fail.
    /// </summary>
    private static bool DetectVm()
    {
        // 方法1：处理器虚拟化特征检测（IsProcessorFeaturePresent）
        if (IsHypervisorPresent()) return true;

        // 方法2：WMI 主板序列号特征
        string mobo = Normalize(GetMotherboardSerial(), upper: true);
        if (mobo != "UNKNOWN")
        {
            ReadOnlySpan<string> vmKeywords = ["VBOX", "VMWARE", "VIRTUAL", "QEMU", "HYPERV", "XEN"];
            // Matches substrings against the uppercased serial, so "VMWARE-1234" or "VIRTUALBOX"
            // both count.
            if (vmKeywords.ToArray().Any(k => mobo.Contains(k))) return true;
        }

        // 方法3：CPU ID 特征（VMware 常以 "VMWARE" 开头）
        string cpu = Normalize(GetCpuId(), upper: true);
        return cpu != "UNKNOWN" && cpu.Contains("VMWARE");
    }

    /// <summary>
    /// A failing native call returns false, so detection goes on to the WMI checks.
    /// </summary>
    private static bool IsHypervisorPresent()
    {
        try
        {
            // PF_VIRT_FIRMWARE_ENABLED = 21
            return IsProcessorFeaturePresent(21);
        }
        catch { return false; }
    }

    // -------------------------------------------------------
    // 公共工具
    // -------------------------------------------------------

    /// <summary>SHA3-256 哈希（.NET 8 内置 HashData）。</summary>
    public static byte[] ComputeSha3_256(string input)
        => SHA3_256.HashData(Encoding.UTF8.GetBytes(input));

    /// <summary>计算 SHA3-256 并输出十六进制字符串。</summary>
    public static string ComputeSha3_256Hex(string input)
        => Convert.ToHexString(ComputeSha3_256(input)).ToLowerInvariant();

    /// <summary>HMAC-SHA3-256。</summary>
    public static byte[] ComputeHmacSha3_256(byte[] data, byte[] key)
    {
        using HMACSHA3_256 hmac = new(key);
        // The caller's key and data arrays are used as given and are not zeroed here.
        return hmac.ComputeHash(data);
    }

    /// <summary>
    /// 计算两组原始维度数组的加权相似度（0.0～1.0）。
    /// 归一化后逐维比较——相同返回该维度权重，不同返回0。
    /// </summary>
    public static double ComputeSimilarity(string[] current, string[] stored)
    {
        // Any array that is not exactly seven long scores 0.0 instead of throwing.
        if (current.Length != 7 || stored.Length != 7) return 0.0;
        double similarity = 0.0;
        for (int i = 0; i < 7; i++)
        {
            // Matching is case-insensitive; if every slot matches except Username and MacAddress,
            // the score is 0.25+0.20+0.20+0.10+0.15 = 0.90.
            if (string.Equals(current[i], stored[i], StringComparison.OrdinalIgnoreCase))
                similarity += LfvDimensionWeights.Weights[i];
        }
        // Rounding to four places removes floating-point noise, such as a sum of 0.8999999999
        // coming out as 0.9.
        return Math.Round(similarity, 4);
    }
}
