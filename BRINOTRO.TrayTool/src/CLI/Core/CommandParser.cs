/*
 * Turns a command into a typed CliInvocation, or into a CliResult error that holds the first
 * problem found. Parse works on shell text. It tokenizes with double-quote grouping, removes the
 * shell control flags wherever they appear, and asks the caller's resolver which leading tokens
 * name the command. It then splits the rest into --key value pairs and positional values and
 * checks them against the ParamSpecs. BuildInvocation takes a structured JSON argument map
 * instead. It turns each element into text and passes it through the same Convert rules, then
 * builds a RawInput string from the result. Both paths reject unknown parameter names and clamp
 * the timeout to 0..600000 ms.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Core
{
    /// <summary>解析结果：成功带 Invocation，失败带 Error。</summary>
    public sealed class ParseOutcome
    {
        public CliInvocation? Invocation { get; init; }
        public CliResult? Error { get; init; }
        /// <summary>
        /// Success needs an invocation and no error; Ok and Fail each set exactly one of them.
        /// </summary>
        public bool Success => Invocation is not null && Error is null;

        public static ParseOutcome Ok(CliInvocation inv) => new() { Invocation = inv };
        public static ParseOutcome Fail(CliResult err) => new() { Error = err };
    }

    /// <summary>
    /// 解析一行命令文本为 CliInvocation（契约附录 B 规则 + mvp.md Shell 语法）。
    /// 不执行；只把 <c>"solve.room --width 4.2 --height 3"</c> 这种文本变成强类型调用。
    /// 命令名由调用方提供的解析函数解析（返回 commandId、消费的 token 数与参数 specs）
    /// —— Parser 自身不依赖具体命令模块。
    /// </summary>
    public static class CommandParser
    {
        /// <summary>
        /// 解析一行 shell 命令文本。
        /// </summary>
        /// <param name="rawInput">原文，如 <c>solve.room --width 4.2 --height 3</c>。</param>
        /// <param name="source">来源（外部必经确认）。</param>
        /// <param name="resolveCommandId">
        /// 命令名解析函数：输入按空格切分的 tokens，返回 (commandId, 消费的 token 数, 参数 specs)；
        /// 无法解析时返回 null。Parser 据此知道从第几个 token 开始是参数。
        /// </param>
        public static ParseOutcome Parse(
            string rawInput,
            CliSource source,
            Func<IReadOnlyList<string>, (string commandId, int consumed, IReadOnlyList<ParamSpec> specs)?> resolveCommandId)
        {
            // Null, empty or whitespace-only input fails before tokenizing.
            if (string.IsNullOrWhiteSpace(rawInput))
                return ParseOutcome.Fail(CliResult.Fail(CliCode.SyntaxError, "(empty)", "空命令"));

            var tokens = Tokenize(rawInput);
            if (tokens.Count == 0)
                return ParseOutcome.Fail(CliResult.Fail(CliCode.SyntaxError, "(empty)", "空命令"));

            // ── 1. 特殊控制 token（Shell 层，不下发引擎）────────────────────
            bool dryRun = false, json = false, yes = false, quiet = false;
            int timeoutMs = 0;
            var stripped = new List<string>(tokens.Count);
            for (int i = 0; i < tokens.Count; i++)
            {
                var tk = tokens[i];
                // Control tokens match case-insensitively and at any position, even after
                // arguments, and are removed so they never reach the command's own parameters.
                var lower = tk.ToLowerInvariant();
                switch (lower)
                {
                    case "--dryrun":
                        dryRun = true;
                        continue;
                    case "--json":
                        json = true;
                        continue;
                    case "--yes":
                    case "-y":
                        yes = true;
                        continue;
                    case "-q":
                    case "--quiet":
                        quiet = true;
                        continue;
                    case "--timeout":
                        // --timeout must be followed by a value token; the value is consumed by
                        // the i++ below.
                        if (i + 1 >= tokens.Count)
                            return ParseOutcome.Fail(CliResult.Fail(CliCode.SyntaxError, "(timeout)", "--timeout 需要一个整数毫秒值"));
                        if (!int.TryParse(tokens[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tmv))
                            return ParseOutcome.Fail(CliResult.Fail(CliCode.SyntaxError, "(timeout)", $"--timeout 值非法（需整数毫秒）：{tokens[i + 1]}"));
                        // Example: --timeout 900000 becomes 600000, and --timeout -5 becomes 0.
                        timeoutMs = Math.Clamp(tmv, 0, 600000);
                        i++; // 跳过值
                        continue;
                }
                stripped.Add(tk);
            }

            // A line made only of control flags, such as "--json --yes", leaves no command name.
            if (stripped.Count == 0)
                return ParseOutcome.Fail(CliResult.Fail(CliCode.SyntaxError, "(empty)", "缺少命令名"));

            // ── 2. 命令名解析（最长前缀匹配）─────────────────────────────────
            var resolved = resolveCommandId(stripped);
            // The resolver returns null when no prefix of the tokens names a command; the error
            // reports the first token.
            if (resolved is null)
                return ParseOutcome.Fail(CliResult.Fail(CliCode.UnknownCommand, stripped[0], $"未知命令：{stripped[0]}（输入 help 查看可用命令）"));

            var (commandId, consumed, specs) = resolved.Value;
            // The resolver's consumed count strips the command name. Example: "solve.room --width
            // 4.2" with consumed 1 leaves ["--width", "4.2"].
            var rest = stripped.Skip(consumed).ToList();

            // ── 3. 参数切分：--name value 键值 / 位置参数（附录 B）────────────
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var positional = new List<string>();
            for (int i = 0; i < rest.Count; i++)
            {
                // Only a double-dash prefix starts a key, so a single-dash token such as "-5"
                // stays a value or a positional argument.
                if (rest[i].StartsWith("--", StringComparison.Ordinal))
                {
                    var key = rest[i][2..];
                    // The next token is taken as the value unless it is also a key. Example:
                    // "--force --width 3" gives force=true and width=3. A repeated key keeps its
                    // last value.
                    if (i + 1 < rest.Count && !rest[i + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        kv[key] = rest[i + 1];
                        i++;
                    }
                    else
                    {
                        kv[key] = "true"; // 裸开关 = true
                    }
                }
                else
                {
                    positional.Add(rest[i]);
                }
            }

            // ── 4. 按 specs 转强类型 / 默认值 / 必填校验（附录 B）───────────
            var args = new Dictionary<string, object?>();
            // 附录 B 契约：位置参数按 spec 声明顺序一次性消费（不是每个 spec 各取一个）。
            // 预先提取位置 specs 子列表，遍历时用 pos.IndexOf(spec) 计算消费槽位。
            var posSpecs = specs.Where(s => s.Positional).ToList();
            // Holds only non-positional spec names, so the unknown-key check below also rejects
            // "--<positional name>".
            var namedSpecNames = specs.Where(s => !s.Positional).Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var spec in specs)
            {
                string? raw = null;
                if (spec.Positional)
                {
                    // The slot is this spec's rank among positional specs. Example: specs [a, b]
                    // with one positional value "x" gives a="x" and leaves b missing.
                    var idx = posSpecs.IndexOf(spec);
                    if (idx < positional.Count) raw = positional[idx];
                }
                else if (kv.TryGetValue(spec.Name, out var v))
                {
                    raw = v;
                }

                if (raw is null)
                {
                    // Specs are checked in declaration order, and the first missing required one
                    // ends parsing.
                    if (spec.Required) return ParseOutcome.Fail(CliResult.Fail(CliCode.MissingParam, commandId, $"缺少必填参数：" + (spec.Positional ? $"<{spec.Name}>" : $"--{spec.Name}")));
                    // A null default leaves the name absent from args rather than stored as null.
                    if (spec.Default is not null) args[spec.Name] = spec.Default;
                    continue;
                }

                var (converted, error) = Convert(spec, raw);
                if (error is not null) return ParseOutcome.Fail(CliResult.Fail(CliCode.InvalidParam, commandId, error));
                args[spec.Name] = converted;
            }

            // ── 4.5 未知命名参数校验 ──
            // kv 中存在但 namedSpecNames 没有的键（如 plan --name 给了 plan.new 的参数名）
            // 应报错而非静默忽略。
            foreach (var k in kv.Keys)
            {
                // Runs only after every spec converted, so conversion errors are reported ahead of
                // unknown keys.
                if (!namedSpecNames.Contains(k))
                    return ParseOutcome.Fail(CliResult.Fail(CliCode.InvalidParam, commandId, $"未知参数：--{k}（输入 help {GroupOf(commandId)} 查看支持的参数）"));
            }
            // 位置参数过多：消费完后 positional 仍有剩余 → 报错。
            if (positional.Count > posSpecs.Count)
            {
                // Extra values would otherwise be dropped silently, because each positional spec
                // takes only its own slot.
                return ParseOutcome.Fail(CliResult.Fail(CliCode.InvalidParam, commandId,
                    $"位置参数过多：期望 {posSpecs.Count} 个，实际 {positional.Count} 个"));
            }

            // args 在前面已经被全部解析好，存进 CliArgs 直接送引擎即可。
            var inv = new CliInvocation
            {
                CommandId = commandId,
                Args = new CliArgs(args),
                RawInput = rawInput.Trim(),
                Source = source,
                DryRun = dryRun,
                Json = json,
                AssumeYes = yes,
                Quiet = quiet,
                TimeoutMs = timeoutMs,
            };
            // RawInput keeps the original text, trimmed, control flags included.
            return ParseOutcome.Ok(inv);
        }

        // ── 从结构化调用（结构化 JSON 入口）────
        /// <summary>
        /// 从结构化调用构造 CliInvocation（无需命令行文本解析）。
        /// <para>按 specs 把 JsonElement 转成 CLR 值 —— 与 Parse() 是等价语义的第二个入口。</para>
        /// </summary>
        public static ParseOutcome BuildInvocation(
            string commandId,
            IReadOnlyList<ParamSpec> specs,
            IReadOnlyDictionary<string, System.Text.Json.JsonElement>? args,
            CliSource source,
            bool dryRun = false,
            bool json = false,
            bool assumeYes = false,
            bool quiet = false,
            int timeoutMs = 0)
        {
            if (string.IsNullOrWhiteSpace(commandId))
                return ParseOutcome.Fail(CliResult.Fail(CliCode.SyntaxError, "(empty)", "空命令"));

            // Unlike Parse, every spec name is accepted here, positional ones included, since JSON
            // has no positional form.
            var knownParamNames = new HashSet<string>(specs.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
            if (args is not null)
            {
                foreach (var key in args.Keys)
                {
                    if (!knownParamNames.Contains(key))
                        return ParseOutcome.Fail(CliResult.Fail(CliCode.InvalidParam, commandId, $"未知参数：--{key}（输入 help {GroupOf(commandId)} 查看支持的参数）"));
                }
            }

            var resolved = new Dictionary<string, object?>();
            foreach (var spec in specs)
            {
                string? raw = null;
                // A JSON null counts as absent, so defaults and required checks apply.
                if (args is not null && args.TryGetValue(spec.Name, out var je) && je.ValueKind != System.Text.Json.JsonValueKind.Null)
                {
                    // Strings are unquoted, while other kinds keep their JSON text. Example: 4.2
                    // becomes "4.2" and true becomes "true", so Convert reads them like shell
                    // tokens.
                    raw = je.ValueKind == System.Text.Json.JsonValueKind.String
                        ? je.GetString()
                        : je.GetRawText();
                }

                if (raw is null)
                {
                    if (spec.Required) return ParseOutcome.Fail(CliResult.Fail(CliCode.MissingParam, commandId, $"缺少必填参数：--{spec.Name}"));
                    if (spec.Default is not null) resolved[spec.Name] = spec.Default;
                    continue;
                }

                var (converted, error) = Convert(spec, raw);
                if (error is not null) return ParseOutcome.Fail(CliResult.Fail(CliCode.InvalidParam, commandId, error));
                resolved[spec.Name] = converted;
            }

            // RawInput is rebuilt in spec order from the converted values, defaults included,
            // always as --name form. Values containing a space are wrapped in quotes, as in
            // solve.room --width 4.2 --label "a b".
            var rawInput = new StringBuilder(commandId);
            foreach (var spec in specs)
            {
                if (!resolved.TryGetValue(spec.Name, out var val) || val is null) continue;
                var v = val.ToString() ?? string.Empty;
                rawInput.Append(v.Contains(' ') ? $" --{spec.Name} \"{v}\"" : $" --{spec.Name} {v}");
            }

            var inv = new CliInvocation
            {
                CommandId = commandId,
                Args = new CliArgs(resolved),
                RawInput = rawInput.ToString(),
                Source = source,
                DryRun = dryRun,
                Json = json,
                AssumeYes = assumeYes,
                Quiet = quiet,
                TimeoutMs = Math.Clamp(timeoutMs, 0, 600000),
            };
            return ParseOutcome.Ok(inv);
        }

        // ── 类型转换（CliParamType）───────────────────────────────────
        private static (object? converted, string? error) Convert(ParamSpec spec, string raw)
        {
            switch (spec.Type)
            {
                case CliParamType.Bool:
                    // Bool matching is exact and case-sensitive: "True" or "ON" fail. A bare
                    // switch stored as "true" passes.
                    if (raw is "true" or "1" or "on" or "yes") return (true, null);
                    if (raw is "false" or "0" or "off" or "no") return (false, null);
                    return (null, $"参数 --{spec.Name} 需为布尔值（on/off），实际：{raw}");
                case CliParamType.Int:
                    // Int bounds are compared as doubles; either bound may be null, which means no
                    // limit.
                    if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                        return (null, $"参数 --{spec.Name} 需为整数，实际：{raw}");
                    if (spec.Min is double mi && i < mi) return (null, $"参数 --{spec.Name}={i} 小于最小值 {spec.Min}");
                    if (spec.Max is double ma && i > ma) return (null, $"参数 --{spec.Name}={i} 大于最大值 {spec.Max}");
                    return (i, null);
                case CliParamType.Float:
                    // raw 只校验形状（数值 + Min/Max），实际量纲换算由 Command.Execute 负责（附录 B）
                    if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) || !float.IsFinite(f))
                        return (null, $"参数 --{spec.Name} 需为有限数值，实际：{raw}");
                    if (spec.Min is double fMin && f < fMin) return (null, $"参数 --{spec.Name}={f} 小于最小值 {spec.Min}");
                    if (spec.Max is double fMax && f > fMax) return (null, $"参数 --{spec.Name}={f} 大于最大值 {spec.Max}");
                    return (f, null);
                case CliParamType.Enum:
                    // The match ignores case but returns raw with the user's casing; a null or
                    // empty EnumValues accepts any text.
                    if (spec.EnumValues is { Count: > 0 } && !spec.EnumValues.Any(e => e.Equals(raw, StringComparison.OrdinalIgnoreCase)))
                        return (null, $"参数 --{spec.Name} 需为 [{string.Join("|", spec.EnumValues)}] 之一，实际：{raw}");
                    return (raw, null);
                default: // String / Path
                    return (raw, null);
            }
        }

        // ── 切词：保留双引号内的空格（附录 B 编码约定 --code "console.log(...)"）──
        internal static List<string> Tokenize(string input)
        {
            // A quote toggles grouping and is not kept. It still marks a token, so "" yields an
            // empty token, and a"b c"d yields "ab cd". An unclosed quote runs to the end of the
            // input, and there is no escape for a literal quote.
            var list = new List<string>();
            var sb = new StringBuilder();
            bool inQuote = false, inToken = false;
            foreach (char ch in input)
            {
                if (ch == '"')
                {
                    inQuote = !inQuote;
                    inToken = true;
                    continue;
                }
                if (char.IsWhiteSpace(ch) && !inQuote)
                {
                    // Runs of whitespace outside quotes end at most one token, so repeated spaces
                    // produce no empty tokens.
                    if (inToken) { list.Add(sb.ToString()); sb.Clear(); inToken = false; }
                }
                else
                {
                    sb.Append(ch);
                    inToken = true;
                }
            }
            // Adds the last token when the input ends without trailing whitespace.
            if (inToken) list.Add(sb.ToString());
            return list;
        }

        /// <summary>
        /// Example: "solve.room" gives "solve". An id with no dot, or with a dot at index 0, is
        /// returned whole.
        /// </summary>
        private static string GroupOf(string commandId)
        {
            var dot = commandId.IndexOf('.');
            return dot > 0 ? commandId[..dot] : commandId;
        }
    }
}
