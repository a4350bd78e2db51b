/*
 * Turns a spoken or typed sentence into one CLI command line and runs it through the shared
 * command registry. The text is trimmed, stripped of leading polite fillers and tokenized, and
 * requests beginning with wt.exec are refused. Three matchers are then tried in order: a
 * registered command at the head, an alias equal to the whole sentence, and an alias appearing as
 * a whole token. The first hit appends the dry-run and confirm flags, runs with the caller's
 * source, and returns an Executed outcome labelled direct, alias or trigger; otherwise the result
 * is NoMatch.
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Data;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.CLI.Core;

/// <summary>
/// WtCliBridge — WorkIsland 语音文本与 CliCore 的轻量适配层。
///
/// 依次尝试：
///   1) 直接命令命中：文本以已注册命令开头时直接调 CliCommandRegistry.ExecuteAsync；
///   2) 别名精确匹配：整句或单词文本等于某个 CliAlias.Name；
///   3) 别名整词包含：文本中以完整 token 形式包含某个别名（取最长者）。
/// 都未命中时返回 NoMatch，由调用方降级处理。
///
/// 传入的 Source 写入 CliInvocation.Source，便于审计区分入口。
/// </summary>
public sealed class WtCliBridge
{
    private const string Tag = "[WtCliBridge]";

    private static readonly Lazy<WtCliBridge> _lazy = new(() => new WtCliBridge());
    public static WtCliBridge Instance => _lazy.Value;
    private WtCliBridge() { }

    /// <summary>
    /// 语音文本 → CLI 执行。命中直接命令或别名时执行并返回 Executed；否则返回 NoMatch。
    /// </summary>
    public async Task<WtRouteOutcome> RouteAndExecuteAsync(
        string text, CliSource source = CliSource.Wt,
        bool assumeYes = false, bool dryRun = false,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text)) return WtRouteOutcome.None();

        var registry = CliCommandRegistry.Instance;

        // 剥口语词
        string cleaned = StripLeadFillers(text.Trim());

        // 非破坏性解析 token
        var cleanedTokens = CommandParser.Tokenize(cleaned);

        // 自递归防护：
        string headToken = cleanedTokens.FirstOrDefault()?.ToLowerInvariant() ?? "";
        string bigram = string.Join(".", cleanedTokens.Take(2).Select(t => t.ToLowerInvariant()));
        // Both "wt.exec ..." and "wt exec ..." are caught, because the first two tokens are also
        // joined with a dot.
        if (headToken == "wt.exec" || bigram == "wt.exec")
        {
            Log($"拒绝自递归：\"{cleaned}\"");
            return WtRouteOutcome.None();
        }

        // Flags go at the end of the command string; for example, dryRun and assumeYes together
        // give " --dryrun --yes".
        string baseArgs = (dryRun ? " --dryrun" : "") + (assumeYes ? " --yes" : "");

        // 1) 直接命令命中（文本以 "voice.status" 这种具体命令开头时直接执行）
        if (LooksLikeRegisteredCommand(cleaned, registry))
        {
            Log($"⚡ 直接命令命中：\"{cleaned}\"");
            // The cleaned text is executed as it is, so "voice status" is passed with its space
            // and not rewritten to "voice.status".
            var immediate = await registry.ExecuteAsync(cleaned + baseArgs, source, ct);
            return WtRouteOutcome.Hit("direct", cleaned, immediate);
        }

        // 2) 别名精确匹配
        string? alias = ResolveAliasExact(cleaned);
        if (alias != null)
        {
            // A matched alias is run through the alias.run command, using the alias name with its
            // stored casing.
            var cmd = "alias.run " + alias;
            Log($"⚡ 别名精确命中：\"{cleaned}\" → {cmd}");
            var r = await registry.ExecuteAsync(cmd + baseArgs, source, ct);
            return WtRouteOutcome.Hit("alias", cmd, r);
        }

        // 3) 别名整词包含匹配
        string? triggered = ResolveAliasByContains(cleaned);
        if (triggered != null)
        {
            var cmd = "alias.run " + triggered;
            Log($"◆ 别名触发命中：\"{cleaned}\" 含 → {cmd}");
            var r = await registry.ExecuteAsync(cmd + baseArgs, source, ct);
            return WtRouteOutcome.Hit("trigger", cmd, r);
        }

        Log($"无 CLI 匹配，建议降级：\"{cleaned}\"");
        return WtRouteOutcome.None();
    }

    /// <summary>启发式判定：文本是否像"注册命令调用"（固有 token 限定，来自 Registry）</summary>
    private static bool LooksLikeRegisteredCommand(string text, CliCommandRegistry reg)
    {
        var toks = CommandParser.Tokenize(text);
        if (toks.Count == 0) return false;

        string head = toks[0].ToLowerInvariant();
        // Any one of three checks is enough: a dotted head that is registered, the first two
        // tokens joined by a dot ("voice status" becomes "voice.status"), or the bare head itself.
        if (head.Contains('.') && reg.Contains(head)) return true;

        if (toks.Count >= 2)
        {
            var two = head + "." + toks[1].ToLowerInvariant();
            if (reg.Contains(two)) return true;
        }

        if (reg.Contains(head)) return true;

        return false;
    }

    /// <summary>
    /// 精确别名匹配：整句去标点小写 == Alias.Name，或单词文本 == Alias.Name。
    /// </summary>
    private static string? ResolveAliasExact(string text)
    {
        // Only punctuation and spaces at the two ends are removed, so "Deploy!" matches an alias
        // named "deploy", but punctuation inside the text must match exactly.
        string key = text.Trim().Trim(new[] { '，', ',', '。', '.', '！', '!', '？', '?', '：', ':', ' ' })
                        .ToLowerInvariant();

        string[] words = key.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        string? singleWord = words.Length == 1 ? words[0] : null;

        // Returns the first matching alias in the store's enumeration order, with its original
        // casing.
        foreach (var alias in CliAliasStore.Instance.All())
        {
            string aliasLower = alias.Name.ToLowerInvariant();
            if (key == aliasLower || singleWord == aliasLower)
                return alias.Name;
        }

        return null;
    }

    /// <summary>
    /// 包含式别名匹配：文本中以完整 token 出现的别名（长度 ≥ 2），多个命中时取最长者。
    /// </summary>
    private static string? ResolveAliasByContains(string text)
    {
        string lower = text.ToLowerInvariant();
        string? best = null;

        foreach (var alias in CliAliasStore.Instance.All())
        {
            string aliasLower = alias.Name.ToLowerInvariant();
            // One-character aliases are skipped here; among the rest the longest wins, and a tie
            // keeps the one found first.
            if (aliasLower.Length >= 2 && ContainsAsWholeToken(lower, aliasLower))
            {
                if (best == null || aliasLower.Length > best.Length)
                    best = alias.Name;
            }
        }

        return best;
    }

    private static bool ContainsAsWholeToken(string haystack, string needle)
    {
        int start = 0;
        while (true)
        {
            int idx = haystack.IndexOf(needle, start, StringComparison.Ordinal);
            if (idx < 0) return false;

            // Word characters are only ASCII lowercase letters, digits, '-' and '_'. So "go"
            // inside "go-home" fails the boundary test, while an alias surrounded by Chinese
            // characters passes it.
            bool leftOk = idx == 0 || !IsWordChar(haystack[idx - 1]);
            int end = idx + needle.Length;
            bool rightOk = end >= haystack.Length || !IsWordChar(haystack[end]);
            if (leftOk && rightOk) return true;

            // Restarting one character later finds overlapping or later occurrences after a
            // rejected one.
            start = idx + 1;
        }
    }

    private static bool IsWordChar(char c)
        => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_';

    private static string StripLeadFillers(string text)
    {
        string result = text;
        bool stripped;
        do
        {
            stripped = false;
            foreach (var filler in _leadFillers)
            {
                // The filler list is scanned again after each strip, so "请帮我" loses both "请" and
                // "帮我"; order matters because "请你" is listed before "请".
                if (result.StartsWith(filler, StringComparison.OrdinalIgnoreCase))
                {
                    // Separators left after the filler are dropped too, so "请，打开" becomes "打开".
                    result = result[filler.Length..].TrimStart('，', ',', ' ', '：', ':');
                    stripped = true;
                    break;
                }
            }
        } while (stripped);

        // If the fillers consumed everything, as with the text "请", the original text is kept.
        return string.IsNullOrWhiteSpace(result) ? text : result;
    }

    /// <summary>
    /// Matching ignores case, so "Please open" loses "Please" and then its leading space.
    /// </summary>
    private static readonly string[] _leadFillers =
    [
        "请你", "请", "帮我", "帮", "麻烦", "给我", "我要", "我想", "可以", "能不能",
        "please", "could you", "can you", "help me",
    ];

    private static void Log(string msg) => Logger.Info($"{Tag} {msg}");
}
