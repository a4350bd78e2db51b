/*
 * Registers this program as a native messaging host for Chrome, Edge and Brave under the current
 * user. Register takes the extension ID from the shared config and writes a JSON manifest. The
 * manifest's path points at a relay exe beside this process, or at this process itself, and its
 * only allowed origin is that extension. Register then points each browser's HKCU key default
 * value at the manifest. TryDiscoverExtensionId can fill the config ID beforehand by scanning
 * Chrome profiles or reading the existing manifest back, Verify checks the Chrome key, manifest
 * path and origin against current state, and Unregister removes the keys and the manifest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace BRINOTRO.TrayTool.FoxBridge;

/// <summary>
/// 职责 2：每次启动后自动注册浏览器原生消息主机（幂等）。
/// 行为：
///   1. 确保清单目录存在（%APPDATA%\BRINOTRO\FoxBridge\）
///   2. 写出 native-messaging 清单 JSON（path 指向独立 relay exe，不存在时指向当前进程）
///   3. 写注册表 HKCU\Software\{Google\Chrome|Microsoft\Edge|BraveSoftware\Brave-Browser}\NativeMessagingHosts\com.mcpfox.bridge
///   4. 验证 Chrome 注册表与清单文件是否一致
///
/// 约束：
///   - 不依赖外部 JSON 模板文件（模板无法携带用户 extension-id）
///   - 同目录存在 FoxBridgeRelay.exe 时优先使用，否则复用当前进程
/// </summary>
internal sealed class NativeHostRegistrar
{
    /// <summary>
    /// Serves as the registry subkey name under each browser base, as the manifest file name and as
    /// the manifest's name field, so all three stay in step through this one constant.
    /// </summary>
    public const string HostName = "com.mcpfox.bridge";

    /// <summary>
    /// McpFOX 扩展名称模式（忽略大小写的包含匹配）。
    /// 通过 manifest.json → name 字段匹配，不依赖硬编码扩展 ID,
    /// 这样即使 McpFOX 日后发布商店版、重新打包为不同 Key 也能识别。
    /// </summary>
    private static readonly string[] McpFoxNamePatterns = new[]
    {
        "McpFOX",
        "mcpfox",
        "MCP Fox",
        "MCP FOX",
        "McpFOX - AI Web Content Bridge",
        "AI Web Content Bridge"
    };

    /// <summary>
    /// Each base is joined with HostName to form the subkey that Register writes and Unregister
    /// deletes, while Verify reads only the Chrome one. The trailing backslash makes plain string
    /// concatenation produce a valid path.
    /// </summary>
    private const string ChromeNMHBase = @"Software\Google\Chrome\NativeMessagingHosts\";
    private const string EdgeNMHBase   = @"Software\Microsoft\Edge\NativeMessagingHosts\";
    private const string BraveNMHBase  = @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\";
    /// <summary>
    /// Recomputed on every access from the roaming application data folder; joined with HostName it
    /// gives ManifestPath, e.g. ...\BRINOTRO\FoxBridge\com.mcpfox.bridge.json.
    /// </summary>
    private static string ManifestDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO", "FoxBridge");

    private static string ManifestPath => Path.Combine(ManifestDir, HostName + ".json");

    /// <summary>
    /// GetExtensionId reads Chrome.ExtensionId from this config, and TryDiscoverExtensionId
    /// overwrites that same property on success, so discovery has to run before Register or Verify
    /// for a found ID to be used.
    /// </summary>
    private readonly FoxBridgeConfig _config;

    public NativeHostRegistrar(FoxBridgeConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// 自动发现 McpFOX 扩展的 ID。
    /// 扫描 Chrome 扩展目录，读取每个扩展的 manifest.json，
    /// 匹配 name 字段中的 McpFOX 相关关键词，提取扩展 ID。
    /// 同时兼容 allowed_origins 为 chrome-extension://ID/ 格式的旧版清单。
    /// </summary>
    public string? TryDiscoverExtensionId()
    {
        FoxBridgeLogger.RegInfo("开始自动发现 McpFOX 扩展 ID...");

        try
        {
            // 方案1：扫描 Chrome 扩展目录，匹配 manifest.json 中的 name 字段
            var discovered = ScanChromeExtensionsRegistry();
            // The directory scan is tried before the saved manifest, so an ID found in an
            // installed extension takes precedence over one kept in an older manifest.
            if (discovered != null)
            {
                FoxBridgeLogger.RegInfo($"自动发现 McpFOX 扩展 ID: {discovered}");
                _config.Chrome.ExtensionId = discovered;
                return discovered;
            }

            // 方案2：读取现有清单文件中的 allowed_origins（兼容旧形式）
            var fromManifest = TryReadIdFromManifest();
            if (fromManifest != null)
            {
                FoxBridgeLogger.RegInfo($"从现有清单文件恢复扩展 ID: {fromManifest}");
                _config.Chrome.ExtensionId = fromManifest;
                return fromManifest;
            }

            FoxBridgeLogger.RegWarn(
                "无法自动发现 McpFOX 扩展 ID。\n" +
                "请确认：\n" +
                "  1. McpFOX 扩展已在 Chrome 中安装并启用\n" +
                "  2. 在 chrome://extensions 中开启「开发者模式」可看到扩展 ID\n" +
                "  3. 通过设置面板或配置文件手动填入 foxBridge.chrome.extensionId");

            // Returns null without touching the config, so any ID already configured stays in
            // place.
            return null;
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into null, giving the caller the same result as
            // finding no match.
            FoxBridgeLogger.Exception(ex, "自动发现扩展 ID 时发生异常");
            return null;
        }
    }

    /// <summary>
    /// 注册原生消息主机：扩展 ID 检查、清单写出、注册表写入。
    /// </summary>
    public bool Register()
    {
        // This is the trimmed config value, or an empty string when unset, so the validity check
        // below also covers the null case.
        var extId = GetExtensionId();

        // 扩展 ID 无效时给出诊断提示
        if (!IsExtensionIdValid(extId))
        {
            // Distinguishes an unset ID from a malformed one only to choose the diagnostic text;
            // both cases return false before anything is written to disk or registry.
            var hasValue = !string.IsNullOrWhiteSpace(_config.Chrome.ExtensionId);
            FoxBridgeLogger.RegWarn(
                $"⚠ McpFOX 扩展 ID 无效，注册已阻止：\n" +
                (hasValue
                    ? $"  当前值: \"{extId}\" 不是合法的 Chrome 扩展 ID（应为32位小写字母）\n"
                    : "  当前值: 未设置（空值）\n") +
                "  修复方法：\n" +
                "  ① 在 Chrome 打开 chrome://extensions，开启开发者模式，复制 McpFOX 的 ID\n" +
                "  ② 在 TrayTool 设置面板「FoxBridge → McpFOX 扩展 ID」中填入\n" +
                "  ③ 或在 config.json 中设置 foxBridge.chrome.extensionId 字段\n" +
                "  注：已尝试自动发现但未成功，McpFOX 扩展可能未安装");
            return false;
        }

        try
        {
            // Resolved before any write, so an exception from an unknown process path aborts
            // before the manifest or any registry key changes.
            var relayPath = GetRelayOrSelfExePath();

            // Order matters here: the directory must exist before the manifest is written, and the
            // manifest is written before the registry keys point at it.
            EnsureManifestDir();
            WriteManifestFile(relayPath, extId);
            // Each call catches and logs its own failure, so a denied write for one browser does
            // not stop the others, and Register still returns true.
            RegisterToPath(ChromeNMHBase + HostName, "Chrome");
            RegisterToPath(EdgeNMHBase + HostName, "Edge");
            RegisterToPath(BraveNMHBase + HostName, "Brave");

            FoxBridgeLogger.RegInfo(
                $"✓ 原生消息主机注册完成\n" +
                $"  主机名: {HostName}\n" +
                $"  路径:   {relayPath}\n" +
                $"  清单:   {ManifestPath}\n" +
                $"  扩展ID: {extId}");
            return true;
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.Exception(ex, "原生消息主机注册失败");
            // Failures from path lookup, directory creation or manifest writing are logged and
            // rethrown rather than returned as false.
            throw;
        }
    }

    /// <summary>
    /// 验证当前注册是否有效（注册表键存在且清单文件路径匹配）。
    /// </summary>
    public bool Verify()
    {
        try
        {
            // Each failing check logs its reason and returns false; the method returns true only
            // when every check below passes.
            var extId = GetExtensionId();
            if (!IsExtensionIdValid(extId))
            {
                FoxBridgeLogger.RegInfo("验证失败：扩展 ID 无效或未配置");
                return false;
            }

            if (!File.Exists(ManifestPath))
            {
                FoxBridgeLogger.RegInfo($"验证失败：清单文件不存在 ({ManifestPath})");
                return false;
            }

            // Only the Chrome key is inspected; the Edge and Brave keys are not read here.
            using var rk = Registry.CurrentUser.OpenSubKey(ChromeNMHBase + HostName);
            if (rk is null)
            {
                FoxBridgeLogger.RegInfo("验证失败：Chrome 注册表键不存在");
                return false;
            }

            // The key's default value must name the manifest file, compared without regard to
            // case.
            var regPath = rk.GetValue(null) as string;
            if (!string.Equals(regPath, ManifestPath, StringComparison.OrdinalIgnoreCase))
            {
                FoxBridgeLogger.RegInfo($"验证失败：注册表路径不匹配\n  期望: {ManifestPath}\n  实际: {regPath}");
                return false;
            }

            // Recomputed now, so a relay exe that has appeared or vanished since the manifest was
            // written makes the path comparison below fail.
            var expectedExePath = GetRelayOrSelfExePath();

            // 双重验证：清单文件里的 path 是否与预期 exe 路径一致
            var manifestJson = File.ReadAllText(ManifestPath);
            using var doc = JsonDocument.Parse(manifestJson);
            if (!doc.RootElement.TryGetProperty("path", out var pathEl))
            {
                FoxBridgeLogger.RegInfo("验证失败：清单文件缺少 path 字段");
                return false;
            }

            var manifestExePath = pathEl.GetString() ?? "";
            if (!string.Equals(manifestExePath, expectedExePath, StringComparison.OrdinalIgnoreCase))
            {
                FoxBridgeLogger.RegInfo($"验证失败：清单 exe 路径不匹配\n  期望: {expectedExePath}\n  清单: {manifestExePath}");
                return false;
            }

            // 验证 allowed_origins 包含当前扩展 ID
            if (doc.RootElement.TryGetProperty("allowed_origins", out var orgs))
            {
                // This step runs only when allowed_origins exists, and only the array's first
                // entry is compared; a manifest without the property passes it.
                var expectedOrigin = $"chrome-extension://{GetExtensionId()}/";
                // For an empty array, FirstOrDefault yields null, which becomes an empty string
                // and never equals the expected origin.
                var firstOrigin = orgs.EnumerateArray()
                    .Select(e => e.GetString() ?? "")
                    .FirstOrDefault() ?? "";
                if (!string.Equals(firstOrigin, expectedOrigin, StringComparison.OrdinalIgnoreCase))
                {
                    FoxBridgeLogger.RegInfo($"验证失败：清单中扩展 ID 与当前配置不一致，需要重新注册");
                    return false;
                }
            }

            FoxBridgeLogger.RegInfo("✓ 原生消息主机注册状态有效");
            return true;
        }
        catch (Exception ex)
        {
            // A missing or unparsable manifest or a registry error ends here as false instead of
            // propagating.
            FoxBridgeLogger.Exception(ex, "验证注册状态时异常，将触发重新注册");
            return false;
        }
    }

    /// <summary>
    /// 完全卸载注册：删除注册表键和清单文件。
    /// 卸载失败不应阻断程序退出。
    /// </summary>
    public void Unregister()
    {
        // Errors from each step are collected instead of thrown, so every key and the file are
        // attempted before a single summary log.
        var errors = new System.Collections.Generic.List<string>();

        void TryDelete(string regPath)
        {
            // throwOnMissingSubKey false makes an absent key a no-op, so a repeated Unregister
            // records no errors for keys already gone.
            try { Registry.CurrentUser.DeleteSubKey(regPath, throwOnMissingSubKey: false); }
            catch (Exception ex) { errors.Add($"{regPath}: {ex.Message}"); }
        }

        TryDelete(ChromeNMHBase + HostName);
        TryDelete(EdgeNMHBase + HostName);
        TryDelete(BraveNMHBase + HostName);

        try
        {
            if (File.Exists(ManifestPath))
                File.Delete(ManifestPath);
        }
        catch (Exception ex)
        {
            errors.Add($"清单文件: {ex.Message}");
        }

        if (errors.Count > 0)
            FoxBridgeLogger.RegWarn($"卸载注册部分失败（非阻塞）: {string.Join("; ", errors)}");
        else
            FoxBridgeLogger.RegInfo("原生消息主机注册已完整清除");
    }

    // ── 辅助方法 ──

    public static bool IsExtensionIdValid(string? id)
    {
        // Checks run cheapest first: blank, a PENDING marker, length, then a regex requiring
        // exactly 32 lowercase ASCII letters. A 32-character string with one uppercase letter or a
        // digit fails, as does a 31-letter string. The scan also uses this to filter folder names.
        if (string.IsNullOrWhiteSpace(id))
            return false;
        if (id.Contains("PENDING", StringComparison.OrdinalIgnoreCase))
            return false;
        if (id.Length != 32)
            return false;
        return System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-z]{32}$");
    }

    private string GetExtensionId()
    {
        // Whitespace-only counts as unset; otherwise surrounding spaces are removed, so a pasted
        // ID with a trailing space still validates.
        if (!string.IsNullOrWhiteSpace(_config.Chrome.ExtensionId))
            return _config.Chrome.ExtensionId.Trim();
        return "";
    }

    private static string GetRelayOrSelfExePath()
    {
        // Environment.ProcessPath is tried first, then the main module file name; if both are null
        // this throws, which Register rethrows and Verify turns into false.
        var selfExe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("无法获取当前进程 exe 路径");

        // 优先使用独立的 relay 型 exe（如果有的话）
        var relayExe = Path.Combine(
            Path.GetDirectoryName(selfExe) ?? "",
            "FoxBridgeRelay.exe");

        // The relay is looked for only in this exe's own directory; without it the manifest points
        // at this process.
        if (File.Exists(relayExe))
        {
            FoxBridgeLogger.RegInfo($"使用独立 Relay 可执行文件: {relayExe}");
            return relayExe;
        }

        FoxBridgeLogger.RegInfo($"使用主进程作为 Relay（--foxbridge-mode 模式）: {selfExe}");
        return selfExe;
    }

    private static void EnsureManifestDir()
    {
        if (!Directory.Exists(ManifestDir))
        {
            Directory.CreateDirectory(ManifestDir);
            FoxBridgeLogger.RegInfo($"清单目录已创建: {ManifestDir}");
        }
    }

    private static void WriteManifestFile(string exePath, string extensionId)
    {
        var manifest = new
        {
            name = HostName,
            description = "FoxBridge — McpFOX native messaging host (provided by BRINOTRO TrayTool)",
            path = exePath,
            type = "stdio",
            allowed_origins = new[] { $"chrome-extension://{extensionId}/" }
        };

        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        // Replaces any existing manifest in full on every call.
        File.WriteAllText(ManifestPath, json, Encoding.UTF8);
        FoxBridgeLogger.RegInfo($"清单文件已写出: {ManifestPath}");
    }

    private static void RegisterToPath(string regPath, string browserName)
    {
        try
        {
            // CreateSubKey opens the key if it already exists, so repeated registrations just
            // overwrite the default value.
            using var rk = Registry.CurrentUser.CreateSubKey(regPath, writable: true);
            // A null value name sets the key's default value, which holds the manifest path rather
            // than the exe path.
            rk.SetValue(null, ManifestPath, RegistryValueKind.String);
            FoxBridgeLogger.RegInfo($"注册表已写入 [{browserName}]: HKCU\\{regPath}");
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.RegWarn($"注册表写入失败 [{browserName}]: {ex.Message}");
        }
    }

    /// <summary>
    /// 扫描本地用户的 Chrome 扩展目录，通过 manifest.json 中的 name 字段识别 McpFOX 扩展。
    /// 优势：不依赖硬编码扩展 ID,同时支持多个 Chrome Profile。
    /// </summary>
    private static string? ScanChromeExtensionsRegistry()
    {
        try
        {
            // Profiles are searched as Default first, then Profile N folders, and the first
            // extension whose name matches is returned, so with several matches the earliest wins.
            foreach (var profilePath in GetChromeProfilePaths())
            {
                var extDir = Path.Combine(profilePath, "Extensions");
                if (!Directory.Exists(extDir))
                    continue;

                foreach (var extFolder in Directory.GetDirectories(extDir))
                {
                    // Only folders whose name passes IsExtensionIdValid are considered, and that
                    // folder name itself is the returned ID.
                    var dirName = Path.GetFileName(extFolder);

                    // Chrome 扩展 ID 目录名是 32 位小写字母
                    if (!IsExtensionIdValid(dirName))
                        continue;

                    var manifestPath = FindExtensionManifest(extFolder);
                    if (manifestPath == null)
                        continue;

                    // A malformed manifest skips only this extension. Errors outside this block,
                    // such as an unreadable directory, end the whole scan in the outer catch with
                    // null.
                    try
                    {
                        var json = File.ReadAllText(manifestPath);
                        using var doc = JsonDocument.Parse(json);

                        if (!doc.RootElement.TryGetProperty("name", out var nameEl))
                            continue;

                        var extName = nameEl.GetString() ?? "";

                        // Case-insensitive substring match against each pattern, so a name like
                        // "My McpFOX tools" also matches.
                        if (McpFoxNamePatterns.Any(p => extName.Contains(p, StringComparison.OrdinalIgnoreCase)))
                        {
                            FoxBridgeLogger.RegInfo($"注册表扫描找到 McpFOX: ID={dirName}  Name={extName}");
                            return dirName;
                        }
                    }
                    catch
                    {
                        // manifest 解析失败，跳过
                    }
                }
            }
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.RegWarn($"扫描 Chrome 扩展目录时异常: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// 获取本地 Chrome 的所有有效 Profile 目录路径
    /// </summary>
    private static IEnumerable<string> GetChromeProfilePaths()
    {
        // Evaluated lazily, so filesystem errors surface while the caller iterates, inside the
        // caller's try.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var chromeUserData = Path.Combine(localAppData, "Google", "Chrome", "User Data");

        // Yields nothing when Chrome's User Data folder is missing.
        if (!Directory.Exists(chromeUserData))
            yield break;

        // Default Profile
        var defaultPath = Path.Combine(chromeUserData, "Default");
        // Default comes first; the "Profile *" pattern then matches folders such as Profile 1 or
        // Profile 12.
        if (Directory.Exists(defaultPath))
            yield return defaultPath;

        // 其它 Profile（Profile 1, 2, 3...）
        foreach (var dir in Directory.GetDirectories(chromeUserData, "Profile *"))
            yield return dir;
    }

    /// <summary>
    /// 在扩展目录中查找 manifest.json（格式: 扩展ID/版本号/manifest.json）
    /// </summary>
    private static string? FindExtensionManifest(string extDir)
    {
        // Extension folders hold one subfolder per version; the first one in directory enumeration
        // order that contains manifest.json is used.
        foreach (var subDir in Directory.GetDirectories(extDir))
        {
            var manifestPath = Path.Combine(subDir, "manifest.json");
            if (File.Exists(manifestPath))
                return manifestPath;
        }
        return null;
    }

    /// <summary>
    /// 从已有清单文件读回 allowed_origins 以恢复扩展 ID
    /// </summary>
    private static string? TryReadIdFromManifest()
    {
        try
        {
            // Used only as TryDiscoverExtensionId's fallback; any read or parse failure falls into
            // the empty catch and yields null.
            if (!File.Exists(ManifestPath))
                return null;

            var json = File.ReadAllText(ManifestPath);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("allowed_origins", out var orgs))
                return null;

            foreach (var origin in orgs.EnumerateArray())
            {
                var val = origin.GetString() ?? "";
                if (val.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
                {
                    var id = val.Replace("chrome-extension://", "").TrimEnd('/');
                    if (IsExtensionIdValid(id))
                        return id;
                }
            }
        }
        catch { }

        return null;
    }
}
