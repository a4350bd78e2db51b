using System.Text.Json;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;

/// <summary>插件配置的落盘：{RootDir}/settings.json（节点、历史、偏好）。</summary>
public sealed class BrinotroTermStore
{
    public static BrinotroTermStore Instance { get; } = new();

    /// <summary>
    /// Serializes LoadAsync and SaveAsync, so two saves never write the same .tmp file at once.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private BrinotroTermStore() { }

    public string RootDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO", "TrayTool", "PluginData", "brinotro-term");

    private string SettingsPath => Path.Combine(RootDir, "settings.json");

    public BrinotroTermSettings Settings { get; private set; } = new();

    /// <summary>读入配置；文件缺失或损坏时用默认配置，并放一个本机节点。</summary>
    public async Task LoadAsync()
    {
        await _io.WaitAsync().ConfigureAwait(false);
        try
        {
            BrinotroTermSettings? s = null;
            try
            {
                if (File.Exists(SettingsPath))
                    s = JsonSerializer.Deserialize<BrinotroTermSettings>(await File.ReadAllTextAsync(SettingsPath).ConfigureAwait(false));
            }
            catch (Exception ex) { Logger.Warning($"[BrinotroTerm] 配置读取失败，使用默认配置：{ex.Message}", nameof(LoadAsync)); }
            // Also covers a file holding JSON null, which deserializes to null.
            s ??= new BrinotroTermSettings();
            // Applies as well to a file whose node list is empty; the added local node stays in
            // memory only until the next save.
            if (s.Nodes.Count == 0)
            {
                var local = new TerminalNodeProfile { Kind = TerminalNodeKind.Local };
                s.Nodes.Add(local);
                s.ActiveNodeId = local.Id;
            }
            Settings = s;
        }
        finally { _io.Release(); }
    }

    public async Task SaveAsync()
    {
        await _io.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(RootDir);
            var tmp = SettingsPath + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(Settings, Json)).ConfigureAwait(false);
            // Writing to .tmp and then moving it over means a failed write leaves the previous
            // settings.json whole.
            File.Move(tmp, SettingsPath, overwrite: true);
        }
        finally { _io.Release(); }
    }

    /// <summary>最新的在前，超出 HistoryLimit 的旧条目丢弃，然后落盘。</summary>
    public Task AddHistoryAsync(TerminalHistoryEntry entry)
    {
        var h = Settings.History;
        lock (h)
        {
            h.Insert(0, entry);
            // Example: with a limit of 3 and 3 entries, the insert makes 4 and RemoveRange(3, 1)
            // drops the oldest. A limit of 0 empties the list.
            if (h.Count > Math.Max(0, Settings.HistoryLimit)) h.RemoveRange(Settings.HistoryLimit, h.Count - Settings.HistoryLimit);
        }
        return SaveAsync();
    }
}

/// <summary>一次智能巡检的结论。</summary>
public sealed class NodeHealth
{
    public string Host { get; set; } = "";
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.Now;
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Tools { get; } = new();
    public string? Error { get; set; }
    public string Raw { get; set; } = "";
    public bool Ok => Error == null;
    /// <summary>
    /// Lists only OS, CPU, MEM and DISK, in that order and when present, then the tool count: "OS
    /// Linux · CPU 8 · 工具 3".
    /// </summary>
    public string Summary => string.Join(" · ", new[] { "OS", "CPU", "MEM", "DISK" }
        .Where(Fields.ContainsKey).Select(k => $"{k} {Fields[k]}").Append($"工具 {Tools.Count}"));
}

/// <summary>巡检脚本：每项输出一行 KEY=VALUE；Parse 读回这些行。</summary>
public static class HealthProbe
{
    /// <summary>
    /// Local nodes with a cmd or PowerShell shell get their own script; remote nodes and local
    /// POSIX nodes get the sh script.
    /// </summary>
    public static string Build(TerminalNodeProfile node) => node.Kind == TerminalNodeKind.Local && node.LocalShell != TerminalShellKind.Posix
        ? node.LocalShell == TerminalShellKind.Cmd
        ? "echo HOST=%COMPUTERNAME%\nfor /f \"tokens=*\" %v in ('ver') do @echo OS=%v\necho CPU=%NUMBER_OF_PROCESSORS%\n" +
          "for %t in (git python node docker ssh) do @where %t >nul 2>&1 && echo TOOL=%t"
        : "'HOST=' + $env:COMPUTERNAME; 'OS=' + [Environment]::OSVersion.VersionString; 'CPU=' + [Environment]::ProcessorCount; " +
          "'DISK=' + [math]::Round((Get-PSDrive -Name ($env:SystemDrive.TrimEnd(':'))).Free/1GB,1) + 'GB free'; " +
          "foreach($t in 'git','python','node','docker','ssh'){ if(Get-Command $t -ErrorAction SilentlyContinue){ 'TOOL=' + $t } }"
        : "echo HOST=$(hostname); echo OS=$(uname -sr); echo CPU=$(nproc 2>/dev/null); " +
          "echo MEM=$(free -m 2>/dev/null | awk '/Mem/{print $7\"MB free\"}'); echo DISK=$(df -h / | awk 'NR==2{print $4\" free\"}'); " +
          "for t in git python3 node docker; do command -v $t >/dev/null 2>&1 && echo TOOL=$t; done";

    public static NodeHealth Parse(string? text, string host)
    {
        var h = new NodeHealth { Host = host };
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim().ToUpperInvariant();
            var val = line[(eq + 1)..].Trim();
            if (key == "TOOL") h.Tools.Add(val);
            else if (key.All(char.IsLetter)) h.Fields[key] = val;
        }
        // Without a HOST line the probe output is treated as failed, and Ok becomes false.
        if (!h.Fields.ContainsKey("HOST")) h.Error = "巡检无有效输出";
        return h;
    }
}
