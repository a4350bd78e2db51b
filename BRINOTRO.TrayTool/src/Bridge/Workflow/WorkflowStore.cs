/*
 * Keeps workflow definitions in memory, keyed case-insensitively by Id, filled once by the
 * constructor and later changed through Register and Remove. Built-in definitions load first and
 * their Ids are recorded, so user files read from Constants.WorkflowDir, Register and Remove
 * cannot replace or delete them. Each path that adds a non-built-in definition runs
 * WorkflowModel.Validate first. Register can also write a definition to disk through a temp file
 * and a move, and Remove deletes the matching file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BRINOTRO.TrayTool.CLI.Tools;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Workflow
{
    /// <summary>
    /// 工作流定义仓库（运行期内存，按 Id 快速索引，并发安全）。
    /// 内置定义由代码装载（官方模板：不得覆盖/注销）；
    /// 用户/AI 定义从 Constants.WorkflowDir 下的 *.workflow.json 加载，格式与内置定义一致。
    /// </summary>
    public sealed class WorkflowStore
    {
        private const string Tag = "[WorkflowStore]";
        /// <summary>
        /// Saving and deleting name files {Id}.workflow.json, but loading takes the Id from the
        /// file contents, not from the file name.
        /// </summary>
        private const string FileSuffix = ".workflow.json";

        private static readonly Lazy<WorkflowStore> _lazy = new(() => new WorkflowStore());
        public static WorkflowStore Instance => _lazy.Value;

        /// <summary>
        /// Keys ignore case, so "System.Health-Check" finds system.health-check, and registering a
        /// differently cased Id replaces the same entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, WorkflowDefinition> _defs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only while built-ins load in the constructor; every later use only reads it.
        /// </summary>
        private readonly HashSet<string> _builtinIds = new(StringComparer.OrdinalIgnoreCase);

        private WorkflowStore()
        {
            // Built-ins must load before user files so that LoadUserFiles can skip files that
            // reuse a built-in Id.
            LoadBuiltins();
            LoadUserFiles();
        }

        /// <summary>
        /// Counts built-in and user definitions together.
        /// </summary>
        public int Count => _defs.Count;

        /// <summary>按 Id 精确查找（不存在返回 null）。</summary>
        public WorkflowDefinition? Find(string? id)
            => string.IsNullOrWhiteSpace(id) ? null :
               (_defs.TryGetValue(id.Trim(), out var d) ? d : null);

        /// <summary>
        /// Returns a new list sorted ordinally by Category, then Id. WorkflowPlanner's keyword
        /// scoring relies on this order to settle equal scores.
        /// </summary>
        public IReadOnlyList<WorkflowDefinition> All()
            => _defs.Values.OrderBy(d => d.Category, StringComparer.Ordinal)
                   .ThenBy(d => d.Id, StringComparer.Ordinal).ToList();

        /// <summary>某 Id 是否为代码装载的官方模板。</summary>
        public bool IsBuiltin(string? id) => _builtinIds.Contains(id ?? string.Empty);

        /// <summary>
        /// 注册工作流定义（覆盖同名；幂等），可选落盘到 Constants.WorkflowDir。
        /// 拒绝：校验不过的定义；同 Id 官方内置模板。
        /// 规划层（WorkflowPlanner.PlanAsync）产出的 AI 草案经此入仓。
        /// </summary>
        /// <param name="persist">true 时写入 Constants.WorkflowDir\{Id}.workflow.json（原子替换）。</param>
        public bool Register(WorkflowDefinition? def, bool persist = false)
        {
            // Checks run in order: null, then validation, then built-in Id. Only after all three
            // pass is the entry stored, replacing any earlier entry with the same Id.
            if (def == null) return false;
            var v = WorkflowModel.Validate(def);
            if (!v.Valid)
            {
                Logger.Warning($"{Tag} 注册被拒 {def.Id}：{string.Join("；", v.Errors)}");
                return false;
            }
            if (_builtinIds.Contains(def.Id))
            {
                Logger.Warning($"[WorkflowStore] 注册被拒：{def.Id} 为官方内置模板（代码所有），请另用其他 ID");
                return false;
            }
            // Stored in memory before persisting, so a failed disk write still leaves the
            // definition registered and the method returns true.
            _defs[def.Id] = def;
            Logger.Info($"{Tag} 注册工作流 {def.Id}（{def.Steps.Count} 步，{def.Meta.Source}）");
            if (persist && !SaveToDisk(def)) Logger.Warning("[WorkflowStore] 落盘失败（内存注册仍有效）：" + def.Id);
            return true;
        }

        /// <summary>注销工作流定义（内置官方模板不可注销；磁盘文件一并删除）。</summary>
        public bool Remove(string? id)
        {
            // The Id is trimmed for lookups but logged as given.
            if (string.IsNullOrWhiteSpace(id)) return false;
            if (_builtinIds.Contains(id.Trim()))
            {
                Logger.Warning($"[WorkflowStore] 注销被拒：{id} 为官方内置模板");
                return false;
            }
            // The file is deleted only when an entry was in memory; an Id that is not in memory
            // returns false without touching disk.
            if (!_defs.TryRemove(id.Trim(), out _)) return false;
            try
            {
                var file = Path.Combine(Constants.WorkflowDir, id.Trim() + FileSuffix);
                // A failed delete is only logged; it does not undo the in-memory removal or change
                // the true result.
                if (File.Exists(file)) File.Delete(file);
            }
            catch (Exception ex) { Logger.Warning($"{Tag} 清理定义文件失败 {id}：{ex.Message}"); }
            Logger.Info("[WorkflowStore] 注销工作流 " + id);
            return true;
        }

        /// <summary>原子写入单个定义文件（.tmp + Move）。</summary>
        private bool SaveToDisk(WorkflowDefinition def)
        {
            try
            {
                // The content is written to a .tmp sibling and then moved over the target with
                // overwrite, so the target holds either the previous content or the complete new
                // content.
                Directory.CreateDirectory(Constants.WorkflowDir);
                var target = Path.Combine(Constants.WorkflowDir, def.Id + FileSuffix);
                var tmp = target + ".tmp";
                File.WriteAllText(tmp, WorkflowModel.ToJson(def));
                File.Move(tmp, target, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning($"{Tag} 写入定义文件失败 {def.Id}：{ex.Message}");
                return false;
            }
        }

        /// <summary>启动时装载工作流目录下的用户/AI 定义（损坏文件跳过不阻断）。</summary>
        private void LoadUserFiles()
        {
            try
            {
                // A missing directory is not an error; nothing is loaded.
                if (!Directory.Exists(Constants.WorkflowDir)) return;
                foreach (var file in Directory.EnumerateFiles(Constants.WorkflowDir, "*" + FileSuffix))
                {
                    // Each file has its own try, so one unreadable or malformed file does not stop
                    // the others; the outer try only covers the directory scan.
                    try
                    {
                        var def = WorkflowModel.FromJson(File.ReadAllText(file));
                        if (def == null) { Logger.Warning("[WorkflowStore] 定义文件解析失败：" + file); continue; }
                        // The built-in Id check comes before validation. Files that pass both
                        // checks are added, and when two files carry the same Id, the one
                        // enumerated later wins.
                        if (_builtinIds.Contains(def.Id))
                        {
                            Logger.Warning("[WorkflowStore] 跳过内置同名文件（防覆盖）：" + file);
                            continue;
                        }
                        var v = WorkflowModel.Validate(def);
                        if (!v.Valid) { Logger.Warning($"{Tag} 跳过非法定义文件 {file}：{string.Join("；", v.Errors)}"); continue; }
                        _defs[def.Id] = def;
                        Logger.Info("[WorkflowStore] 装载用户工作流 " + def.Id);
                    }
                    catch (Exception fileEx) { Logger.Warning($"{Tag} 读取定义文件失败 {file}：{fileEx.Message}"); }
                }
            }
            catch (Exception ex) { Logger.Warning("[WorkflowStore] 扫描工作流目录失败：" + ex.Message); }
        }

        private void LoadBuiltins()
        {
            // 既有样例
            foreach (var def in new[] { CreateSampleHealthCheck(), CreateSampleGreeting() })
            {
                // Samples and official templates go into both _defs and _builtinIds; a later
                // definition whose Id is already present replaces the earlier one in _defs.
                _defs[def.Id] = def;
                _builtinIds.Add(def.Id);
            }
            // 官方模板库
            foreach (var def in OfficialTemplates.CreateAll())
            {
                _defs[def.Id] = def;
                _builtinIds.Add(def.Id);
            }
            Logger.Info($"{Tag} 官方内置模板已装载（{_builtinIds.Count} 个：2 既有样例 + 8 模板库首发）");
        }

        // ---------- 内置定义工厂 ----------

        private static WorkflowDefinition CreateSampleHealthCheck()
            => new()
            {
                Id = "system.health-check",
                Name = "系统体检",
                Description = "汇总运行状态与诊断报告，按需读取通用配置并回放最近审计。全部只读或白名单配置项；apply=on 时会把 loglevel 写回配置（触发一次 Mid 风险确认）。",
                Version = "1.0",
                Category = "系统维护",
                Keywords = new List<string> { "健康检查", "体检", "诊断", "状态检查", "检查", "health", "checkup", "diagnose" },
                Parameters = new List<WorkflowParam>
                {
                    new() { Name = "section", Type = "enum", Required = false, Default = "all",
                            EnumValues = new List<string> { "all", "language", "template", "autostart", "checkupdates", "loglevel" },
                            Help = "体检时读取的配置段；all = 全部通用项" },
                    new() { Name = "apply", Type = "enum", Required = false, Default = "off",
                            EnumValues = new List<string> { "on", "off" },
                            Help = "是否在体检后把 loglevel 写回配置（on 触发一次确认）" },
                    new() { Name = "loglevel", Type = "enum", Required = false, Default = "Info",
                            EnumValues = new List<string> { "Debug", "Info", "Warning", "Error" },
                            Help = "apply=on 时写入的日志级别" },
                },
                Steps = new List<WorkflowStep>
                {
                    new() { Id = "overview", Title = "系统总览", Command = "status" },
                    new() { Id = "diag", Title = "诊断报告", Command = "diag.report", DependsOn = new() { "overview" } },
                    new() { Id = "cfg", Title = "读取通用配置", Command = "config.get {{param.section}}", DependsOn = new() { "overview" } },
                    new() { Id = "audit", Title = "审计回放（仅全量体检）", Command = "diag.audit 10",
                            DependsOn = new() { "diag", "cfg" }, Condition = "param.section == all" },
                    new() { Id = "applylog", Title = "写入日志级别（演示风险确认）", Command = "config.set loglevel {{param.loglevel}}",
                            DependsOn = new() { "cfg" }, Condition = "param.apply == on",
                            RiskOverride = "mid", MaxRetries = 1 },
                },
                Meta = new WorkflowMeta { Source = "template", Confidence = WorkflowConfidence.Exact },
            };

        /// <summary>
        /// Three steps chained by DependsOn: show, then wave with the mood and intensity
        /// parameters, then settle back to neutral only when mood is not neutral. With the default
        /// mood happy all three run, while mood=neutral skips settle. The show step is marked
        /// ContinueOnError. The dotted Id lets the planner's leading-ID rule reach this template
        /// directly.
        /// </summary>
        private static WorkflowDefinition CreateSampleGreeting()
            => new()
            {
                Id = "presence.greeting",
                Name = "迎宾问候",
                Description = "唤出桌宠并按指定情绪打招呼，再落回平静表情。需要 Unity 端连接。",
                Version = "1.0",
                Category = "娱乐",
                Keywords = new List<string> { "打招呼", "你好", "迎宾", "问候", "greeting", "hi" },
                Parameters = new List<WorkflowParam>
                {
                    new() { Name = "mood", Type = "enum", Required = false, Default = "happy",
                            EnumValues = new List<string> { "neutral", "happy", "sad", "angry", "think", "surprise", "react", "talking" },
                            Help = "问候情绪标签（与 ui.emotion 取值对齐）" },
                    new() { Name = "intensity", Type = "float", Required = false, Default = "0.8", Help = "情绪强度 0–1" },
                },
                Steps = new List<WorkflowStep>
                {
                    new() { Id = "show", Title = "唤出桌宠", Command = "ui.show", ContinueOnError = true },
                    new() { Id = "wave", Title = "情绪问候", Command = "ui.emotion {{param.mood}} {{param.intensity}}", DependsOn = new() { "show" } },
                    new() { Id = "settle", Title = "落回平静", Command = "ui.emotion neutral 0.5",
                            DependsOn = new() { "wave" }, Condition = "param.mood != neutral" },
                },
                Meta = new WorkflowMeta { Source = "template", Confidence = WorkflowConfidence.Exact },
            };
    }
}
