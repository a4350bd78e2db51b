// ConfigurationManager.cs — 配置读写寄宿

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Win32;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Connectors.Sap;
using BRINOTRO.TrayTool.Connectors.Airi;

namespace BRINOTRO.TrayTool.Config;

/// <summary>
/// 配置管理器
/// 单例模式，负责 config.json 的加载、保存、迁移与校验
/// </summary>
public sealed class ConfigurationManager
{
    /// <summary>
    /// Lazy creates the single instance on first access to Instance, and its default mode makes
    /// that creation thread-safe. The private constructor keeps other code from making a second
    /// copy.
    /// </summary>
    private static readonly Lazy<ConfigurationManager> _instance = new(() => new ConfigurationManager());
    public static ConfigurationManager Instance => _instance.Value;

    /// <summary>
    /// Starts as the Standard template so Current is non-null before LoadAsync runs. LoadAsync,
    /// ImportJsonAsync, ResetToDefaultAsync and ApplyTemplateAsync replace this reference with a
    /// new object, while UpdateAsync edits the existing object in place.
    /// </summary>
    private TrayConfig _config = ConfigTemplates.Standard();
    /// <summary>
    /// A gate with a single slot: SaveAsync holds it across serialize-and-write so two saves never
    /// write config.json at once. It does not guard the in-memory edits made by the other methods.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    private ConfigurationManager() { }

    /// <summary>当前配置快照</summary>
    public TrayConfig Current => _config;

    /// <summary>配置变更事件</summary>
    public event Action<TrayConfig>? ConfigChanged;

    /// <summary>
    /// 加载配置文件（不存在时写入默认值）
    /// </summary>
    public async Task LoadAsync()
    {
        // Created first so that both the first-run save and the read below find the directory in
        // place.
        EnsureAppDataDir();

        if (!File.Exists(Constants.ConfigFile))
        {
            Logger.Info("[Config] 配置文件不存在，写入默认配置");
            _config = ConfigTemplates.Standard();
            // 同目录探测：
            // 即使主配置文件不存在，也要优先探测同目录的 BRINOTRO.exe
            ApplySideBySideDefaults(_config);
            // Persists the fresh defaults so the next start takes the read path below. No branch
            // of LoadAsync raises ConfigChanged.
            await SaveAsync();
            return;
        }

        // An IO failure (locked file, failed SaveAsync after migration) keeps config.json as it is
        // on disk. Any other exception sends control to the last catch, which overwrites
        // config.json with defaults, so an unparsable file is replaced.
        try
        {
            var json = await File.ReadAllTextAsync(Constants.ConfigFile);
            // A file holding the literal null deserializes to null and falls back to the Standard
            // template. Malformed JSON throws JsonException, which lands in the general catch.
            var loaded = JsonSerializer.Deserialize<TrayConfig>(json, JsonOptions.Pretty)
                         ?? ConfigTemplates.Standard();

            // MigrateIfNeeded edits loaded in place and returns it. Validate then runs the
            // migration chain a second time, which changes nothing because the version is already
            // current, and after that clamps and normalizes the values.
            var (migrated, wasMigrated) = MigrateIfNeeded(loaded);
            _config = Validate(migrated);

            // 同目录探测：用户未手动选择路径时，以同目录 BRINOTRO.exe 为准
            // 用户在设置中手动选择过 Unity 路径后跳过同目录探测
            if (!_config.Unity.PathUserSelected)
            {
                ApplySideBySideDefaults(_config);
            }
            else
            {
                Logger.Info($"[Config] 用户已手动选择 Unity 路径：{_config.Unity.ExePath}，跳过同目录探测");
            }

            // 迁移结果必须立即落盘，否则迁移后的字段永远停留在旧 config.json，
            // 每次启动都会重新执行迁移。
            if (wasMigrated)
            {
                Logger.Info("[Config] 检测到配置迁移，立即回写 config.json 确保持久化");
                await SaveAsync();
            }

            Logger.Info($"[Config] 配置加载成功，模板={_config.General.Template}，语言={_config.General.Language}");
        }
        catch (IOException ex)
        {
            // _config keeps whatever it already held. That is the startup defaults if the read
            // failed, or the migrated and validated config if only the save after migration
            // failed.
            Logger.Warning($"[Config] 配置文件读写失败，保留磁盘上的配置: {ex.Message}");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Config] 配置文件解析失败，使用默认值: {ex.Message}");
            // Same recovery as on first run: fresh Standard defaults plus side-by-side probing,
            // written over the unreadable file. If this SaveAsync throws, the exception leaves
            // LoadAsync.
            _config = ConfigTemplates.Standard();
            ApplySideBySideDefaults(_config);
            await SaveAsync();
        }
    }

    /// <summary>
    /// 用同目录 BRINOTRO.exe 路径覆盖配置中的 Unity ExePath 和 WorkingDir。
    ///
    /// 覆盖条件：
    ///   - 同目录存在 BRINOTRO.exe
    ///
    /// 不存在时保留现有路径配置。
    /// </summary>
    private static void ApplySideBySideDefaults(TrayConfig cfg)
    {
        // Replaces both values together, even when other paths were set before. LoadAsync skips
        // this call when Unity.PathUserSelected is true, but the first-run and parse-failure
        // branches call it on a fresh config.
        if (File.Exists(Constants.SideBySideUnityExe))
        {
            cfg.Unity.ExePath = Constants.SideBySideUnityExe;
            cfg.Unity.WorkingDir = Constants.AppBaseDir;
            Logger.Info($"[Config] 同目录探测成功，Unity 路径已更新: {Constants.SideBySideUnityExe}");
        }
        else
        {
            Logger.Info("[Config] 同目录未发现 BRINOTRO.exe，保留现有路径配置");
        }
    }

    public async Task SaveAsync()
    {
        // Waits asynchronously, so callers are not blocked while another save finishes. Release
        // sits in finally so a failed write, whose exception reaches the caller, does not leave
        // the gate closed.
        await _saveLock.WaitAsync();
        try
        {
            EnsureAppDataDir();
            var json = JsonSerializer.Serialize(_config, JsonOptions.Pretty);
            await File.WriteAllTextAsync(Constants.ConfigFile, json);
            Logger.Debug("[Config] 配置已保存");
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// 局部更新
    /// </summary>
    public async Task UpdateAsync(Action<TrayConfig> modifier)
    {
        // The modifier edits the live object before validation, so if it throws, its partial edits
        // stay in memory with no event and no save. Example: a modifier that sets Unity.IpcPort to
        // 9000 ends up with 7890 after Validate.
        modifier(_config);
        _config = Validate(_config);
        // Listeners fire before the write, so they see the new config even when the save below
        // throws.
        ConfigChanged?.Invoke(_config);
        await SaveAsync();
    }

    /// <summary>
    /// 导出 JSON 字符串（不写文件）
    /// </summary>
    public Task<string> ExportJsonAsync()
    {
        // The work is synchronous; the result is only wrapped in a completed task.
        var json = JsonSerializer.Serialize(_config, JsonOptions.Pretty);
        Logger.Info("[Config] 配置已导出为 JSON 字符串");
        return Task.FromResult(json);
    }

    /// <summary>
    /// 导入并写入配置
    /// </summary>
    public async Task ImportJsonAsync(string json)
    {
        // A JSON literal null yields null and is turned into InvalidOperationException, while
        // malformed JSON throws from Deserialize. In both cases _config and the file stay
        // unchanged.
        var loaded = JsonSerializer.Deserialize<TrayConfig>(json, JsonOptions.Pretty)
                     ?? throw new InvalidOperationException("JSON 反序列化返回 null");
        // Validate also runs the migrations, so JSON exported at an older version is upgraded on
        // import.
        _config = Validate(loaded);
        Logger.Info($"[Config] 从 JSON 导入配置成功，模板={_config.General.Template}");
        ConfigChanged?.Invoke(_config);
        await SaveAsync();
    }

    /// <summary>
    /// 恢复默认值（保留 Unity 路径）
    /// </summary>
    public async Task ResetToDefaultAsync()
    {
        // Keeps only the executable path, working directory and language. Unlike
        // ApplyTemplateAsync, AutoStart and every other field return to the Standard values.
        var exePath = _config.Unity.ExePath;
        var workingDir = _config.Unity.WorkingDir;
        var language = _config.General.Language;

        _config = ConfigTemplates.Standard();
        _config.Unity.ExePath = exePath;
        _config.Unity.WorkingDir = workingDir;
        _config.General.Language = language;

        Logger.Info("[Config] 配置已重置为 Standard 默认值（Unity 路径与语言已保留）");
        ConfigChanged?.Invoke(_config);
        await SaveAsync();
    }

    /// <summary>
    /// 应用配置模板（保留 Unity 路径和语言偏好）
    /// </summary>
    public async Task ApplyTemplateAsync(string templateName)
    {
        // An unknown name is logged and the method returns without changing _config, raising the
        // event or saving.
        if (!ConfigTemplates.All.TryGetValue(templateName, out var template))
        {
            Logger.Warning($"[Config] 未知模板: {templateName}");
            return;
        }

        var exePath = _config.Unity.ExePath;
        var workingDir = _config.Unity.WorkingDir;
        var language = _config.General.Language;
        var autoStart = _config.General.AutoStart;

        // The serialize-then-deserialize round trip gives a separate object graph. As a result,
        // the overrides below and later edits do not write into the template object stored in
        // ConfigTemplates.All.
        _config = JsonSerializer.Deserialize<TrayConfig>(
                      JsonSerializer.Serialize(template, JsonOptions.Default),
                      JsonOptions.Default) ?? ConfigTemplates.Standard();

        _config.Unity.ExePath = exePath;
        _config.Unity.WorkingDir = workingDir;
        _config.General.Language = language;
        _config.General.AutoStart = autoStart;

        Logger.Info($"[Config] 已应用模板: {templateName}");
        ConfigChanged?.Invoke(_config);
        await SaveAsync();
    }

    /// <summary>
    /// 读取开机自启状态
    /// </summary>
    public bool IsAutoStartEnabled()
    {
        try
        {
            // Opens the per-user Run key read-only. Only the presence of the BRINOTRO_TrayTool
            // value counts, not whether it points at this executable, and a missing key yields
            // null and so false.
            using var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false);
            return key?.GetValue("BRINOTRO_TrayTool") != null;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Config] 读取自启注册表失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 设置开机自启
    /// </summary>
    public bool SetAutoStart(bool enable)
    {
        // Only the registry changes here; General.AutoStart in the config is not touched.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", writable: true);
            if (key == null)
            {
                Logger.Error("[Config] 无法打开注册表 Run 键");
                return false;
            }

            if (enable)
            {
                // ProcessPath is the running executable; the assembly location is used only when
                // ProcessPath is null.
                var exePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
                // The path is quoted so that a path containing spaces is read as one command when
                // Windows runs the Run entry at logon.
                key.SetValue("BRINOTRO_TrayTool", $"\"{exePath}\"");
                Logger.Info($"[Config] 开机自启已开启: {exePath}");
            }
            else
            {
                // throwOnMissingValue false lets disabling succeed even when the value was never
                // set.
                key.DeleteValue("BRINOTRO_TrayTool", throwOnMissingValue: false);
                Logger.Info("[Config] 开机自启已关闭");
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Config] 设置自启注册表失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 扫描皮肤列表（同时扫描 SingleDir/Skin 与同目录 Skin）
    /// </summary>
    public List<SkinEntry> ScanSkins()
    {
        var result = new List<SkinEntry>();
        // A case-insensitive set of the ids already added. Because the main SkinDir is scanned
        // first, its skin wins when both folders hold a skin with the same id.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 主目录皮肤（SingleDir/Skin）
        ScanSkinDir(Constants.SkinDir, result, seen);

        // 同目录皮肤（SideBySide: BRINOTRO/Skin）
        ScanSkinDir(Constants.SideBySideSkinDir, result, seen);

        return result;
    }

    private void ScanSkinDir(string dir, List<SkinEntry> result, HashSet<string> seen)
    {
        // A missing folder adds no entries. Only .apk files directly inside the folder are listed,
        // not files in subfolders.
        if (!Directory.Exists(dir))
            return;

        foreach (var apkPath in Directory.EnumerateFiles(
                     dir, "*.apk", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileNameWithoutExtension(apkPath);
            // Example: "Summer Night.apk" gives the id summer_night and the name "Summer Night". A
            // "summer night.apk" in the second folder maps to the same id and is skipped.
            var id = fileName.ToLowerInvariant().Replace(" ", "_");
            if (!seen.Add(id)) continue;
            // IsCurrent uses exact ordinal equality with AppState's current skin id, so it is true
            // only when that id is stored in the same lowercased form.
            result.Add(new SkinEntry(
                Id: id,
                Name: fileName,
                Path: apkPath,
                IsCurrent: id == AppState.Instance.CurrentSkinId
            ));
        }
    }

    private static void EnsureAppDataDir()
    {
        if (!Directory.Exists(Constants.AppDataDir))
            Directory.CreateDirectory(Constants.AppDataDir);
    }

    // ══════════════════════════════════════════════════════════
    // 内部校验与迁移
    // ══════════════════════════════════════════════════════════

    /// <summary>
    /// 返回 (迁移后的配置, 是否发生了迁移) 以便调用方决定是否回写磁盘。
    /// </summary>
    private static (TrayConfig Migrated, bool WasMigrated) MigrateIfNeeded(TrayConfig cfg)
    {
        // Each step below compares the version with its target using an ordinal string compare and
        // sets migrated. So WasMigrated is true exactly when the starting version sorts below
        // "3.4".
        bool migrated = false;
        // A JSON null version is treated as "1.0", so the first step runs and writes a non-null
        // Version before the later compares. A version missing from the file keeps the model's
        // default.
        var prevVersion = cfg.Version ?? "1.0";

        // Worked trace: a v1.1 file with AutoLaunchUnity true and IpcPort 7895 loses
        // AutoLaunchUnity at 1.2 and gets port 7890 at 1.4. It then passes through every later
        // step and ends at 3.4.
        if (string.Compare(prevVersion, "1.2", StringComparison.Ordinal) < 0)
        {
            Logger.Info($"[Config] 检测到旧版配置 v{prevVersion}，执行迁移到 v1.2");

            // v1.1 AutoLaunchUnity 默认 true 是错误的。
            // v1.2 修正为 false，强制重置让旧配置也同步。
            // 如果用户真的需要 Unity 自启动，可以在设置 UI 中显式开启。
            if (cfg.Guardian.AutoLaunchUnity)
            {
                cfg.Guardian.AutoLaunchUnity = false;
                Logger.Info("[Config] 迁移：AutoLaunchUnity 已重置为 false（旧版错误默认值修正）");
            }

            cfg.Version = "1.2";
            migrated = true;
        }

        if (string.Compare(cfg.Version, "1.3", StringComparison.Ordinal) < 0)
        {
            Logger.Info($"[Config] 检测到旧版配置 v{cfg.Version}，执行迁移到 v1.3");

            // Unity 侧 IPC 仅实现 WebSocket，Named Pipe 未实现，
            // 因此强制重置为 false。
            if (cfg.Unity.UseNamedPipe)
            {
                cfg.Unity.UseNamedPipe = false;
                Logger.Info("[Config] 迁移：UseNamedPipe 已重置为 false（Unity 侧仅实现 WebSocket IPC，Named Pipe 未实现）");
            }

            cfg.Version = "1.3";
            migrated = true;
        }

        // ─────── v1.4 迁移：端口漂移语义变更 ───────
        // 迁移动作：
        //   1. 强制 UseNamedPipe=false（无实现）
        //   2. 如 IpcPort 在 7891-7910 漂移范围内，重置为 7890（端口通告文件自动发现将覆盖）
        //   3. 其余 IpcPort 保留
        if (string.Compare(cfg.Version, "1.4", StringComparison.Ordinal) < 0)
        {
            Logger.Info($"[Config] 检测到旧版配置 v{cfg.Version}，执行迁移到 v1.4");

            // 用户可能在 v1.2/v1.3 时手动恢复了 UseNamedPipe，再次强制为 false。
            if (cfg.Unity.UseNamedPipe)
            {
                cfg.Unity.UseNamedPipe = false;
                Logger.Info("[Config] 迁移 v1.4：UseNamedPipe 再次强制为 false（用户可能手动恢复了该设置）");
                migrated = true;
            }

            // Only ports 7891 through 7910 are reset here. 7890 and ports outside that range are
            // left to the v1.5 step.
            if (cfg.Unity.IpcPort >= 7891 && cfg.Unity.IpcPort <= 7910)
            {
                Logger.Info($"[Config] 迁移 v1.4：IpcPort {cfg.Unity.IpcPort} 在漂移范围 7891–7910，重置为 7890（端口通告文件自动发现将覆盖）");
                cfg.Unity.IpcPort = 7890;
                migrated = true;
            }

            cfg.Version = "1.4";
            migrated = true;
        }

        // ─────── v1.5 迁移：端口固定，无漂移 ───────
        // v1.5 决策：Unity 端口不再漂移，固定 7890；
        // 配置中 IpcPort 不是 7890 时一律重置为 7890。
        if (string.Compare(cfg.Version, "1.5", StringComparison.Ordinal) < 0)
        {
            // For any config starting below 1.5 this leaves the port at 7890, including 7891,
            // which Validate would otherwise accept.
            if (cfg.Unity.IpcPort != 7890)
            {
                Logger.Info($"[Config] 迁移 v1.5：IpcPort {cfg.Unity.IpcPort} 不是 7890（Unity 端口固定，不再漂移），强制重置为 7890");
                cfg.Unity.IpcPort = 7890;
                migrated = true;
            }

            cfg.Version = "1.5";
            migrated = true;
        }

        // ─────── v1.6 迁移：仅提升版本号 ───────
        if (string.Compare(cfg.Version, "1.6", StringComparison.Ordinal) < 0)
        {
            cfg.Version = "1.6";
            migrated = true;
        }

        // ─────── v1.7 迁移：voice.enable 默认改为 true（语音输入默认启用） ───────
        // 旧配置如果 voice.enable==false，强制重置为 true。
        if (string.Compare(cfg.Version, "1.7", StringComparison.Ordinal) < 0)
        {
            if (!cfg.Voice.Enable)
            {
                Logger.Info($"[Config] 迁移 v1.7：voice.enable false→true（语音输入默认启用，SAPI 降级链将自动探测）");
                cfg.Voice.Enable = true;
                migrated = true;
            }

            cfg.Version = "1.7";
            migrated = true;
        }

        // ─────── v1.8 迁移：clawx 配置节引入（ClawX 整合） ───────
        // 旧配置缺失该节时注入默认值；非法 BridgePort 重置为 18789。
        if (string.Compare(cfg.Version, "1.8", StringComparison.Ordinal) < 0)
        {
            if (cfg.Clawx == null)
            {
                Logger.Info($"[Config] 迁移 v1.8：注入默认 clawx 配置节（ClawX 整合默认关闭）");
                cfg.Clawx = new ClawxConfig();
            }
            // Runs on an existing section as well, e.g. a BridgePort of 80 or 70000 becomes 18789.
            if (cfg.Clawx.BridgePort is < 1024 or > 65535)
            {
                Logger.Warning($"[Config] 迁移 v1.8：非法 BridgePort={cfg.Clawx.BridgePort}，重置为默认 18789");
                cfg.Clawx.BridgePort = 18789;
            }

            cfg.Version = "1.8";
            migrated = true;
        }

        // ─────── v1.9 迁移：isDevMode 引入（消费版封装化） ───────
        // General.IsDevMode 默认 false；旧配置不含字段时反序列化为 false。
        if (string.Compare(cfg.Version, "1.9", StringComparison.Ordinal) < 0)
        {
            Logger.Info($"[Config] 迁移 v1.9：引入 isDevMode 字段（消费版封装，默认关闭）");
            cfg.Version = "1.9";
            migrated = true;
        }

        // ─────── v2.7 迁移：引入 SpryClawX 配置节 ───────
        // 旧配置缺失该节时注入默认值（默认 Disabled）。
        if (string.Compare(cfg.Version, "2.7", StringComparison.Ordinal) < 0)
        {
            // 注入默认 SpryClawX 配置节
            if (cfg.SpryClawX == null)
            {
                // The injected section is disabled and points both OC addresses at port 18789 on
                // the loopback address.
                cfg.SpryClawX = new BRINOTRO.TrayTool.SpryClaw.Config.SpryClawXConfig
                {
                    Enabled = false,
                    AutoConnect = true,
                    OcWsUrl = "ws://127.0.0.1:18789/",
                    OcApiUrl = "http://127.0.0.1:18789",
                };
            }
            // OC 地址若误指向 7901 则自动修正为 18789
            if (cfg.SpryClawX != null) {
                // A ":7901" substring anywhere in either URL replaces both URLs with the defaults,
                // which drops any custom host.
                if (cfg.SpryClawX.OcWsUrl.Contains(":7901") ||
                    cfg.SpryClawX.OcApiUrl.Contains(":7901")) {
                    cfg.SpryClawX.OcWsUrl = "ws://127.0.0.1:18789/";
                    cfg.SpryClawX.OcApiUrl = "http://127.0.0.1:18789";
                    Logger.Info("[Config] 迁移 v2.7：修正 SpryClawX OC 地址（7901 → 18789）");
                }
            }

            Logger.Info("[Config] 迁移 v2.7：引入 SpryClawX 内核配置节（默认 Disabled）");
            cfg.Version = "2.7";
            migrated = true;
        }

        // ─────── v2.8 修正：OC 地址若误指向 7901 则自动修正为 18789 ───────
        if (string.Compare(cfg.Version, "2.8", StringComparison.Ordinal) < 0)
        {
            // Repeats the v2.7 address correction so configs already stamped 2.7 get it as well.
            if (cfg.SpryClawX != null) {
                if (cfg.SpryClawX.OcWsUrl.Contains(":7901") || cfg.SpryClawX.OcApiUrl.Contains(":7901")) {
                    cfg.SpryClawX.OcWsUrl = "ws://127.0.0.1:18789/";
                    cfg.SpryClawX.OcApiUrl = "http://127.0.0.1:18789";
                    Logger.Info("[Config] 迁移 v2.8：修正 SpryClawX OC 地址（7901 → 18789）");
                }
            }
            cfg.Version = "2.8";
            migrated = true;
        }

        // ─────── v2.9 迁移：引入 OcInstances 列表（多 OC 实例管理） ───────
        // 缺失时初始化为空列表。
        if (string.Compare(cfg.Version, "2.9", StringComparison.Ordinal) < 0)
        {
            // If the SpryClawX section is absent it stays null; only an existing section gets an
            // empty list.
            if (cfg.SpryClawX != null && cfg.SpryClawX.OcInstances == null) {
                cfg.SpryClawX.OcInstances = new List<OcInstanceConfig>();
            }
            cfg.Version = "2.9";
            migrated = true;
            Logger.Info("[Config] 迁移 v2.9：初始化 SpryClawX OcInstances 列表（S04 多 OC 实例管理）");
        }

        // ─────── v3.0 迁移：LFV 配置节引入（S05 本机备用验证链） ───────
        if (string.Compare(cfg.Version, "3.0", StringComparison.Ordinal) < 0)
        {
            cfg.Version = "3.0";
            migrated = true;
            Logger.Info("[Config] 迁移 v3.0：引入 LFV 本机备用验证配置节（默认 Enabled=true）");
        }

        // ─────── v3.1 迁移：远程 OC 连接扩展字段初始化 ───────
        // ConnectTimeoutSec 为 0 的实例修正为 15。
        if (string.Compare(cfg.Version, "3.1", StringComparison.Ordinal) < 0)
        {
            if (cfg.SpryClawX?.OcInstances != null)
            {
                foreach (var inst in cfg.SpryClawX.OcInstances)
                {
                    // Only an exact zero is replaced; all other values are kept.
                    if (inst.ConnectTimeoutSec is 0) inst.ConnectTimeoutSec = 15;
                }
            }
            cfg.Version = "3.1";
            migrated = true;
            Logger.Info("[Config] 迁移 v3.1：Stage 07 远程 OC 连接扩展字段初始化");
        }

        // ─────── v3.2 迁移：UCF 连接器配置节引入（外部工具自动发现） ───────
        // 引入 `connectors` 配置节，默认 SAP 关闭。
        if (string.Compare(cfg.Version, "3.2", StringComparison.Ordinal) < 0)
        {
            // Fills in missing sections only; existing connector settings are left as they are.
            if (cfg.Connectors == null)
                cfg.Connectors = ConnectorsConfig.Default();
            if (cfg.Connectors.Sap == null)
                cfg.Connectors.Sap = SapConfig.Default();

            cfg.Version = "3.2";
            migrated = true;
            Logger.Info("[Config] 迁移 v3.2：引入 UCF 外部连接器配置节（SAP 默认关闭）");
        }

        // ─────── v3.3 迁移：Airi 连接器配置节引入（Plugin Protocol WebSocket） ───────
        // 引入 `connectors.airi` 配置节，默认关闭。
        if (string.Compare(cfg.Version, "3.3", StringComparison.Ordinal) < 0)
        {
            if (cfg.Connectors == null)
                cfg.Connectors = ConnectorsConfig.Default();
            if (cfg.Connectors.Airi == null)
                cfg.Connectors.Airi = AiriConfig.Default();

            cfg.Version = "3.3";
            migrated = true;
            Logger.Info("[Config] 迁移 v3.3：引入 Airi Plugin Protocol 连接器配置节（默认关闭）");
        }

        // ─────── v3.4 迁移：Companions 友伴登记配置节引入 ───────
        // 引入 `companions` 友伴登记配置节，总开关默认关闭。
        if (string.Compare(cfg.Version, "3.4", StringComparison.Ordinal) < 0)
        {
            // Validate also calls Normalize on every run; here the call is tied to the version
            // bump.
            cfg.Companions.Normalize();

            cfg.Version = "3.4";
            migrated = true;
            Logger.Info("[Config] 迁移 v3.4：引入 companions 友伴登记配置节（总开关默认关闭，行为零变化）");
        }

        // Returns the same instance that was passed in, edited in place.
        return (cfg, migrated);
    }

    private static TrayConfig Validate(TrayConfig cfg)
    {
        // 先跑迁移，确保旧配置文件不因缺少新字段而行为异常
        cfg = MigrateIfNeeded(cfg).Migrated;

        // Out-of-range values are pulled to the nearest bound, e.g. a HeartbeatIntervalSec of 0
        // becomes 1 and 120 becomes 60.
        cfg.Guardian.HeartbeatIntervalSec = Math.Clamp(cfg.Guardian.HeartbeatIntervalSec, 1, 60);
        cfg.Guardian.MaxRestartAttempts   = Math.Clamp(cfg.Guardian.MaxRestartAttempts,   1, 20);
        cfg.Guardian.ResetAfterMinutes    = Math.Clamp(cfg.Guardian.ResetAfterMinutes,    1, 60);
        // Clamps first, then narrows further below. For example, 80 clamps to 1024, then fails the
        // 7890/7891 check and ends as 7890, while 7891 passes both checks.
        cfg.Unity.IpcPort                 = Math.Clamp(cfg.Unity.IpcPort,                1024, 65535);

        // IpcPort 只能是 7890 或 7891，否则重置为 7890
        if (cfg.Unity.IpcPort is not (7890 or 7891))
        {
            Logger.Warning($"[Config] Validate: IpcPort={cfg.Unity.IpcPort} 不在允许范围（{7890}/{7891}），重置为 {7890}");
            cfg.Unity.IpcPort = 7890;
        }

        // Named Pipe 未实现：无论版本号，UseNamedPipe 一律强制为 false。
        if (cfg.Unity.UseNamedPipe)
        {
            Logger.Warning("[Config] Validate: UseNamedPipe=true 已被强制重置为 false（Unity 侧 IPC 仅支持 WebSocket）");
            cfg.Unity.UseNamedPipe = false;
        }

        // Uses an exact, case-sensitive match, so "zh-cn" is not in the set and becomes "auto".
        var validLanguages = new HashSet<string> { "auto", "zh-CN", "en-US", "ja-JP" };
        if (!validLanguages.Contains(cfg.General.Language))
            cfg.General.Language = "auto";

        // An unknown template name falls back to "standard"; the sections themselves are not
        // rebuilt from that template.
        if (!ConfigTemplates.All.ContainsKey(cfg.General.Template))
            cfg.General.Template = "standard";

        // WtSection 校验与修复
        cfg.Wt.ValidateAndRepair();

        // Companions 规范化
        cfg.Companions.Normalize();

        return cfg;
    }
}
