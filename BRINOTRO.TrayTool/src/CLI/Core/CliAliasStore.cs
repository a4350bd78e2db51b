using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Data;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Data
{
    /// <summary>命令模板：名称 + 描述 + ; 分隔的命令序列。Builtin 为预置（不可删除/覆盖）。</summary>
    public sealed record CliAlias(string Name, string Steps, string Desc = "", bool Builtin = false);
}

namespace BRINOTRO.TrayTool.CLI.Core
{
    /// <summary>
    /// 命令模板存储：预置模板 + 用户模板（持久化到 AppDataDir/cli_aliases.json）。线程安全。
    /// </summary>
    public sealed class CliAliasStore
    {
        private static readonly Lazy<CliAliasStore> _lazy = new(() => new CliAliasStore(Path.Combine(Constants.AppDataDir, "cli_aliases.json")));
        public static CliAliasStore Instance => _lazy.Value;

        private static readonly CliAlias[] _builtins =
        {
            new("health", "status all; diag.report", "运行状态 + 诊断报告", true),
        };

        private readonly string _path;
        private readonly object _lock = new();
        private readonly List<CliAlias> _user;

        private CliAliasStore(string path)
        {
            _path = path;
            _user = Load(path);
        }

        /// <summary>全部模板：预置在前，用户模板按名称排序。</summary>
        public IReadOnlyList<CliAlias> All()
        {
            lock (_lock) return _builtins.Concat(_user.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        public CliAlias? Resolve(string name)
            => string.IsNullOrWhiteSpace(name) ? null
               : All().FirstOrDefault(a => a.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

        public (bool ok, string? msg) Upsert(string name, string steps, string desc)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0 || !name.All(c => char.IsLetterOrDigit(c) || c is '_' or '-'))
                return (false, $"模板名非法：{name}（仅字母/数字/_/-）");
            if (string.IsNullOrWhiteSpace(steps) || steps.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length == 0)
                return (false, "模板步骤为空");
            if (_builtins.Any(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return (false, $"预置模板不可覆盖：{name}");
            lock (_lock)
            {
                _user.RemoveAll(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                _user.Add(new CliAlias(name, steps.Trim(), desc ?? ""));
                return Save();
            }
        }

        public (bool ok, string? msg) Remove(string name)
        {
            name = (name ?? "").Trim();
            if (_builtins.Any(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return (false, $"预置模板不可删除：{name}");
            lock (_lock)
            {
                if (_user.RemoveAll(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) == 0)
                    return (false, $"未找到模板：{name}");
                return Save();
            }
        }

        private (bool ok, string? msg) Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_user, JsonOptions.Pretty));
                return (true, null);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[CliAlias] 保存失败：{ex.Message}", nameof(Save));
                return (false, "保存失败：" + ex.Message);
            }
        }

        private static List<CliAlias> Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return (JsonSerializer.Deserialize<List<CliAlias>>(File.ReadAllText(path), JsonOptions.Default) ?? new())
                        .Where(a => !string.IsNullOrWhiteSpace(a.Name)).Select(a => a with { Builtin = false }).ToList();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[CliAlias] 读取失败：{ex.Message}", nameof(Load));
            }
            return new List<CliAlias>();
        }
    }
}
