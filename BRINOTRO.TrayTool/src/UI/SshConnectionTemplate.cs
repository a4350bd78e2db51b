using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI;

/// <summary>SSH 发现对话框的一键模板（按钮 Tag = Id，T001…T005）。</summary>
public sealed class SshConnectionTemplate
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string DefaultHost { get; init; } = string.Empty;
    public int DefaultPort { get; init; } = 22;
    public string DefaultUser { get; init; } = "root";
    public int AgentPort { get; init; } = 18881;
    public SshAuthType AuthType { get; init; } = SshAuthType.Password;
    public string KeyPath { get; init; } = string.Empty;
    public DateTime? LastUsedAt { get; set; }
}

/// <summary>内置 SSH 模板；TouchAsync 记录最近使用时间（本次运行内）。</summary>
public sealed class SshConnectionTemplateRegistry
{
    public static SshConnectionTemplateRegistry Instance { get; } = new();
    private static readonly string KeyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
    private readonly List<SshConnectionTemplate> _templates =
    [
        new() { Id = "T001", Name = "Linux 密码登录" },
        new() { Id = "T002", Name = "Linux 密钥登录", AuthType = SshAuthType.PrivateKey, KeyPath = Path.Combine(KeyDir, "id_ed25519") },
        new() { Id = "T003", Name = "Ubuntu 云主机", DefaultUser = "ubuntu", AuthType = SshAuthType.PrivateKey, KeyPath = Path.Combine(KeyDir, "id_rsa") },
        new() { Id = "T004", Name = "树莓派", DefaultUser = "pi" },
        new() { Id = "T005", Name = "非标准端口", DefaultPort = 2222 },
    ];

    public Task<SshConnectionTemplate?> FindByIdAsync(string id)
    {
        lock (_templates) return Task.FromResult(_templates.FirstOrDefault(t => t.Id == id));
    }

    public Task TouchAsync(string id)
    {
        lock (_templates)
            foreach (var t in _templates.Where(t => t.Id == id)) t.LastUsedAt = DateTime.UtcNow;
        return Task.CompletedTask;
    }
}
