/*
 * Exposes four tool methods over the SkillRegistry and SkillExecutor singletons, and returns
 * compact JSON or Chinese text for the model. The usual flow is FindSkill or ListSkills to get an
 * ID, then GetSkillParams to learn the inputs, then ExecuteSkill. ExecuteSkill parses
 * string-valued JSON, fills in defaults, checks required parameters, and sends skill_execute_start
 * over IpcClient. It then runs the skill and reports done or error plus usage. _currentTaskId, set
 * through SetContext, is shared state: it is stamped into logs, IPC payloads, the executor call
 * and usage records, and stays an empty string until SetContext is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Skills;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Plugins
{
    /// <summary>
    /// 技能执行插件 —— 提供技能库查询与执行 AI 工具。
    /// 
    /// 方法说明：
    ///   - ListSkills        — 列出所有可用技能
    ///   - GetSkillParams    — 获取技能参数定义
    ///   - ExecuteSkill      — 执行指定技能（带进度回调）
    ///   - FindSkill         — 根据触发词查找技能
    /// </summary>
    public sealed class SkillsPlugin
    {
        /// <summary>
        /// One instance holds one task id at a time, so overlapping calls on the same instance all
        /// carry whichever id was set last.
        /// </summary>
        private string _currentTaskId = string.Empty;

        /// <summary>设置当前任务上下文（用于进度回调）</summary>
        public void SetContext(string taskId)
        {
            _currentTaskId = taskId;
        }

        /// <summary>The executor's result of the last ExecuteSkill on this instance; null when the skill did not run to an end.</summary>
        public SkillExecutionResult? LastResult { get; private set; }

        // ================================================================
        // ListSkills
        // ================================================================

        [BrinotroFunction("ListSkills")]
        [Description("列出所有可用技能，可按类别过滤（office/browser/system/custom）。返回技能列表（JSON 格式）。")]
        [return: Description("技能列表 JSON，每项含 skill_id / title / description / category / param_count")]
        public async Task<string> ListSkillsAsync(
            [Description("技能类别过滤（office/browser/system/custom，空字符串=返回全部）")]
            string category = "",
            CancellationToken cancellationToken = default)
        {
            Logger.Debug($"[SkillsPlugin] ListSkills  category='{category}'  taskId={_currentTaskId}", nameof(ListSkillsAsync));

            IReadOnlyList<SkillScript> skills;
            // A whitespace-only category counts as "all". The empty-result check below tests
            // Length instead, so a blank "  " category against an empty registry gets the
            // per-category message.
            if (string.IsNullOrWhiteSpace(category))
                skills = await SkillRegistry.Instance.GetAllSkillsAsync(cancellationToken);
            else
                skills = await SkillRegistry.Instance.GetByCategoryAsync(category, cancellationToken);

            // The empty case returns "[]" followed by a trailing note rather than plain JSON;
            // which note is used depends only on whether category is non-empty.
            if (skills.Count == 0)
                return category.Length > 0
                    ? $"[]  // 类别 '{category}' 下暂无技能"
                    : "[]  // 技能库为空，请检查技能目录是否已正确配置";

            // Descriptions over 100 characters are cut to the first 100 plus "…", so a
            // 130-character description becomes 101 characters. The snake_case property names
            // become the JSON keys exactly as written, because no naming policy is set.
            var list = skills.Select(s => new
            {
                skill_id = s.SkillId,
                title = s.Title,
                description = s.Description.Length > 100
                    ? s.Description[..100] + "…"
                    : s.Description,
                category = s.Category,
                param_count = s.Parameters.Count,
                version = s.Version
            });

            return JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = false });
        }

        // ================================================================
        // GetSkillParams
        // ================================================================

        [BrinotroFunction("GetSkillParams")]
        [Description("获取指定技能的参数定义列表，用于了解执行该技能需要哪些用户输入。")]
        [return: Description("参数定义 JSON 列表，每项含 name / label / type / required / default_val / description / options")]
        public async Task<string> GetSkillParamsAsync(
            [Description("技能 ID（如 com.brinotro.office.word-format）")] string skillId,
            CancellationToken cancellationToken = default)
        {
            Logger.Debug($"[SkillsPlugin] GetSkillParams  skillId={skillId}", nameof(GetSkillParamsAsync));

            var skill = await SkillRegistry.Instance.FindByIdAsync(skillId, cancellationToken);
            // An unknown ID produces a JSON object with an "error" key instead of a list, so
            // callers must tell the two shapes apart.
            if (skill == null)
                return $"{{\"error\": \"技能 '{skillId}' 未找到，请先用 ListSkills 确认技能 ID\"}}";

            // A skill with no parameters returns "[]" plus a note, following the same convention
            // as the empty ListSkills result.
            if (skill.Parameters.Count == 0)
                return $"[]  // 技能 '{skill.Title}' 无需参数，可直接执行";

            // No ignore condition is set, so null fields such as options, min or max are still
            // written as null, and every item has the same set of keys.
            var paramInfos = skill.Parameters.Select(p => new
            {
                name = p.Name,
                label = p.Label,
                label_en = p.LabelEn,
                type = p.Type,
                required = p.Required,
                default_val = p.Default,
                description = p.Description,
                options = p.Options,
                placeholder = p.Placeholder,
                validation = p.Validation,
                min = p.Min,
                max = p.Max
            });

            return JsonSerializer.Serialize(paramInfos, new JsonSerializerOptions { WriteIndented = false });
        }

        // ================================================================
        // ExecuteSkill
        // ================================================================

        [BrinotroFunction("ExecuteSkill")]
        [Description("执行指定技能。paramValuesJson 为参数键值对 JSON，如 {\"filename\":\"report.docx\"}。执行前请先用 GetSkillParams 确认所需参数，必填参数必须提供。")]
        [return: Description("执行结果描述字符串，包含成功/失败、步骤数、耗时信息")]
        public async Task<string> ExecuteSkillAsync(
            [Description("技能 ID（来自 ListSkills 或 FindSkill 的结果）")]
            string skillId,
            [Description("参数值 JSON 字符串，格式 {\"param_name\":\"value\"}，无参数时传 {}")]
            string paramValuesJson = "{}",
            CancellationToken cancellationToken = default)
        {
            Logger.Info($"[SkillsPlugin] ExecuteSkill  skillId={skillId}  taskId={_currentTaskId}", nameof(ExecuteSkillAsync));
            // The reset comes first, so any early return (unknown skill, bad JSON, missing
            // parameters, cancellation or exception) leaves LastResult null instead of holding the
            // previous run's result.
            LastResult = null;

            // 查找技能
            var skill = await SkillRegistry.Instance.FindByIdAsync(skillId, cancellationToken);
            if (skill == null)
            {
                return $"执行失败：技能 '{skillId}' 未在技能库中找到。请用 ListSkills 查看可用技能。";
            }

            // 解析参数
            Dictionary<string, string> paramValues;
            try
            {
                // Every value must be a JSON string: {"count":3} throws JsonException because a
                // number cannot bind to string. Blank input is treated as "{}", and the literal
                // "null" deserialises to null, which becomes an empty dictionary.
                paramValues = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    string.IsNullOrWhiteSpace(paramValuesJson) ? "{}" : paramValuesJson) ?? new();
            }
            catch (JsonException ex)
            {
                // Bad JSON is fatal. The call fails with the parse error rather than running with
                // defaults in place of the caller's values.
                Logger.Warning($"[SkillsPlugin] 参数 JSON 解析失败: {ex.Message}", nameof(ExecuteSkillAsync));
                return $"执行失败：参数 JSON 解析失败（{ex.Message}）。参数值须为字符串，格式 {{\"param_name\":\"value\"}}。";
            }

            // 填充默认值
            foreach (var param in skill.Parameters.Where(p => !paramValues.ContainsKey(p.Name)))
            {
                // Defaults fill only keys missing from the caller's JSON; a key sent as "" is kept
                // empty. A parameter whose default is null or empty gets nothing added.
                if (!string.IsNullOrEmpty(param.Default))
                    paramValues[param.Name] = param.Default;
            }

            // 检查必填参数
            var missingParams = skill.Parameters
                .Where(p => p.Required && !paramValues.ContainsKey(p.Name))
                .Select(p => $"'{p.Label}' ({p.Name})")
                .ToList();

            if (missingParams.Count > 0)
            {
                return $"执行失败：缺少必填参数 {string.Join(", ", missingParams)}。请先用 GetSkillParams 查看参数说明并提供完整参数值。";
            }

            // 发送开始通知
            IpcClient.Instance.Send("skill_execute_start",
                new SkillExecuteStartPayload(_currentTaskId, skillId, skill.Title, skill.Steps.Count));

            // 执行技能
            SkillExecutionResult result;
            try
            {
                result = await SkillExecutor.Instance.ExecuteSkillAsync(
                    skill,
                    paramValues,
                    _currentTaskId,
                    cancellationToken);
                // LastResult is set whenever the executor returns, including results whose Success
                // is false.
                LastResult = result;
            }
            catch (OperationCanceledException)
            {
                IpcClient.Instance.Send("skill_execute_error",
                    new SkillExecuteErrorPayload(_currentTaskId, skillId, "用户取消"));
                return $"技能 '{skill.Title}' 执行已取消。";
            }
            catch (Exception ex)
            {
                Logger.Warning($"[SkillsPlugin] ExecuteSkill 异常: {ex.Message}", nameof(ExecuteSkillAsync));
                IpcClient.Instance.Send("skill_execute_error",
                    new SkillExecuteErrorPayload(_currentTaskId, skillId, ex.Message));
                return $"技能 '{skill.Title}' 执行异常：{ex.Message}";
            }

            // 发送完成通知并记录使用情况
            if (result.Success)
            {
                IpcClient.Instance.Send("skill_execute_done",
                    new SkillExecuteDonePayload(
                        _currentTaskId, skillId, skill.Title,
                        result.CompletedSteps, result.TotalSteps, result.DurationMs));
                // Only successful runs reach RecordUsage; both branches fire the vector-memory
                // record without awaiting it, using CancellationToken.None so the request's
                // cancellation cannot stop it.
                SkillRegistry.Instance.RecordUsage(skillId);
                _ = Kernel.VectorMemoryService.Instance.RecordSkillUsageAsync(skillId, true, _currentTaskId, CancellationToken.None);

                // A run of 5 of 5 steps taking 1234 ms returns "技能 'X' 执行成功（5/5 步，1234ms）".
                return $"技能 '{skill.Title}' 执行成功" +
                       $"（{result.CompletedSteps}/{result.TotalSteps} 步，{result.DurationMs}ms）";
            }
            else
            {
                // A null ErrorMessage becomes "未知错误" in the IPC payload, while the returned string
                // interpolates it as is, which leaves an empty reason.
                IpcClient.Instance.Send("skill_execute_error",
                    new SkillExecuteErrorPayload(
                        _currentTaskId, skillId, result.ErrorMessage ?? "未知错误"));
                _ = Kernel.VectorMemoryService.Instance.RecordSkillUsageAsync(skillId, false, _currentTaskId, CancellationToken.None);

                return $"技能 '{skill.Title}' 执行失败" +
                       $"（完成 {result.CompletedSteps}/{result.TotalSteps} 步）：{result.ErrorMessage}";
            }
        }

        // ================================================================
        // FindSkill
        // ================================================================

        [BrinotroFunction("FindSkill")]
        [Description("根据自然语言描述查找最匹配的技能（Trigram 相似度匹配）。找到后返回技能信息；未找到时建议用 ListSkills 浏览全部技能。")]
        [return: Description("匹配到的技能信息字符串，含 title / skill_id / description 及参数数量提示")]
        public async Task<string> FindSkillAsync(
            [Description("用户的自然语言描述，如 '帮我整理下载文件夹' 或 '格式化 Word 文档'")] string description,
            CancellationToken cancellationToken = default)
        {
            // The log preview keeps the first 50 characters plus "…" so that long requests stay
            // short in the debug log.
            var preview = description.Length > 50 ? description[..50] + "…" : description;
            Logger.Debug($"[SkillsPlugin] FindSkill  desc='{preview}'", nameof(FindSkillAsync));

            // Blank input returns guidance without querying the registry.
            if (string.IsNullOrWhiteSpace(description))
                return "请提供描述文字。可用 ListSkills 查看全部技能列表。";

            // The registry does the trigger matching; null means nothing matched and leads to the
            // fallback hint.
            var skill = await SkillRegistry.Instance.FindByTriggerAsync(description, cancellationToken);
            if (skill == null)
                return "未找到匹配技能。可用 ListSkills 查看全部技能列表，或尝试更具体的描述。";

            var paramInfo = skill.Parameters.Count == 0
                ? "无需参数，可直接执行"
                : $"需要 {skill.Parameters.Count} 个参数（可用 GetSkillParams 查看详情）";

            // The reply lists the ID next to the title, so the caller can pass it straight to
            // GetSkillParams or ExecuteSkill.
            return $"找到技能：{skill.Title}（ID: {skill.SkillId}）\n" +
                   $"类别：{skill.Category}\n" +
                   $"描述：{skill.Description}\n" +
                   $"{paramInfo}。\n" +
                   $"确认后可用 ExecuteSkill 执行。";
        }
    }
}
