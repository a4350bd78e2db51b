/*
 * Checks a CD key in stages and reports one CdKeyVerifyStatus together with the remaining attempts
 * and the reset time. VerifyAsync runs RunVerify on the thread pool. RunVerify first normalizes
 * the input and logs DiagnoseFormat output if that fails, then applies a per-UTC-day attempt limit
 * whose state LfvCdKeyStore keeps, then asks LfvKeyManager whether the local key is present.
 * Without the key, a well-formed input is accepted as FormatValidated. With the key, the first
 * successful check stores an HMAC-SHA256 tag of the normalized key, and later checks compare
 * against that tag in constant time. Storage or decryption failures fall back to FormatValidated
 * instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>
/// Phase 3 协议：CD-KEY 自主敏捷反查 + 离线匿名激活验证器。
/// 规范：BRINOTRO-CLIENT-ENGINEERING-PROTOCOL-LICENSE-PHASE3.md §4
/// </summary>
public static class LfvCdKeyVerifier
{
    /// <summary>
    /// Daily cap on attempts, counted per UTC date. It is also the remaining count reported for
    /// invalid-format results, which never use up an attempt.
    /// </summary>
    public const int MaxDailyAttempts = 10;

    private const int RequiredSegments = 3;
    private const int SegmentMinLength = 4;
    private const int SegmentMaxLength = 8;

    /// <summary>
    /// Allowed characters are A–Z without I, L and O, plus the digits 2–9. Lowercase input still
    /// passes because Normalize upper-cases it first.
    /// </summary>
    private static readonly HashSet<char> _validChars =
        new("ABCDEFGHJKMNPQRSTUVWXYZ23456789");

    private const string CdKeyPrefix = "BRINOTRO";
    private const string ValidAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    // ── 公开 API ───────────────────────────────────────────────────────────

    /// <summary>
    /// 仅做格式校验（不计入速率限制，不触达文件/注册表）。
    /// 接受：BRINOTRO-X-X-X 或 X-X-X 带分隔格式，3 组、每组 4–8 位字母数字。
    /// 同时接受大小写，存储时已规范化。
    /// </summary>
    public static bool IsValidFormat(string raw) => Normalize(raw) != null;

    /// <summary>
    /// 规范化输入：strip BRINOTRO 前缀（若有），返回纯 3 组字母数字拼接串（无分隔符）。
    /// 格式非法返回 null。输出示例："ABCD1234EFGH5678"
    /// </summary>
    internal static string? Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Upper-casing before splitting lets both the prefix comparison and the character-set test
        // accept lowercase input. Example: " brinotro-abcd-efgh-2345 " splits into four parts, the
        // prefix part is skipped, and the result is "ABCDEFGH2345".
        var parts = raw.Trim().ToUpperInvariant().Split('-');

        int start = 0;
        // The prefix is dropped only when it is the whole first dash-separated part. Split always
        // returns at least one element, so parts[0] exists.
        if (parts.Length > 0 && parts[0] == CdKeyPrefix) start = 1;

        var body = parts[start..];
        if (body.Length != RequiredSegments) return null;

        foreach (var seg in body)
        {
            // Each segment must hold 4 to 8 characters, so the normalized result is 12 to 24
            // characters long. A doubled dash produces an empty segment, which fails this check.
            if (seg.Length < SegmentMinLength || seg.Length > SegmentMaxLength) return null;
            foreach (var ch in seg)
            {
                // Any character outside the set, such as an inner space, '0' or '1', rejects the
                // whole input.
                if (!_validChars.Contains(ch)) return null;
            }
        }

        return string.Concat(body);
    }

    /// <summary>
    /// 诊断用：描述格式校验失败的具体原因，用于日志。
    /// </summary>
    internal static string DiagnoseFormat(string raw)
    {
        // Repeats Normalize's trim, upper-case and split steps so the log shows the segment count
        // and, for each segment, its length and any rejected characters, without logging the key
        // itself.
        if (string.IsNullOrWhiteSpace(raw)) return "输入为空";

        var parts = raw.Trim().ToUpperInvariant().Split('-');
        int start = parts.Length > 0 && parts[0] == CdKeyPrefix ? 1 : 0;
        var body = parts[start..];

        var sb = new System.Text.StringBuilder();
        sb.Append($"原始长度={raw.Length} 分段数={body.Length}(需{RequiredSegments}) [");
        foreach (var seg in body)
        {
            sb.Append($"(len={seg.Length}");
            var badChars = seg.Where(c => !_validChars.Contains(c)).ToArray();
            if (badChars.Length > 0)
                sb.Append($",非法字符:{string.Join(",", badChars.Select(c => $"'{c}'"))}");
            sb.Append("] ");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 计算输入 HMAC-Tag，与本地存储的 HMAC-Tag 做 constant-time 对比。
    /// 返回值：InvalidFormat / RateLimited / FormatValidated / OfflineActivated / CdKeyMatch / NoMatch / InternalError。
    /// K_lfv 永远不出现在返回值中。
    /// </summary>
    public static Task<CdKeyVerifyResult> VerifyAsync(
        string rawInput, CancellationToken ct = default) =>
        Task.Run(() => RunVerify(rawInput), ct);

    // ── 核心验证逻辑 ───────────────────────────────────────────────────────

    private static CdKeyVerifyResult RunVerify(string rawInput)
    {
        // All times are UTC. resetAt is the next UTC midnight, and the stored counter counts as
        // stale once its date differs from today.
        var now = DateTime.UtcNow;
        var today = DateOnly.FromDateTime(now);
        var resetAt = now.Date.AddDays(1);

        // Step 1: 格式校验 — 先纯文本判定，格式非法无任何文件/注册表触达
        var normalized = Normalize(rawInput);
        if (normalized is null)
        {
            Logger.Warning($"[LfvCdKeyVerifier] 格式校验失败 — {DiagnoseFormat(rawInput)}", nameof(RunVerify));
            // Format failures return before the rate-limit file is touched, so a malformed key
            // costs no attempt and reports the full quota.
            return new CdKeyVerifyResult(CdKeyVerifyStatus.InvalidFormat, MaxDailyAttempts, resetAt, now);
        }
        Logger.Info($"[LfvCdKeyVerifier] 格式校验通过，规范化长度={normalized.Length}", nameof(RunVerify));

        // Step 2: 速率限制检查（格式合规后才触达 JSON 文件）
        // 开发者模式下跳过速率限制，方便测试/调试。
        var cfg = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance;
        var isDevMode = cfg.Current.General.IsDevMode;

        var rateState = LfvCdKeyStore.LoadRateLimit();
        // A counter from an earlier date is treated as zero. The reset is persisted only when this
        // attempt is later counted and saved.
        if (rateState.Date != today)
        {
            rateState.AttemptsToday = 0;
            rateState.Date = today;
        }

        if (!isDevMode && rateState.AttemptsToday >= MaxDailyAttempts)
        {
            Logger.Warning("[LfvCdKeyVerifier] 验证被速率限制（今日已达 10 次）", nameof(RunVerify));
            return new CdKeyVerifyResult(CdKeyVerifyStatus.RateLimited, 0, resetAt, now);
        }

        int remaining;
        if (isDevMode)
        {
            // 开发者模式：不消耗配额，不写入速率限制状态
            remaining = MaxDailyAttempts;
            Logger.Info("[LfvCdKeyVerifier] DevMode：速率限制豁免", nameof(RunVerify));
        }
        else
        {
            // The attempt is counted and saved before any key check, so every well-formed attempt
            // uses quota whatever the outcome. Example: the third attempt of the day sets
            // AttemptsToday to 3 and reports 7 remaining. A failed save is only logged.
            rateState.AttemptsToday++;
            remaining = MaxDailyAttempts - rateState.AttemptsToday;

            try { LfvCdKeyStore.SaveRateLimit(rateState); }
            catch (Exception ex) { Logger.Warning($"[LfvCdKeyVerifier] 速率限制状态写入失败（非致命）: {ex.Message}", nameof(RunVerify)); }
        }

        // Step 3: K_lfv 可用性检查。
        //   非 Present — 本地格式合规激活（无需 K_lfv/网络）。
        //   Present — 进入 HMAC 升级路径。
        var keyState = LfvKeyManager.CheckState();

        // When the key state is anything other than Present, passing the format check is the whole
        // result.
        if (keyState != LfvKeyState.Present)
        {
            Logger.Info($"[LfvCdKeyVerifier] 层 1: 格式合规激活（K_lfv 状态={keyState}，格式已验证）", nameof(RunVerify));
            return new CdKeyVerifyResult(CdKeyVerifyStatus.FormatValidated, remaining, resetAt, now);
        }

        // The using declaration keeps the bundle alive until the method returns, which covers both
        // HMAC paths below.
        using var bundle = LfvKeyManager.TryLoad();
        if (bundle is null)
        {
            // CheckState 报 Present 但 TryLoad 仍失败 — 不应发生，兜底走格式合规。
            Logger.Warning("[LfvCdKeyVerifier] 层 1 降级: K_lfv CheckState=Present 但 TryLoad 返回 null", nameof(RunVerify));
            return new CdKeyVerifyResult(CdKeyVerifyStatus.FormatValidated, remaining, resetAt, now);
        }

        // ── 层 2：本地存储（无密钥哈希 HMAC Tag）────────────────────────────
        if (!LfvCdKeyStore.HasCdKeyHmac())
        {
            // 首次在离线环境中验证成功 — 用本地 K_lfv 绑定
            try
            {
                // The tag is HMAC-SHA256 over the UTF-8 bytes of the normalized key. Whatever
                // well-formed key is checked first becomes the bound key, and later keys are
                // compared against it. The local tag copy is zeroed once it has been handed to the
                // store.
                using var hmacBind = new HMACSHA256(bundle.KLfv);
                var first = hmacBind.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                LfvCdKeyStore.SaveCdKeyHmac(first); // 注意：DPAPI 加密拥有副本
                CryptographicOperations.ZeroMemory(first);
                Logger.Info("[LfvCdKeyVerifier] 层 2: 首次本地绑定完成，HMAC 已存储", nameof(RunVerify));
            }
            catch (Exception ex)
            {
                // 存储失败 — 降级为格式合规激活，不对外暴露异常。
                Logger.Warning($"[LfvCdKeyVerifier] 层 2 存储失败，降级为格式合规: {ex.Message}", nameof(RunVerify));
                return new CdKeyVerifyResult(CdKeyVerifyStatus.FormatValidated, remaining, resetAt, now);
            }
            return new CdKeyVerifyResult(CdKeyVerifyStatus.OfflineActivated, remaining, resetAt, now);
        }

        // ── 層 3：HMAC 交叉驗證 ─────────────────────────────────────────
        var storedHmac = LfvCdKeyStore.TryLoadCdKeyHmac();
        if (storedHmac is null)
        {
            // 读取/解密失败 — 降级為格式合規，不阻塞主流程。
            Logger.Warning("[LfvCdKeyVerifier] 层 3 降级: HMAC 文件存在但 DPAPI 解密失败，降级为格式合规", nameof(RunVerify));
            return new CdKeyVerifyResult(CdKeyVerifyStatus.FormatValidated, remaining, resetAt, now);
        }

        try
        {
            using var hmac = new HMACSHA256(bundle.KLfv);
            var computed = hmac.ComputeHash(Encoding.UTF8.GetBytes(normalized));
            // FixedTimeEquals returns false when the lengths differ. Both buffers are zeroed
            // before the result is acted on, so neither buffer outlives this block with its
            // contents.
            var match = CryptographicOperations.FixedTimeEquals(computed, storedHmac);

            CryptographicOperations.ZeroMemory(computed);
            CryptographicOperations.ZeroMemory(storedHmac);

            if (match)
            {
                Logger.Info("[LfvCdKeyVerifier] 层 3: HMAC 交叉验证通过 ✓", nameof(RunVerify));
                return new CdKeyVerifyResult(CdKeyVerifyStatus.CdKeyMatch, remaining, resetAt, now);
            }

            // A mismatch also raises TotalFailures and saves the state again. Any error from this
            // second save is swallowed.
            rateState.TotalFailures++;
            try { LfvCdKeyStore.SaveRateLimit(rateState); } catch { }

            Logger.Info("[LfvCdKeyVerifier] 层 3: HMAC 不匹配", nameof(RunVerify));
            return new CdKeyVerifyResult(CdKeyVerifyStatus.NoMatch, remaining, resetAt, now);
        }
        catch (Exception ex)
        {
            Logger.Error($"[LfvCdKeyVerifier] 层 3 HMAC 计算异常: {ex.Message}", nameof(RunVerify));
            if (storedHmac != null) CryptographicOperations.ZeroMemory(storedHmac);
            return new CdKeyVerifyResult(CdKeyVerifyStatus.InternalError, remaining, resetAt, now);
        }
    }
}
