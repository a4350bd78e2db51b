using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.TTNet.Security;

/// <summary>
/// 一次配对会话的内部状态容器（配对引擎专用）。
///
/// 生命周期：PairRequest 入站 → PairAccept/Reject 回复 → 双方互发 PairConfirmed。
/// 超时或结束后经 Dispose 回收。
/// </summary>
internal sealed class PairingSession : IDisposable
{
    public PairingSession()
    {
        // The first 16 hex characters of a dashless GUID.
        SessionId = Guid.NewGuid().ToString("N")[..16];
    }

    // ── 只读标识 ────────────────────────────────────────────────

    /// <summary>16 位十六进制，会话创建时生成。</summary>
    public string SessionId { get; }

    /// <summary>这次会话另一方的 TTID。</summary>
    public string PeerTtid { get; init; } = string.Empty;

    /// <summary>对方昵称。</summary>
    public string PeerName { get; set; } = string.Empty;

    // ── 角色 ────────────────────────────────────────────────

    /// <summary>true 当本机发起 PairRequest（Initiator）；false 当本机被请求（Responder）。</summary>
    public bool IsInitiator { get; init; }

    // ── 状态机 ────────────────────────────────────────────

    public PairingSessionState State { get; set; }

    // ── 密钥材料（Dispose 时从内存清除） ───────────

    public ECDiffieHellman? LocalKeyPair { get; set; }

    public ECDiffieHellman? RemoteEcdh { get; set; }

    /// <summary>HKDF 派生的 32 字节会话密钥。</summary>
    public byte[]? SessionKey { get; set; }

    /// <summary>6 位 PIN（双方一致）。</summary>
    public string? Pin { get; set; }

    /// <summary>自动信任模式标志。</summary>
    public bool IsAutoTrust { get; init; }

    // ── 用户确认（需要用户弹窗决策时存储） ────────────────────

    /// <summary>用户确认结果完成源；Dispose 时以 false 结束。</summary>
    public TaskCompletionSource<bool>? UserConfirmTcs { get; set; }

    // ── 超时控制 ──────────────────────────────────────────

    /// <summary>会话超时控制，Dispose 时取消并释放。</summary>
    public CancellationTokenSource Timeout { get; } = new();

    public DateTime CreatedAt { get; } = DateTime.UtcNow;

    // ── Responder 临时存储
    /// <summary>PairRequest 中对方的 ECDH 公钥。</summary>
    public string? InitiatorPubKey { get; set; }
    /// <summary>PairRequest 中对方的 nonce。</summary>
    public string? InitiatorNonce { get; set; }

    // ── 清理 ──────────────────────────────────────────────

    public void Dispose()
    {
        // Completes any pending user confirmation with false, so waiters never hang after
        // disposal.
        UserConfirmTcs?.TrySetResult(false);
        LocalKeyPair?.Dispose();
        RemoteEcdh?.Dispose();
        // The key array is wiped in place, so any other holder of the same array also sees zeros.
        if (SessionKey is not null)
            CryptographicOperations.ZeroMemory(SessionKey);
        // Cancel runs before Dispose so anything waiting on the token sees the cancellation.
        try { Timeout.Cancel(); } catch (ObjectDisposedException) { /* 已释放，取消操作无意义 */ }
        try { Timeout.Dispose(); } catch (ObjectDisposedException) { /* 已释放，Dispose 幂等 */ }
    }
}
