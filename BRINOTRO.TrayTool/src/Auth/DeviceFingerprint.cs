/*
 * Builds a device identity from five hardware and OS values, and each read is wrapped so that a
 * failure becomes an empty string. The values are keyed by name, sorted by key and serialized to
 * compact JSON. That JSON is hashed with SHA-256 to lowercase hex, and the hex is then passed
 * through HMAC-SHA256 with the configured secret; AuthService sends this HMAC form to the server.
 * A VM flag and an OS version string are returned alongside the two hashes, and because Collect
 * blocks on system queries, CollectAsync runs it on the thread pool.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.Auth;

/// <summary>设备指纹采集结果（立即求值的 init/get 属性，可安全用于响应对象初始化器）</summary>
public sealed record DeviceFingerprintResult(
    string FpHex,       // 5 项原始指纹拼接的 SHA-256 hex
    string FpHmac,      // HMAC-SHA256(FpHex, HmacSecret)
    bool IsVm,          // VM 检测结果
    string OsInfo       // 操作系统版本信息
);

/// <summary>
/// 设备指纹采集服务
/// <para>
/// 采集原始材料（CPU ID / 主板序列号 / 硬盘序列号 / NIC MAC / Machine GUID），
/// 处理流程：字段排序 → JSON 序列化 → SHA-256 → HMAC-SHA256。
/// </para>
/// <para>
/// 异步采集通过 <see cref="Task.Run"/> 包裹在后台线程执行。
/// </para>
/// </summary>
public static partial class DeviceFingerprint
{
    private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Read from configuration on each access; a different secret gives a different FpHmac for the
    /// same hardware.
    /// </summary>
    private static string HmacSecret => ConfigurationManager.Instance.Current.Auth.HmacSecret;

    /// <summary>
    /// 采集设备指纹（阻塞式 — 用于非 UI 热路径调用）
    /// </summary>
    public static DeviceFingerprintResult Collect()
    {
        // ── 1. 采集原始材料 ──
        var materials = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["cpu_id"] = SafeGet(GetCpuId),
            ["mobo_sn"] = SafeGet(GetMotherboardSerial),
            ["disk_sn"] = SafeGet(GetDiskSerialNumber),
            ["nic_mac"] = SafeGet(GetPrimaryMacAddress),
            ["machine_guid"] = SafeGet(GetMachineGuid)
        };

        // ── 2. 按字段名排序 + 紧凑 JSON + SHA-256 ──
        var sortedJson = JsonSerializer.Serialize(
            materials.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key, kv => kv.Value));
        // Sorting with ordinal keys keeps the JSON stable for the same five values, while a change
        // in any single value, such as a new disk serial, changes both the hex and the HMAC.
        var fpHex = ComputeSha256Hex(sortedJson);

        // ── 3. HMAC-SHA256(fpHex, hmacSecret) ──
        var fpHmac = ComputeHmacSha256Hex(fpHex, HmacSecret);

        // ── 4. VM 检测 ──
        var isVm = SafeGet(DetectVm) == "1";

        // ── 5. OS 信息 ──
        var osInfo = GetOsInfo();

        return new DeviceFingerprintResult(fpHex, fpHmac, isVm, osInfo);
    }

    /// <summary>在后台线程异步采集指纹（外部应始终 await 此方法）</summary>
    public static Task<DeviceFingerprintResult> CollectAsync()
    {
        return Task.Run(Collect);
    }

    // ---------------------------------------------------------------
    // 采集方法
    // ---------------------------------------------------------------

    private static string GetCpuId()
    {
        return QueryWmi(
            "SELECT ProcessorId FROM Win32_Processor",
            "ProcessorId") ?? "";
    }

    private static string GetMotherboardSerial()
    {
        return QueryWmi(
            "SELECT SerialNumber FROM Win32_BaseBoard",
            "SerialNumber") ?? "";
    }

    private static string GetDiskSerialNumber()
    {
        return QueryWmi(
            "SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'",
            "SerialNumber") ?? "";
    }

    private static string GetMachineGuid()
    {
        try
        {
            const string KEY = @"SOFTWARE\Microsoft\Cryptography";
            // Opened read-only; a missing key or value gives an empty string.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KEY, false);
            var value = key?.GetValue("MachineGuid")?.ToString();
            return value ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// VM 检测（多级回退）
    /// <para>
    /// 策略 1：通过 IsProcessorFeaturePresent 检测处理器特性
    /// 策略 2：主板序列号包含已知 VM 标识
    /// </para>
    /// </summary>
    private static string DetectVm()
    {
        // 策略 1：处理器特性检测
        if (IsHypervisorPresent())
            return "1";

        // 策略 2：主板序列号包含已知 VM 标识
        var moboSn = SafeGet(GetMotherboardSerial).ToUpperInvariant();
        // Matched as substrings against the uppercased serial; for example the serial "VMware-56
        // 4d" becomes "VMWARE-56 4D", which contains "VMWARE", so the method returns "1".
        string[] vmHints = ["VBOX", "VMWARE", "VIRTUAL", "QEMU", "HYPERV", "XEN"];
        if (vmHints.Any(hint => moboSn.Contains(hint)))
            return "1";

        return "0";
    }

    // ---------------------------------------------------------------
    // Win32 P/Invoke
    // ---------------------------------------------------------------

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool IsProcessorFeaturePresent(uint processorFeature);

    /// <summary>通过 IsProcessorFeaturePresent(21) 检测 VM</summary>
    private static bool IsHypervisorPresent()
    {
        try
        {
            // Any exception from the native call, for example when the entry point cannot be
            // loaded, yields false so that the serial check still runs.
            return IsProcessorFeaturePresent(21);
        }
        catch
        {
            return false;
        }
    }

    private static string GetOsInfo()
    {
        try
        {
            var os = Environment.OSVersion;
            // For example, major 10, minor 0 and build 19045 give "Windows 10.0 Build 19045".
            return $"Windows {os.Version.Major}.{os.Version.Minor} Build {os.Version.Build}";
        }
        catch
        {
            return "Windows (unknown)";
        }
    }

    // ---------------------------------------------------------------
    // 加密辅助
    // ---------------------------------------------------------------

    /// <summary>计算输入字符串的 SHA-256 hex 摘要</summary>
    public static string ComputeSha256Hex(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>计算 HMAC-SHA256 并以 hex 输出</summary>
    public static string ComputeHmacSha256Hex(string input, string secret)
    {
        // The UTF-8 bytes of the secret are the HMAC key, and the input is hashed as UTF-8.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>安全执行采集方法 — 异常时返回空字符串而非抛出</summary>
    private static string SafeGet(Func<string> fn)
    {
        try
        {
            // A null return is mapped to an empty string as well, so callers always get a non-null
            // value.
            var result = fn();
            return result ?? "";
        }
        catch
        {
            return "";
        }
    }
}
