using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Interop;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.App;

/// <summary>
/// 友伴登记装载：启动时读取 config "companions" 节，报告登记 / 可用数量；
/// 并确保 ops/ 种子目录存在。登记表本身由 CompanionRunner 按当前配置读取。
/// </summary>
public sealed class CompanionConfigLoader
{
    public static CompanionConfigLoader Instance { get; } = new();

    public static string OpsDir => Path.Combine(Constants.AppDataDir, "ops");

    public sealed record LoadReport(bool Enabled, int Entries, int Registered, int Available)
    {
        public override string ToString()
            => $"enabled={Enabled} entries={Entries} registered={Registered} available={Available}";
    }

    public LoadReport LoadAndRegister()
    {
        var sec = ConfigurationManager.Instance.Current.Companions;
        var specs = CompanionRunner.List();
        return new LoadReport(sec.Enabled, sec.Entries.Count, specs.Count, specs.Count(s => File.Exists(s.ExecutablePath)));
    }

    public Task EnsureSeedAsync() => Task.Run(() =>
    {
        try { Directory.CreateDirectory(OpsDir); }
        catch (Exception ex) { Logger.Warning($"[Companion] ops/ 种子目录创建失败: {ex.Message}"); }
    });
}
