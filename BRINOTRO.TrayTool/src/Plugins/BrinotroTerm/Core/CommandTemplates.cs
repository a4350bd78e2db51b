/*
 * Defines a built-in catalogue of reusable commands, each tagged with a risk level and a node
 * scope, plus a substring check for dangerous command text. CommandTemplateLibrary builds its list
 * once, when the class is first used. ForNode filters that list through each template's AppliesTo
 * and returns a new list on every call. Categories recomputes the distinct category names, in list
 * order, on every access. DetectDanger accepts any command text, not only template text.
 */
namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;

using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

/// <summary>命令风险等级。</summary>
public enum CommandRisk
{
    /// <summary>只读，不改变系统状态。</summary>
    ReadOnly,

    /// <summary>会改变状态，但可恢复。</summary>
    Change,

    /// <summary>破坏性或不可恢复。</summary>
    High,
}

/// <summary>模板适用的节点类型。</summary>
public enum TemplateScope
{
    /// <summary>本地与 SSH 都可用。</summary>
    Both,

    /// <summary>仅本地节点。</summary>
    Local,

    /// <summary>仅 SSH 远端。</summary>
    Remote,
}

/// <summary>一条可复用的命令模板。</summary>
/// <param name="Id">稳定标识，用于收藏与分析耐久。</param>
/// <param name="Category">分类（系统/网络/文件 等）。</param>
/// <param name="Title">显示标题。</param>
/// <param name="Description">作用说明（会显示在确认框与帮助里）。</param>
/// <param name="Risk">风险等级，决定确认强度。</param>
/// <param name="Scope">适用节点类型。</param>
/// <param name="Command">命令文本；可能包含 <c>{proj_name}</c> 与 <c>&lt;placeholder&gt;</c>。</param>
/// <param name="Note">附加提示（例如需改哪些参数）。</param>
/// <param name="NeedsEdit">含待用户填写的占位片段，应置于下面板而非直接发送。</param>
public sealed record CommandTemplate(
    string Id,
    string Category,
    string Title,
    string Description,
    CommandRisk Risk,
    TemplateScope Scope,
    string Command,
    string? Note = null,
    bool NeedsEdit = false)
{
    /// <summary>是否适用于给定的节点类型。</summary>
    public bool AppliesTo(TerminalNodeKind kind) => this.Scope switch
    {
        TemplateScope.Both => true,
        TemplateScope.Local => kind == TerminalNodeKind.Local,
        TemplateScope.Remote => kind == TerminalNodeKind.Ssh,
        _ => false,
    };

    /// <summary>风险文案，用于 UI 展示。</summary>
    public string RiskLabel => this.Risk switch
    {
        CommandRisk.ReadOnly => "只读",
        CommandRisk.Change => "变更",
        _ => "高危",
    };
}

/// <summary>内置命令模板库。本地与 SSH 各一套，避免把 Linux 命令误发给 Windows。</summary>
public static class CommandTemplateLibrary
{
    /// <summary>全部模板。</summary>
    private static readonly IReadOnlyList<CommandTemplate> All = Build();

    /// <summary>某类节点可用的模板。</summary>
    public static IReadOnlyList<CommandTemplate> ForNode(TerminalNodeKind kind)
        => All.Where(t => t.AppliesTo(kind)).ToList();

    /// <summary>按分类聚合，保持首次出现顺序。</summary>
    public static IReadOnlyList<string> Categories
        => All.Select(t => t.Category).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Entry order matters because Categories and ForNode both follow it. Over these 22 entries,
    /// Categories yields 系统, 网络, 诊断, 进程, 电源, 服务, 容器, 文件. Every Id here is distinct. Local entries
    /// use PowerShell or Windows tools, while Remote entries use POSIX shell, where `||` runs the
    /// next alternative when the preceding command exits with failure. The two NeedsEdit entries
    /// contain angle-bracket placeholders that must be replaced before the command is usable.
    /// </summary>
    private static IReadOnlyList<CommandTemplate> Build() => new List<CommandTemplate>
    {
        // ---------------- 本地 / Windows ----------------
        new("local.os", "系统", "系统与启动时间", "查看 Windows 版本、构建号与上次启动时间。",
            CommandRisk.ReadOnly, TemplateScope.Local,
            "Get-CimInstance Win32_OperatingSystem | Select-Object Caption,Version,BuildNumber,LastBootUpTime | Format-List"),
        new("local.disk", "系统", "磁盘余量", "列出所有本地卷的已用与可用空间。",
            CommandRisk.ReadOnly, TemplateScope.Local,
            "Get-PSDrive -PSProvider FileSystem | Select-Object Name,@{n='已用GB';e={[math]::Round($_.Used/1GB,1)}},@{n='可用GB';e={[math]::Round($_.Free/1GB,1)}} | Format-Table -AutoSize"),
        new("local.mem", "系统", "内存占用 Top 8", "按工作集排序的前 8 个进程。",
            CommandRisk.ReadOnly, TemplateScope.Local,
            "Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 8 Name,@{n='内存MB';e={[math]::Round($_.WorkingSet64/1MB,0)}},Id | Format-Table -AutoSize"),
        new("local.ports", "网络", "监听端口", "列出本机正在监听的 TCP 端口与所属进程。",
            CommandRisk.ReadOnly, TemplateScope.Local,
            "Get-NetTCPConnection -State Listen | Select-Object LocalAddress,LocalPort,OwningProcess | Sort-Object LocalPort | Format-Table -AutoSize"),
        new("local.net", "网络", "网络连通性", "测试到公共 DNS 的连通性与延迟。",
            CommandRisk.ReadOnly, TemplateScope.Local,
            "Test-NetConnection 1.1.1.1 -Port 443 | Select-Object ComputerName,RemotePort,TcpTestSucceeded,PingRtt | Format-List"),
        new("local.events", "诊断", "最近系统错误", "读取最近 24 小时的系统错误事件（可能需要管理员权限）。",
            CommandRisk.ReadOnly, TemplateScope.Local,
            "Get-WinEvent -FilterHashtable @{LogName='System';Level=2;StartTime=(Get-Date).AddDays(-1)} -MaxEvents 10 | Select-Object TimeCreated,ProviderName,Id,Message | Format-List",
            Note: "企业策略可能限制事件日志读取。"),
        new("local.proc", "诊断", "TrayTool 进程", "检查 BRINOTRO 相关进程与资源占用。",
            CommandRisk.ReadOnly, TemplateScope.Local,
            "Get-Process | Where-Object { $_.ProcessName -match 'BRINOTRO|Unity' } | Select-Object ProcessName,Id,@{n='内存MB';e={[math]::Round($_.WorkingSet64/1MB,0)}} | Format-Table -AutoSize"),
        new("local.ipconfig", "网络", "刷新 DNS 缓存", "清除本机 DNS 解析缓存，用于修复域名解析异常。",
            CommandRisk.Change, TemplateScope.Local,
            "ipconfig /flushdns"),
        new("local.restart-ex", "进程", "重启资源管理器", "重启 Windows 资源管理器（任务栏会短暂消失）。",
            CommandRisk.Change, TemplateScope.Local,
            "Stop-Process -Name explorer -Force; Start-Process explorer",
            Note: "所有资源管理器窗口会被关闭。"),
        new("local.shutdown", "电源", "定时关机（60 秒）", "60 秒后关闭本机；可用 shutdown /a 取消。",
            CommandRisk.High, TemplateScope.Local,
            "shutdown /s /t 60",
            Note: "请先保存所有工作。"),

        // ---------------- 远端 / SSH / Linux ----------------
        new("ssh.os", "系统", "服务器概览", "内核、主机名、运行时间与当前用户。",
            CommandRisk.ReadOnly, TemplateScope.Remote,
            "uname -a; echo; hostname; echo; uptime; echo; whoami"),
        new("ssh.disk", "系统", "磁盘与 inode", "所有挂载点的容量与 inode 使用率。",
            CommandRisk.ReadOnly, TemplateScope.Remote,
            "df -h; echo; df -i"),
        new("ssh.mem", "系统", "内存与交换", "内存、交换分区与负载。",
            CommandRisk.ReadOnly, TemplateScope.Remote,
            "free -h 2>/dev/null || vm_stat; echo; cat /proc/loadavg 2>/dev/null"),
        new("ssh.proc", "诊断", "CPU Top 12", "按 CPU 占用排序的前 12 个进程。",
            CommandRisk.ReadOnly, TemplateScope.Remote,
            "ps -eo pid,comm,%cpu,%mem --sort=-%cpu 2>/dev/null | head -n 12 || ps aux | head -n 12"),
        new("ssh.ports", "网络", "监听端口", "列出 TCP 监听端口；优先 ss，回退 netstat。",
            CommandRisk.ReadOnly, TemplateScope.Remote,
            "ss -lntp 2>/dev/null || netstat -lntp 2>/dev/null || netstat -lnt"),
        new("ssh.services", "服务", "运行中的服务", "systemd 环境下正在运行的服务（前 20 条）。",
            CommandRisk.ReadOnly, TemplateScope.Remote,
            "systemctl --no-pager --type=service --state=running 2>/dev/null | head -n 20 || service --status-all 2>/dev/null | head -n 20"),
        new("ssh.logs", "诊断", "系统日志尾部", "journalctl 最近 40 行；无 systemd 时回退 /var/log/messages。",
            CommandRisk.ReadOnly, TemplateScope.Remote,
            "journalctl -n 40 --no-pager 2>/dev/null || tail -n 40 /var/log/messages 2>/dev/null || tail -n 40 /var/log/syslog 2>/dev/null"),
        new("ssh.docker", "容器", "Docker 容器", "运行中的容器、状态与镜像。",
            CommandRisk.ReadOnly, TemplateScope.Remote,
            "docker ps --format 'table {{.Names}}\\t{{.Status}}\\t{{.Image}}' 2>/dev/null || echo 'docker 不可用'"),
        new("ssh.restart-svc", "服务", "重启服务（需改参数）", "把 <service> 替换为真实服务名；需要 sudo 权限。",
            CommandRisk.Change, TemplateScope.Remote,
            "sudo systemctl restart <service> && systemctl --no-pager status <service> | head -n 12",
            Note: "请先把 <service> 改成实际服务名。", NeedsEdit: true),
        new("ssh.prune", "容器", "清理悬空镜像", "删除未被任何容器引用的 Docker 镜像层。",
            CommandRisk.Change, TemplateScope.Remote,
            "docker image prune -f",
            Note: "不会删除正在使用的镜像。"),
        new("ssh.reboot", "电源", "重启服务器（60 秒后）", "需要 sudo；会中断所有连接。",
            CommandRisk.High, TemplateScope.Remote,
            "sudo shutdown -r +1",
            Note: "所有在线用户都会被断开。"),
        new("ssh.rmrf", "文件", "递归删除（需改参数）", "把 </path> 替换为目标路径；不可恢复。",
            CommandRisk.High, TemplateScope.Remote,
            "rm -rf -- </path>",
            Note: "请把 </path> 改成绝对路径并再次核对。", NeedsEdit: true),
    };

    /// <summary>对命令文本做保守的危险片段检测。</summary>
    public static string? DetectDanger(string? command)
    {
        // Null, empty or whitespace-only text yields null.
        if (string.IsNullOrWhiteSpace(command))
            return null;

        // All tokens are lowercase, so lowering the input makes the match case-insensitive. For
        // example, 'DROP TABLE users' becomes 'drop table users' and is reported as 删除数据表.
        var lower = command.ToLowerInvariant();
        (string Token, string Reason)[] signals =
        {
            ("rm -rf", "递归强制删除"),
            ("rm -fr", "递归强制删除"),
            ("format ", "磁盘格式化"),
            ("mkfs", "创建文件系统"),
            ("dd if=", "裸设备写入"),
            ("shutdown", "关机/重启"),
            ("reboot", "重启"),
            ("drop database", "删除数据库"),
            ("drop table", "删除数据表"),
            ("del /s", "递归删除"),
            ("rd /s", "递归删除"),
            ("diskpart", "磁盘分区操作"),
            ("bcdedit", "启动项修改"),
            (":(){", "fork 炸弹"),
        };

        // Tokens are tried in list order and the first hit wins. For example, 'reboot; shutdown
        // now' reports 关机/重启 because shutdown comes before reboot in the list. Matching is a plain
        // substring test with no word boundaries. 'format ' needs its trailing space, so
        // 'Format-List' does not match. The library's own 'sudo shutdown -r +1' and 'rm -rf --
        // </path>' do match.
        foreach (var (token, reason) in signals)
        {
            if (lower.Contains(token, StringComparison.Ordinal))
                return reason;
        }

        // Null only means that none of the listed tokens occurred.
        return null;
    }
}
