/*
 * Turns a free-text request into a WorkflowPlanResult by trying three routes in order and
 * returning the first that yields a result. The first route looks up a template in WorkflowStore,
 * either by a leading dotted ID or by an unambiguous keyword score. The second asks an LLM for
 * workflow JSON, which is parsed, given an Id and Meta set by this code, validated and optionally
 * registered in the store. The third reuses the same keyword score at a lower bar to offer a
 * low-confidence template. One LLM client is created lazily and shared by all calls, while the
 * tool-catalog prompt is rebuilt on each planning call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Tools;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Extensions.AI;

namespace BRINOTRO.TrayTool.Bridge.Workflow
{
    /// <summary>
    /// 规划层：自然语言 → WorkflowDefinition。
    /// 三段式决策：规则路由（模板按 ID/关键词直取）→ MAF 规划（LLM 输出结构化 JSON，经校验入仓）→
    /// 失败时关键词打分降级（低置信）。规划调用经 BrinotroTextGenerationService，
    /// 输出由 WorkflowModel.FromJson + Validate 强约束。
    /// </summary>
    public sealed class WorkflowPlanner
    {
        private const string Tag = "[WorkflowPlanner]";
        /// <summary>
        /// Minimum keyword score for a stage 1 direct hit, counted in characters of matched
        /// keywords, so a single two-character keyword such as "体检" is enough.
        /// </summary>
        private const int ExactScoreThreshold = 2;
        /// <summary>
        /// Caps two things: the number of catalog tools listed in the prompt, and the length in
        /// characters of each listed tool description.
        /// </summary>
        private const int MaxCatalogTools = 60;   // 规划目录上限

        /// <summary>
        /// Lazy&lt;T&gt; built from a factory uses thread-safe initialization by default, so
        /// concurrent first uses of Instance share one planner.
        /// </summary>
        private static readonly Lazy<WorkflowPlanner> _lazy = new(() => new WorkflowPlanner());
        public static WorkflowPlanner Instance => _lazy.Value;

        private readonly object _chatLock = new();
        /// <summary>
        /// Set on first successful use by GetChatClient and never replaced afterwards; it stays
        /// null after a failed creation, so the next call tries again.
        /// </summary>
        private BrinotroTextGenerationService? _chat;

        private WorkflowPlanner() { }

        /// <summary>
        /// 完整三段式规划（MAF 主路径）。
        /// </summary>
        public async Task<WorkflowPlanResult?> PlanAsync(string input, bool register = true, CancellationToken ct = default)
        {
            // Blank input returns before any routing, which also guarantees that RouteByRules
            // receives at least one non-space token.
            if (string.IsNullOrWhiteSpace(input)) return null;
            var text = input.Trim();

            // 阶段 1：规则路由（模板按 ID/关键词直取）
            var ruled = RouteByRules(text);
            if (ruled != null)
            {
                Logger.Debug($"{Tag} Stage1 规则路由命中 route={ruled.Route} def={ruled.Definition.Id}");
                return ruled;
            }

            // 阶段 2：MAF 规划（单次结构化输出，强校验入仓）
            var planned = await PlanByMafAsync(text, register, ct);
            if (planned != null)
            {
                Logger.Info($"{Tag} Stage2 MAF 规划成功 def={planned.Definition.Id} steps={planned.Definition.Steps.Count}");
                return planned;
            }

            // 阶段 3：降级 — 关键词打分低置信近似（基于已校验模板，不补救规划器输出）
            var fallback = FallbackByLooseMatch(text);
            Logger.Info(fallback != null
                ? $"[WorkflowPlanner] Stage3 降级模板命中 def={fallback.Definition.Id}"
                : "[WorkflowPlanner] 规划失败：无模板命中且 AI 规划不可用");
            return fallback;
        }

        /// <summary>
        /// 轻量路由：仅做规则路由（模板 ID / 强关键词直取），
        /// 不触发 LLM 规划段。命中返回结果，未命中返回 null。
        /// </summary>
        public WorkflowPlanResult? QuickRoute(string input)
            => string.IsNullOrWhiteSpace(input) ? null : RouteByRules(input.Trim());

        /// <summary>阶段 1：模板 ID 直取 / 强关键词 EXACT 命中（不触发 LLM）。</summary>
        private WorkflowPlanResult? RouteByRules(string text)
        {
            var store = WorkflowStore.Instance;

            // 1a. 首 token 像模板 ID（含"."）且命中 → 直取
            var firstToken = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            // Only dotted tokens are tried as IDs, and an unknown dotted token falls through to
            // keyword scoring. When the ID is found, only the text after the token is parsed for
            // parameters.
            if (firstToken.Contains('.'))
            {
                var byId = store.Find(firstToken);
                if (byId != null)
                    return new WorkflowPlanResult
                    {
                        Definition = byId,
                        Params = WorkflowModel.ParseParamPairs(text[firstToken.Length..]),
                        Route = "rule-id",
                        Note = WorkflowModel.Marker(WorkflowConfidence.Exact) + " 模板直取：" + byId.Name,
                    };
            }

            // 1b. 强关键词 EXACT（≥2 分且唯一最强）→ 直取（纯规则）
            var (best, score, tie) = ScoreTemplates(text);
            if (best != null && score >= ExactScoreThreshold && !tie)
                return new WorkflowPlanResult
                {
                    Definition = best,
                    Params = WorkflowModel.ParseParamPairs(text),
                    Route = "rule-keyword",
                    Note = WorkflowModel.Marker(WorkflowConfidence.Exact) + " 模板命中：" + best.Name,
                };

            return null;
        }

        /// <summary>
        /// Sums the lengths of each template's keywords that occur case-insensitively as substrings
        /// of the text. For example, "你好" scores 2 for presence.greeting, and "this" also scores 2
        /// there because it contains "hi". Templates are visited in All() order, so among equal
        /// scores the first one stays best. The tie flag is set when a later template equals the
        /// best and cleared when a later one beats it.
        /// </summary>
        private static (WorkflowDefinition? def, int score, bool tie) ScoreTemplates(string text)
        {
            WorkflowDefinition? best = null;
            var bestScore = 0;
            var tie = false;
            foreach (var def in WorkflowStore.Instance.All())
            {
                var score = 0;
                foreach (var kw in def.Keywords)
                    if (!string.IsNullOrWhiteSpace(kw) && text.Contains(kw, StringComparison.OrdinalIgnoreCase))
                        score += kw.Length;   // 长关键词权重更高
                // Zero-score templates are skipped, so they can never become best or create a tie.
                if (score == 0) continue;
                if (score > bestScore) { best = def; bestScore = score; tie = false; }
                else if (score == bestScore) tie = true;
            }
            return (best, bestScore, tie);
        }

        /// <summary>
        /// 阶段 2：MAF 规划 — 模板工具目录作 system 参考，结构化 JSON 输出，强校验入仓。
        /// </summary>
        private async Task<WorkflowPlanResult?> PlanByMafAsync(string text, bool register, CancellationToken ct)
        {
            try
            {
                // A null client means creation failed, and planning then falls through to stage 3.
                var chat = GetChatClient();
                if (chat == null) return null;

                var messages = new List<ChatMessage>
                {
                    new(ChatRole.System, BuildPlannerPrompt()),
                    new(ChatRole.User, BuildUserAsk(text)),
                };
                var options = new ChatOptions
                {
                    Temperature = 0.2f,            // 规划稳定性优先
                    MaxOutputTokens = 1600,
                };
                var response = await chat.GetResponseAsync(messages, options, ct);
                // A null Text is treated as empty, which ExtractJsonObject turns into null.
                var raw = response.Text ?? string.Empty;

                // 后端不可用时返回的兜底文案视为规划失败，走降级
                if (raw.Contains("无法连接到 AI 服务") || raw.Contains("AI 服务连接失败"))
                {
                    Logger.Info("[WorkflowPlanner] MAF 规划跳过：LLM 后端不可用（降级回复）");
                    return null;
                }

                // Tolerates prose or fences around the object, since the model may ignore the
                // instruction to output only JSON.
                var json = ExtractJsonObject(raw);
                if (json == null)
                {
                    Logger.Warning("[WorkflowPlanner] MAF 草案解析失败：响应中无 JSON 对象");
                    return null;
                }

                var def = WorkflowModel.FromJson(json);
                if (def == null)
                {
                    Logger.Warning("[WorkflowPlanner] MAF 草案反序列化失败（JSON 非法）");
                    return null;
                }

                // 身份与置信度由引擎强制覆写：模型不得自报 Meta
                def.Meta.Source = "ai-plan";
                def.Meta.Confidence = WorkflowConfidence.High;
                def.Meta.PlannedBy = "maf-planner";
                // The Id is SHA-256 of the UTF-8 JSON of the draft taken after the Meta overwrite,
                // hex-encoded, with the first 8 characters lowercased, giving "aiplan." plus 8 hex
                // digits. Identical drafts therefore get identical Ids, and registering one again
                // replaces the earlier entry. The model-supplied id still feeds the hash because
                // ToJson runs before it is overwritten.
                def.Id = "aiplan." + Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(WorkflowModel.ToJson(def))))[..8].ToLowerInvariant();

                // Validated here as well as inside Register, so an invalid draft is rejected even
                // when register is false.
                var validation = WorkflowModel.Validate(def);
                if (!validation.Valid)
                {
                    Logger.Warning("[WorkflowPlanner] MAF 草案校验未通过：" + string.Join("；", validation.Errors));
                    return null;
                }

                // A failed registration is only logged; the draft is still returned to the caller.
                if (register && !WorkflowStore.Instance.Register(def))
                    Logger.Warning("[WorkflowPlanner] 草案入仓失败（规划结果仍返回，执行将不可寻址）：" + def.Id);

                return new WorkflowPlanResult
                {
                    Definition = def,
                    Route = "maf-plan",
                    Note = $"{WorkflowModel.Marker(WorkflowConfidence.High)} AI 规划：{def.Name}（{def.Steps.Count} 步）",
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other exception, from the client, the parser or the model code, becomes null
                // so that PlanAsync moves on to stage 3.
                Logger.Warning("[WorkflowPlanner] MAF 规划异常（降级模板路径）：" + ex.Message);
                return null;
            }
        }

        private BrinotroTextGenerationService? GetChatClient()
        {
            // Fast path without the lock once the client exists; the second check inside the lock
            // stops two threads from both creating a client.
            if (_chat != null) return _chat;
            lock (_chatLock)
            {
                if (_chat != null) return _chat;
                try
                {
                    // Built from the configuration that is current at first use, and this code
                    // never rebuilds it afterwards.
                    _chat = new BrinotroTextGenerationService(ConfigurationManager.Instance.Current);
                    Logger.Debug("[WorkflowPlanner] BrinotroTextGenerationService 已创建（规划段模型入口）");
                    return _chat;
                }
                catch (Exception ex)
                {
                    Logger.Warning("[WorkflowPlanner] 模型入口创建失败：" + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>阶段 3：关键词打分低置信近似（基于已校验模板，不补救规划器输出）。</summary>
        private WorkflowPlanResult? FallbackByLooseMatch(string text)
        {
            // ScoreTemplates only reports a best template with a positive score, so the score < 1
            // test is a guard. On a tie, the first template in All() order is offered.
            var (best, score, _) = ScoreTemplates(text);
            if (best == null || score < 1) return null;   // ≥1：关键词子串即可低置信提示
            return new WorkflowPlanResult
            {
                Definition = best,
                Params = WorkflowModel.ParseParamPairs(text),
                Route = "fallback-keyword",
                Note = WorkflowModel.Marker(WorkflowConfidence.Low) + " 近似模板（低置信，执行前请确认）：" + best.Name,
            };
        }

        /// <summary>规划系统提示：模型合同 = 工作流 JSON 形状 + 风险约束 + 工具目录。</summary>
        private static string BuildPlannerPrompt()
        {
            // Assembled on every planning call, so the listed tools reflect CliToolCatalog at that
            // moment.
            var sb = new StringBuilder(6144);
            sb.AppendLine("你是 BRINOTRO TrayTool 的工作流规划器。把用户需求转换为一个声明式工作流 JSON 对象。");
            sb.AppendLine("只输出一个 JSON 对象，不要解释文字、不要 markdown 代码栅栏。");
            sb.AppendLine();
            sb.AppendLine("## 输出模型（WorkflowDefinition）");
            sb.AppendLine(@"{
  ""id"": ""aiplan.readable-name"",
  ""name"": ""人读名称"",
  ""description"": ""会做什么、动什么（模板即文档）"",
  ""category"": ""效率|娱乐|直播|开发|系统维护|通用 之一"",
  ""keywords"": [""匹配词1"", ""匹配词2""],
  ""parameters"": [
    { ""name"": ""p1"", ""type"": ""string|bool|int|float|enum"", ""required"": false,
      ""default"": ""默认值（必须给）"", ""enumValues"": [""a"",""b""], ""help"": ""字段注记"" }
  ],
  ""steps"": [
    { ""id"": ""step1"", ""title"": ""步骤标题"", ""command"": ""cli命令模板"",
      ""dependsOn"": [""前序步骤id，可省略""],
      ""condition"": ""param.x == v 或 step.y.ok（可省略）"",
      ""timeoutMs"": 60000, ""maxRetries"": 0, ""continueOnError"": false }
  ]
}");
            sb.AppendLine("## 规则");
            sb.AppendLine("1. 命令只能取自下方工具目录，不得发明命令或参数名。");
            sb.AppendLine("2. 只使用 Low/Mid 风险命令；High 风险命令禁止出现在草案中。");
            sb.AppendLine("   管理面命令（如 mcp.token.*）不在目录中，同样禁止出现在草案中——越界草案会被校验拒绝。");
            sb.AppendLine("3. 占位符：{{param.x}} 引用参数；{{step.id.output}} 引用前序步骤输出。");
            sb.AppendLine("4. 步骤不超过 10 个；每个参数必须给 default；顺序依赖用 dependsOn 显式声明。");
            sb.AppendLine();
            sb.AppendLine("## 工具目录（name | risk | summary | 参数:类型，* = 必填）");
            // Lists only internal tools that pass WorkflowModel.InPlanningFace, sorted ordinally
            // by name, so the cut to MaxCatalogTools is deterministic.
            var tools = CliToolCatalog.For(CliToolExposure.Internal).Where(WorkflowModel.InPlanningFace).OrderBy(t => t.Name, StringComparer.Ordinal).ToList();
            foreach (var t in tools.Take(MaxCatalogTools))
            {
                // Descriptions longer than 60 characters are cut to their first 60 plus an
                // ellipsis. Parameters render as name:type with * for required ones; a required
                // string parameter p, for example, becomes p:string*.
                var desc = t.Description.Length > MaxCatalogTools ? t.Description[..MaxCatalogTools] + "…" : t.Description;
                var args = string.Join(", ", t.Parameters.Select(p => p.Name + ":" + p.Type.ToString().ToLowerInvariant() + (p.Required ? "*" : "")));
                sb.AppendLine($"- {t.Name} | {t.Risk.ToString().ToLowerInvariant()} | {desc} | {args}");
            }
            // Tells the model how many tools were left out; with 75 eligible tools, 60 are listed
            // and 15 are reported as omitted.
            if (tools.Count > MaxCatalogTools)
                sb.AppendLine($"（其余 {tools.Count - MaxCatalogTools} 条命令省略 — 优先使用已列出的命令）");
            return sb.ToString();
        }

        /// <summary>
        /// Asks the model to use values found in the request as parameter defaults, since the
        /// prompt requires every parameter to have one.
        /// </summary>
        private static string BuildUserAsk(string text)
            => "用户需求：" + text + "\n\n请规划工作流：优先把需求中出现的取值作为参数 default；只输出 JSON。";

        /// <summary>从响应文本兜底抽取 JSON 对象（首个 '{' 到最后一个 '}'）。</summary>
        private static string? ExtractJsonObject(string text)
        {
            // Takes the span from the first '{' to the last '}', so 'ok {"a":1} done' yields
            // {"a":1}. When there is no '{' followed later by a '}', it returns null and planning
            // falls through.
            if (string.IsNullOrEmpty(text)) return null;
            var first = text.IndexOf('{');
            var last = text.LastIndexOf('}');
            return first >= 0 && last > first ? text[first..(last + 1)] : null;
        }
    }
}
