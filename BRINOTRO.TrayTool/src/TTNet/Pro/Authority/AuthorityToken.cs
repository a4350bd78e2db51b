namespace BRINOTRO.TrayTool.TTNet.Pro.Authority;

/// <summary>
/// 权威令牌（类比 Lamport Clock）。
/// 携带到每一条控制消息中，由接收端按 (Epoch → Reason → TTID) 三元组做确定性仲裁。
/// </summary>
public sealed class AuthorityToken
{
    /// <summary>空令牌（Epoch=0，代表"尚无权威者"）。</summary>
    public static readonly AuthorityToken Empty = new()
    {
        AuthorityTtid = string.Empty,
        Epoch         = 0,
        Reason        = AuthReason.None
    };

    /// <summary>
    /// 拥有此权威的设备 TTID。
    /// </summary>
    public string      AuthorityTtid  { get; init; } = string.Empty;

    /// <summary>
    /// 逻辑时钟（严格单调递增）。
    /// 值越大优先级越高。
    /// </summary>
    public long        Epoch          { get; init; }

    /// <summary>授权时间戳（毫秒，UTC Unix ms）。仅用于日志，不参与仲裁。</summary>
    public long        GrantedAtMs    { get; init; }

    /// <summary>授权原因。</summary>
    public AuthReason  Reason         { get; init; }

    /// <summary>
    /// 附加提示信息（仅用于日志输出）。
    /// </summary>
    public string?     Hint           { get; init; }

    /// <summary>
    /// 令牌优先级比较（核心冲突解决算法）。
    /// 规则：
    ///   1. Epoch 高者胜 —— 逻辑时钟单调递增，最新意图优先
    ///   2. 同 Epoch 下 Reason 高者胜 —— 强制/主动优先于被动表达
    ///   3. 同 Epoch + 同 Reason 下字典序小者胜 —— 确定性 tie-break，保证所有节点收敛到同一赢家
    /// </summary>
    /// <returns>应采用的新令牌（other 或 this）</returns>
    public AuthorityToken Win(AuthorityToken other)
    {
        // Epoch takes precedence over everything else, so a higher epoch wins even with a lower
        // Reason. Empty, at epoch 0, loses to any issued token.
        if (Epoch != other.Epoch)
            return Epoch > other.Epoch ? this : other;

        // The comparison uses the enum's underlying numeric order, so reordering AuthReason
        // members changes who wins.
        if (Reason != other.Reason)
            return Reason > other.Reason ? this : other;

        // An ordinal comparison does not depend on culture, so every device picks the same winner.
        // When both tokens are equal, this one is returned.
        return string.Compare(AuthorityTtid, other.AuthorityTtid, StringComparison.Ordinal) <= 0
            ? this
            : other;
    }

    public override string ToString()
        => $"[{AuthorityTtid[..Math.Min(8, AuthorityTtid.Length)]}… Epoch={Epoch} Reason={Reason} Hint={Hint}]";
}
