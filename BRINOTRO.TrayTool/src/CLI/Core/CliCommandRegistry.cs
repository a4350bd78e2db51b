/*
 * Holds the process-wide table of CLI commands, keyed by command id ignoring case, and runs them.
 * Modules add commands either one at a time through Register, which records no owner, or as a
 * whole set through RegisterOwned, which also records the owning module so UnregisterOwner can
 * later remove just that set. ExecuteAsync handles the built-in help, commands and schema words
 * itself. Any other input is parsed with ResolveCommand as the lookup and passed to
 * ExecuteInvocationAsync, which validates, optionally dry-runs, passes the security gate, invokes
 * with an optional timeout and audits each stage. Every successful add or remove increments a
 * shared version counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.CLI.Core
{
    /// <summary>
    /// CLI 命令注册表（单例，线程安全）。
    /// 核心职责：不硬编码任何命令。模块在启动时将其命令入口注册进来，
    /// 核心与执行期只依赖注册表与契约。
    /// </summary>
    public sealed class CliCommandRegistry
    {
        /// <summary>
        /// Lazy creates the single instance on first access, using its default thread-safe
        /// initialisation, and the private constructor blocks any other instance.
        /// </summary>
        private static readonly Lazy<CliCommandRegistry> _lazy = new(() => new CliCommandRegistry());
        public static CliCommandRegistry Instance => _lazy.Value;

        private const string Tag = "[CliRegistry]";

        /// <summary>
        /// Keys are stored lowercased and compared ignoring case, so 'Chrome.Status' and
        /// 'chrome.status' are the same command and whichever is registered first wins.
        /// </summary>
        private readonly ConcurrentDictionary<string, ICliCapability> _commands = new(StringComparer.OrdinalIgnoreCase);
        private readonly CliSecurityGate _gate = new();
        private readonly CliAuditLogger _audit = CliAuditLogger.Instance;
        /// <summary>
        /// Maps a command key to its owning module id; only RegisterOwned writes here, so commands
        /// added through Register have no entry and GetOwner returns null for them.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _owners = new(StringComparer.OrdinalIgnoreCase);

        // 每次结构性突变（注册/反注册）递增 _version。
        private int _version;

        private CliCommandRegistry()
        {
        }

        /// <summary>
        /// Read with Volatile so callers see increments made with Interlocked on other threads; two
        /// differing reads mean the command set changed in between.
        /// </summary>
        internal int Version => Volatile.Read(ref _version);

        /// <summary>安全闸门（入口检测、超时、加固映射）。</summary>
        public CliSecurityGate SecurityGate => _gate;

        /// <summary>注册一个能力；重复键不覆盖并记录日志。</summary>
        public void Register(ICliCapability capability)
        {
            if (capability == null) return;
            var key = capability.CommandId.ToLowerInvariant();
            // TryAdd keeps the existing entry on a duplicate key, so a second registration is
            // dropped, logged as a warning and leaves the version unchanged.
            if (!_commands.TryAdd(key, capability))
            {
                Logger.Warning($"[CliRegistry] 命令重复注册被忽略：{key}", "Register");
                return;
            }
            Interlocked.Increment(ref _version);
            Logger.Debug($"{Tag} 注册命令：{key}（risk={capability.RiskLevel} build={capability.RequiredBuild}）", "Register");
        }

        /// <summary>批量注册：一次性注册所有命令入口。</summary>
        public void RegisterAll(System.Collections.Generic.IEnumerable<ICliCapability> capabilities)
        {
            // Each item goes through Register, so null items are skipped and duplicates are logged
            // one by one; items added before a duplicate stay registered, unlike RegisterOwned.
            foreach (var c in capabilities) Register(c);
        }

        public int Count => _commands.Count;

        public bool Contains(string commandId) => _commands.ContainsKey(commandId.ToLowerInvariant());

        /// <summary>
        /// 原子性注册一个所有者（模块）声明的整组能力面：先全量冲突校验，再整单写入。
        /// 任一冲突则回滚已写入部分并拒绝。
        /// 返回 true 表示已整组注册；false 表示冲突（冲突键写入 conflictId）。
        /// </summary>
        public bool RegisterOwned(string ownerId, System.Collections.Generic.IEnumerable<ICliCapability> capabilities,
            out string? conflictId)
        {
            conflictId = null;
            // A blank owner or a null sequence returns false with conflictId still null, which
            // callers can tell apart from a real conflict; a set that is empty after dropping
            // nulls counts as success.
            if (string.IsNullOrWhiteSpace(ownerId) || capabilities == null) return false;
            var list = capabilities.Where(c => c != null).ToList();
            if (list.Count == 0) return true;

            // 阶段一：盘点 + 全量冲突校验（零副作用）
            foreach (var c in list)
            {
                var key = c.CommandId.ToLowerInvariant();
                // Phase one only reads, so a clash with any id already registered, including one
                // from the same owner, rejects the whole set before anything is written.
                if (_commands.ContainsKey(key)) { conflictId = key; return false; }
            }

            // 阶段二：逐条 TryAdd，插入途中被并发注册截胡则
            // 反注册已插入部分、整组回滚。
            var inserted = new System.Collections.Generic.List<string>(list.Count);
            // Another thread can register between the check and the insert, and the list can hold
            // the same id twice; if TryAdd then fails, every key this call added is removed again
            // and false is returned with that key. Example: set {a.x, a.y}, a.x inserted, a.y
            // taken meanwhile, so a.x is removed and conflictId is 'a.y'.
            foreach (var c in list)
            {
                var key = c.CommandId.ToLowerInvariant();
                if (_commands.TryAdd(key, c))
                {
                    _owners[key] = ownerId;
                    inserted.Add(key);
                    Interlocked.Increment(ref _version);
                }
                else
                {
                    conflictId = key;
                    foreach (var done in inserted)
                    {
                        if (_commands.TryRemove(done, out _)) Interlocked.Increment(ref _version);
                        _owners.TryRemove(done, out _);
                    }
                    Logger.Warning($"{Tag} 能力面注册冲突，已回滚：owner={ownerId} conflict={key}", "RegisterOwned");
                    return false;
                }
            }

            // Reached only when every command in the list was inserted.
            Logger.Info($"{Tag} 能力面注册：owner={ownerId} 共 {inserted.Count} 条", "RegisterOwned");
            return true;
        }

        /// <summary>
        /// 反注册某所有者（模块）的整组能力面。返回实际移除数。
        /// 只移除该所有者注册的命令，不影响其它所有者或启动时注册的 CORE 命令。
        /// </summary>
        public int UnregisterOwner(string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return 0;
            // Owner ids match ignoring case; the matching keys are copied to a list first so the
            // loop below removes entries without enumerating the dictionary it changes.
            var ids = _owners
                .Where(kv => string.Equals(kv.Value, ownerId, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key).ToList();
            int removed = 0;
            foreach (var id in ids)
            {
                // The count and version rise only when the command was really present; the owner
                // entry is dropped either way.
                if (_commands.TryRemove(id, out _)) { removed++; Interlocked.Increment(ref _version); }
                _owners.TryRemove(id, out _);
            }
            if (removed > 0) Logger.Info($"{Tag} 能力面反注册：owner={ownerId} 共 {removed} 条", "UnregisterOwner");
            return removed;
        }

        /// <summary>命令所有者（模块 id），未登记为 null。</summary>
        public string? GetOwner(string commandId)
            => _owners.TryGetValue(commandId.ToLowerInvariant(), out var o) ? o : null;

        /// <summary>某所有者当前声明的命令 id 集合。</summary>
        public System.Collections.Generic.IReadOnlyList<string> GetOwnedCommands(string ownerId)
            => _owners.Where(kv => string.Equals(kv.Value, ownerId, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key).OrderBy(x => x).ToList();

        /// <summary>只读快照（供 help/schema/校验）。</summary>
        public System.Collections.Generic.IReadOnlyList<ICliCapability> AllCapabilities()
            => _commands.Values.OrderBy(c => c.CommandId, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>执行命令行。</summary>
        public async Task<CliResult> ExecuteAsync(string rawInput, CliSource source = CliSource.Pipe, CancellationToken ct = default)
        {
            // Null input becomes empty; built-in words are matched on the first token before any
            // registry lookup, so they take precedence over a registered single-token id with the
            // same name.
            rawInput = (rawInput ?? string.Empty).Trim();
            var first = CommandParser.Tokenize(rawInput).FirstOrDefault()?.ToLowerInvariant() ?? "";
            switch (first)
            {
                case "help":
                case "--help":
                case "-h":
                    // 'help chrome' passes 'chrome' to BuildHelp for the module detail view; a
                    // bare 'help' passes null and gets the group list.
                    return CliResult.Ok("help", BuildHelp(SecondToken(rawInput)));
                case "commands":
                    return CliResult.Ok("commands", string.Join("\n", ListCommandIds()));
                case "schema":
                case "--export-schema":
                    return CliResult.Ok("schema", ExportSchemaJson());
            }

            // Parse uses ResolveCommand to map the leading tokens to a registered id; on failure
            // its ready-made error result is returned unchanged.
            var outcome = CommandParser.Parse(rawInput, source, ResolveCommand);
            if (!outcome.Success) return outcome.Error!;
            var inv = outcome.Invocation!;
            return await ExecuteInvocationAsync(inv, ct);
        }

        /// <summary>
        /// 执行已解析的调用（集中式闸门的唯一执行入口）。
        /// 模块/解析器经 <see cref="ResolveCommand"/> 取得已注册句柄后可直接调用此方法；
        /// 任何绕过本方法直接调用能力句柄的行为都是架构违例。
        /// </summary>
        public async Task<CliResult> ExecuteInvocationAsync(CliInvocation inv, CancellationToken ct = default)
        {
            // Looked up again because the command can be unregistered between parsing and
            // execution.
            if (!_commands.TryGetValue(inv.CommandId.ToLowerInvariant(), out var cap))
                return CliResult.Fail(CliCode.UnknownCommand, inv.CommandId, "命令在解析后已不可用（可能正在重载）");

            // 灯带事件（深度守卫只点亮真正入口，内部嵌套调用
            // 复用 ExecuteInvocationAsync 但不得点亮；AsyncLocal 天然隔离并发路由）
            var emit = _depth.Value == 0;
            var wtLed = inv.Source == CliSource.Wt;
            // The depth counter is per async flow: the outermost call sees 0 and drives the
            // lights, while nested calls made from inside a command see 1 or more and only audit;
            // finally restores the count.
            _depth.Value++;

            // The receipt is audited before validation, so rejected calls are logged too.
            _audit.LogReceived(inv, cap.RiskLevel);
            if (emit) _lights.OnReceived(inv.Source, wtLed);
            try
            {
                // A non-null result from ValidateAsync is a rejection and ends the call before any
                // dry run or gate check.
                var invalid = await cap.ValidateAsync(inv, ct);
                if (invalid != null)
                {
                    _audit.LogResult(inv, invalid);
                    if (emit) _lights.OnRejectedEarly(inv.Source, wtLed);
                    return invalid;
                }

                CliResult? dryRun = null;
                System.Collections.Generic.IReadOnlyList<string>? plan = null;
                // Any risk level other than Low is dry-run even without the flag so the gate
                // receives the plan; Low-risk commands reach the gate with a null plan.
                if (inv.DryRun || cap.RiskLevel != CliRiskLevel.Low)
                {
                    dryRun = await cap.DryRunAsync(inv, ct);
                    plan = dryRun.Plan;
                }

                // With DryRun set the dry-run result is the answer and InvokeAsync is never
                // called.
                if (inv.DryRun)
                {
                    _audit.LogResult(inv, dryRun!);
                    if (emit) _lights.OnCompleted(inv.Source, wtLed, true);
                    return dryRun!;
                }

                // 集中式变更闸门（安全加固）：解析已标准化的全局修饰符
                var needsConfirm = cap.RiskLevel != CliRiskLevel.Low;
                // The lights show the gate stage before evaluation, flagging whether confirmation
                // is needed, which is any risk other than Low.
                if (emit) _lights.OnGate(inv.Source, wtLed, needsConfirm, cap.RiskLevel);
                // The gate decides from the invocation, capability and plan; its decision is
                // audited whether allowed or not.
                var gate = await _gate.EvaluateAsync(inv, cap, plan, ct);
                _audit.LogDecision(inv, cap.RiskLevel, gate.Allowed, gate.Reason);
                if (!gate.Allowed)
                {
                    _audit.LogResult(inv, gate.Rejection);
                    if (emit) _lights.OnGateDenied(inv.Source, wtLed);
                    return gate.Rejection!;
                }
                if (emit) _lights.OnExecuting(inv.Source, wtLed);

                CliResult result;
                // A positive TimeoutMs links a new token to the caller's; zero or a negative value
                // runs with the caller's token alone.
                if (inv.TimeoutMs > 0)
                {
                    // 自造取消事实源（区分"超时"与"用户/链路取消"）
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeoutCts.CancelAfter(inv.TimeoutMs);
                    try
                    {
                        result = await cap.InvokeAsync(inv, timeoutCts.Token);
                    }
                    catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
                    {
                        // The filter matches only when the timer fired and the caller did not
                        // cancel; a caller cancellation escapes to the outer handler and becomes
                        // 408. Example: TimeoutMs 500 with a command running two seconds yields a
                        // Timeout result.
                        result = CliResult.Fail(CliCode.Timeout, inv.CommandId, $"命令超时（>{inv.TimeoutMs}ms）");
                    }
                }
                else
                {
                    result = await cap.InvokeAsync(inv, ct);
                }

                _audit.LogResult(inv, result);
                if (emit) _lights.OnCompleted(inv.Source, wtLed, result.Success);
                return result;
            }
            catch (OperationCanceledException)
            {
                // Catches caller cancellation from any earlier await, including validation, dry
                // run and the gate, and reports it as code 408.
                var cancelled = CliResult.Fail(408, inv.CommandId, "命令被取消");
                _audit.LogResult(inv, cancelled);
                if (emit) _lights.OnCompleted(inv.Source, wtLed, false);
                return cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception becomes an InternalError result carrying the message instead
                // of propagating to the caller.
                Logger.Warning($"{Tag} 命令执行异常 {inv.CommandId}：{ex.Message}", "ExecuteInvocationAsync");
                var failed = CliResult.Fail(CliCode.InternalError, inv.CommandId, "内部异常：" + ex.Message);
                _audit.LogResult(inv, failed);
                if (emit) _lights.OnCompleted(inv.Source, wtLed, false);
                return failed;
            }
            finally
            {
                // Runs on every exit path so the next top-level call on this flow sees depth 0
                // again.
                _depth.Value--;
            }
        }

        /// <summary>
        /// AsyncLocal keeps a separate count per logical call flow, so concurrent executions do not
        /// share depth.
        /// </summary>
        private static readonly AsyncLocal<int> _depth = new();
        private static readonly CliLightController _lights = CliLightController.Instance;

        // --------------------------- 解析辅助 ---------------------------

        internal (string id, int consumed, IReadOnlyList<ParamSpec> specs)? ResolveCommand(IReadOnlyList<string> tokens)
        {
            // Returns the canonical id, how many tokens it used and its parameter specs, or null
            // when nothing matches.
            if (tokens.Count == 0) return null;
            var t0 = tokens[0].ToLowerInvariant();

            // 已是完整命令形式
            if (t0.Contains('.') && _commands.TryGetValue(t0, out var exact))
                return (exact.CommandId, 1, exact.Parameters);

            // "模块 动作"形式（如 chrome status -> chrome.status）
            if (tokens.Count >= 2)
            {
                // Tried when the first token is not a registered dotted id: 'chrome status'
                // becomes 'chrome.status' and consumes two tokens; an unregistered dotted first
                // token is combined too, so 'a.b c' looks up 'a.b.c'.
                var combined = t0 + "." + tokens[1].ToLowerInvariant();
                if (_commands.TryGetValue(combined, out var cap2))
                    return (cap2.CommandId, 2, cap2.Parameters);
            }

            // A registered single-token id consumes one token; because the two-token form is tried
            // first, 'x y' resolves to 'x.y' when both 'x' and 'x.y' exist.
            if (_commands.TryGetValue(t0, out var cap))
                return (cap.CommandId, 1, cap.Parameters);

            return null;
        }

        /// <summary>
        /// Ordinal order over the stored lowercased keys gives the same listing for the same
        /// registrations.
        /// </summary>
        private IEnumerable<string> ListCommandIds()
            => _commands.Keys.OrderBy(k => k, StringComparer.Ordinal);

        private static string Group(string commandId)
        {
            // The group is the text before the first dot: 'chrome.status' gives 'chrome'; an id
            // with no dot, or one starting with a dot, is its own group.
            var i = commandId.IndexOf('.');
            return i <= 0 ? commandId : commandId[..i];
        }

        private static string? SecondToken(string input)
        {
            // Tokenizes the raw input again; a bare 'help' has one token and yields null.
            var toks = CommandParser.Tokenize(input);
            return toks.Count >= 2 ? toks[1] : null;
        }

        // --------------------------- 输出 ---------------------------

        /// <summary>
        /// 帮助确定性生成（带模块参数）。
        /// - help：列出所有模块组
        /// - help {模块}：列出该模块的所有命令详情
        /// </summary>
        public string BuildHelp(string? module = null)
        {
            // Commands are sorted ordinally so the help text is stable for the same registrations.
            var sb = new StringBuilder();
            var caps = _commands.Values
                .OrderBy(c => c.CommandId, StringComparer.Ordinal)
                .ToList();

            if (string.IsNullOrEmpty(module))
            {
                // 默认：列出所有模块组
                sb.AppendLine("BRINOTRO TrayTool CLI — 可用命令（输入 help <模块> 查看详情）");
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                // Each group line shows the name padded to ten characters and its command count.
                foreach (var group in caps.GroupBy(c => Group(c.CommandId)).OrderBy(g => g.Key))
                {
                    sb.AppendLine($"  {group.Key,-10} {group.Count()} 条命令");
                }
                sb.AppendLine("  help <模块>          查看模块命令详情");
                sb.AppendLine("  commands             列出全部命令 id");
                sb.AppendLine("  schema               导出 Agent 工具清单（JSON）");
                sb.Append("全局开关：--dryrun --json --yes --quiet --timeout <ms>");
            }
            else
            {
                // 指定模块：列出该模块的所有命令详情
                var moduleLower = module.ToLowerInvariant();
                // Module matching ignores case, so 'help Chrome' and 'help chrome' list the same
                // commands.
                var moduleCaps = caps.Where(c => Group(c.CommandId).Equals(moduleLower, StringComparison.OrdinalIgnoreCase)).ToList();

                if (moduleCaps.Count == 0)
                {
                    // An unknown module returns a one-line hint instead of an empty listing.
                    return $"模块 {module} 无命令（输入 help 查看可用模块）";
                }

                sb.AppendLine($"模块 {moduleLower} — {moduleCaps.Count} 条命令");
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

                foreach (var c in moduleCaps)
                {
                    var risk = c.RiskLevel.ToString();
                    var extra = string.Empty;
                    // Flags follow the risk name inside the brackets, e.g. '[<risk>·可撤销·FULL]' for
                    // a reversible command that needs the FULL build.
                    if (c.Reversible) extra += "·可撤销";
                    if (c.RequiredBuild == CliBuildRequirement.Full) extra += "·FULL";
                    sb.AppendLine($"{c.CommandId}  [{risk}{extra}]");
                    sb.AppendLine($"  {c.Summary}");
                    foreach (var p in c.Parameters)
                        sb.AppendLine(p.ToHelpLine());
                }
            }

            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Agent 工具清单：由 Capability + ParamSpec 确定性生成，不可手改。
        /// </summary>
        public string ExportSchemaJson()
        {
            // Built only from registered capabilities and their parameter specs, sorted ordinally,
            // so the same registrations always give the same JSON.
            var tools = _commands.Values
                .OrderBy(c => c.CommandId, StringComparer.Ordinal)
                .Select(c => new
                {
                    id = c.CommandId,
                    summary = c.Summary,
                    risk = c.RiskLevel.ToString(),
                    reversible = c.Reversible,
                    requiredBuild = c.RequiredBuild.ToString(),
                    execution = c.ExecutionKind.ToString(),
                    parameters = c.Parameters.Select(p => new
                    {
                        name = p.Name,
                        type = p.Type.ToString(),
                        required = p.Required,
                        positional = p.Positional,
                        @default = p.Default,
                        min = p.Min,
                        max = p.Max,
                        @enum = p.EnumValues,
                        help = p.Help
                    })
                });
            // The @default and @enum members escape C# keywords so the JSON names are default and
            // enum; total is the live command count beside a fixed version string.
            return JsonSerializer.Serialize(new { version = "2.1.5.0", total = _commands.Count, tools }, JsonOptions.Pretty);
        }
    }
}
