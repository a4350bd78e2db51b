using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;

namespace BRINOTRO.TrayTool.TTNet.Security;

/// <summary>
/// TTPairingService — 4-bước Bluetooth PIN-style pairing giữa 2 TTNet node.
///
/// QUY TẮC (không vi phạm):
///   • Nếu AUTO TRUST bật ở CẢ I & R trước pairing → PIN không hiện → auto accept.
///   • PIN derived từ session key, không gửi plain qua mạng.
///   • Timeout từng bước: WAIT_PIN 30s, USER_CONFIRM 120s, WAIT_COMPLETE 10s.
///
/// FLOW:
///   Initiator.InitiatePairing() → PairingRequest(+autoTrust) →
///   Responder nhận Request → ECDH → gửi PairingPin(+pinHash, +autoTrust) →
///   Initiator nhận PairingPin → so PinHash → derive PIN →
///     autoTrust HOẶC UserConfirm → PairingConfirm.
///   Responder nhận PairingConfirm (+ UserConfirm nếu không autoTrust) → lưu key → gửi PairingComplete → XONG.
///
/// Dependencies injected:
///   - SendAsync: Func&lt;string (ttid), string (json), CancellationToken, Task&gt;
///   - UserConfirmTcs: TaskCompletionSource&lt;bool&gt; trong PairingSession
/// </summary>
public sealed class TTPairingService
{
    private const string Tag = "[TTPairingService]";

    private static readonly TimeSpan T_WAIT_PIN     = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan T_USER_CONFIRM = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan T_WAIT_COMPLETE = TimeSpan.FromSeconds(10);

    private static readonly Lazy<TTPairingService> _instance = new(() => new TTPairingService());
    public static TTPairingService Instance => _instance.Value;

    // ── Injected dependencies ─────────────────────────────────────────────
    public Func<string, string, CancellationToken, Task>? SendAsync { get; set; }

    private string _localTtid = string.Empty;
    private string _localName = string.Empty;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
    };

    // Key = peerTtid, mỗi peer chỉ giữ 1 phiên đang hoạt động.
    private readonly ConcurrentDictionary<string, PairingSession> _sessions = new();

    private static string SafeShort(string ttid) => ttid.Length >= 8 ? ttid[..8] : ttid;

    private TTPairingService() { }

    public void Initialize(string localTtid, string localName)
    {
        _localTtid = localTtid;
        _localName = localName;
        SpryLogger.Instance.Info(Tag, $"Initialized. TTID={SafeShort(localTtid)}…");
    }

    // ─────────────────────────────────────────────────────────────────────
    // BƯỚC 1 — Node [I] khởi tạo pairing
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// [I] Khởi tạo pairing với peer.
    /// autoTrust = true nếu cả I và R ĐỀU bật Auto Trust → PIN sẽ không hiện.
    /// </summary>
    public async Task<bool> InitiatePairingAsync(
        string peerTtid,
        string peerName,
        bool autoTrust   = false,
        CancellationToken ct = default)
    {
        // Nếu còn session cũ với peer này thì dispose + remove trước khi tạo session mới.
        if (_sessions.TryRemove(peerTtid, out var staleSession))
        {
            SpryLogger.Warning(Tag, $"Cleaned up stale session before re-pairing with {SafeShort(peerTtid)}…");
            staleSession.Dispose();
        }

        var session = new PairingSession
        {
            PeerTtid    = peerTtid,
            PeerName    = peerName,
            IsInitiator = true,
            IsAutoTrust = autoTrust,
            LocalKeyPair = TTKeyExchange.CreateEphemeralKeyPair(),
            State        = PairingSessionState.WaitingForPin,
        };
        _sessions[peerTtid] = session;
        await TTPeerRegistry.Instance.TransitionStateAsync(peerTtid, TTNodeState.Pairing, "pairing started", ct).ConfigureAwait(false);

        SpryLogger.Instance.Info(Tag, $"Initiating pairing with {SafeShort(peerTtid)}… autoTrust={autoTrust}");

        var nonce = GenerateNonce();

        var requestBody = new PairingRequestBody
        {
            InitiatorTtid  = _localTtid,
            InitiatorName  = _localName,
            PubKeyBase64   = TTKeyExchange.ExportPublicKeyBase64(session.LocalKeyPair),
            Nonce          = nonce,
            AutoTrust      = autoTrust,  // Gửi flag để R biết
        };

        // Gửi PairingRequest
        var request = BuildMessage(TTNetMessageType.PairingRequest, peerTtid, requestBody);
        ArmTimeout(session, T_WAIT_PIN);

        try
        {
            await (SendAsync?.Invoke(peerTtid, request, ct) ?? Task.CompletedTask)
                .ConfigureAwait(false);
            SpryLogger.Instance.Debug(Tag, $"PairingRequest sent → {SafeShort(peerTtid)}…");
            return true;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"InitiatePairing error: {ex.Message}");
            CleanupSession(peerTtid);
            return false;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // BƯỚC 2 — Entry point nhận message từ peer
    // ─────────────────────────────────────────────────────────────────────

    public async Task OnPairingMessageAsync(
        TTNetMessageType type,
        string srcTtid,
        string rawJson,
        CancellationToken ct = default)
    {
        switch (type)
        {
            case TTNetMessageType.PairingRequest:
                await HandlePairingRequestAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                break;
            case TTNetMessageType.PairingPin:
                await HandlePairingPinAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                break;
            case TTNetMessageType.PairingConfirm:
                await HandlePairingConfirmAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                break;
            case TTNetMessageType.PairingComplete:
                await HandlePairingCompleteAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                break;
            case TTNetMessageType.PairingReject:
                HandlePairingReject(srcTtid, rawJson);
                break;
            default:
                SpryLogger.Warning(Tag, $"Unexpected pairing message type {type}.");
                break;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Responder: nhận PairingRequest
    // ─────────────────────────────────────────────────────────────────────

    private async Task HandlePairingRequestAsync(
        string srcTtid, string rawJson, CancellationToken ct)
    {
        PairingRequestBody body;
        try { body = ExtractBody<PairingRequestBody>(rawJson); }
        catch
        {
            SpryLogger.Warning(Tag, $"Invalid PairingRequest from {SafeShort(srcTtid)}…");
            return;
        }
        if (body == null) return;

        SpryLogger.Instance.Info(Tag,
            $"PairingRequest from {SafeShort(srcTtid)}… name={body.InitiatorName} autoTrust={body.AutoTrust}");

        if (TTPeerRegistry.Instance.IsBlocked(srcTtid))
        {
            SpryLogger.Warning(Tag, $"Rejected: {SafeShort(srcTtid)}… is blocked.");
            await SendRejectAsync(srcTtid, "BLOCKED", ct).ConfigureAwait(false);
            return;
        }

        var localKeyPair = TTKeyExchange.CreateEphemeralKeyPair();
        var localPubB64  = TTKeyExchange.ExportPublicKeyBase64(localKeyPair);
        var localNonce   = GenerateNonce();

        // Public key của Initiator malformed → từ chối pairing với mã ECDH_FAIL.
        ECDiffieHellman remoteEcdh;
        try { remoteEcdh = TTKeyExchange.ImportRemoteEcdh(body.PubKeyBase64); }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"ECDH import failed from {SafeShort(srcTtid)}…: {ex.Message}");
            localKeyPair.Dispose();
            await SendRejectAsync(srcTtid, "ECDH_FAIL", ct).ConfigureAwait(false);
            return;
        }

        byte[] sessionKey;
        string  derivedPin;
        try
        {
            sessionKey = TTKeyExchange.DeriveSessionKey(
                localKeyPair, remoteEcdh.PublicKey, _localTtid, srcTtid);
        }
        finally { remoteEcdh.Dispose(); }

        derivedPin = TTKeyExchange.DerivePin(sessionKey);

        // HMAC binding: verify = HMAC(sessionKey, responderTtid + "|" + initiatorTtid)
        // senderTtid = responderTtid (_localTtid)
        // receiverTtid = initiatorTtid (srcTtid)
        var pinVerify = ComputePinVerifyHmac(sessionKey, _localTtid, srcTtid);

        var session = new PairingSession
        {
            PeerTtid        = srcTtid,
            PeerName        = body.InitiatorName,
            IsInitiator     = false,
            IsAutoTrust     = body.AutoTrust,
            LocalKeyPair    = localKeyPair,
            SessionKey      = sessionKey,
            Pin             = derivedPin,
            State           = PairingSessionState.RespondingPin,
            InitiatorPubKey = body.PubKeyBase64,
            InitiatorNonce  = body.Nonce,
            // Without auto trust the local user answers the prompt published below.
            UserConfirmTcs  = body.AutoTrust ? null : new(TaskCreationOptions.RunContinuationsAsynchronously),
        };
        ArmTimeout(session, T_USER_CONFIRM);
        _sessions[srcTtid] = session;
        await TTPeerRegistry.Instance.TransitionStateAsync(srcTtid, TTNodeState.Pairing, "pairing requested", ct).ConfigureAwait(false);

        var pinBody = new PairingPinBody
        {
            ResponderTtid  = _localTtid,
            PubKeyBase64   = localPubB64,
            Nonce          = localNonce,
            PinHash        = pinVerify,
            AutoTrust      = body.AutoTrust,  // Phản xạ flag về
        };
        var pinMsg = BuildMessage(TTNetMessageType.PairingPin, srcTtid, pinBody);
        await (SendAsync?.Invoke(srcTtid, pinMsg, ct) ?? Task.CompletedTask)
            .ConfigureAwait(false);
        SpryLogger.Instance.Info(Tag, $"PairingPin sent → {SafeShort(srcTtid)}…");

        // NẾU autoTrust = TRUE (cả I & R bật trước):
        // Initiator sẽ nhận PinHash, nhận ra nó cũng auto trust → auto accept.
        // Responder chờ PairingConfirm từ Initiator.
        if (body.AutoTrust)
        {
            SpryLogger.Instance.Info(Tag,
                $"AutoTrust: Responder waiting for Confirm from {SafeShort(srcTtid)}…");
            return;
        }

        // NẾU autoTrust = FALSE — báo cho UI để hiện yêu cầu pairing.
        TTNetEventBus.Instance.Publish(new PairingRequestedEvent(
            srcTtid, body.InitiatorName, false,
            DateTime.UtcNow.Add(T_USER_CONFIRM)));
    }

    // ─────────────────────────────────────────────────────────────────────
    // Initiator: nhận PairingPin → verify hash → User Confirm / Auto Trust
    // ─────────────────────────────────────────────────────────────────────

    private async Task HandlePairingPinAsync(
        string srcTtid, string rawJson, CancellationToken ct)
    {
        // Capture srcTtid vào local var để dùng trong Task.Run bên dưới.
        var capturedTtid = srcTtid;

        if (!_sessions.TryGetValue(srcTtid, out var session) ||
            !session.IsInitiator ||
            session.State != PairingSessionState.WaitingForPin)
        {
            SpryLogger.Warning(Tag, $"Unexpected PairingPin from {SafeShort(srcTtid)}… (no active initiator session).");
            return;
        }

        PairingPinBody body;
        try { body = ExtractBody<PairingPinBody>(rawJson); }
        catch
        {
            SpryLogger.Warning(Tag, $"Invalid PairingPin from {SafeShort(srcTtid)}…");
            return;
        }
        if (body == null) return;

        // The PIN came in time: the wait-PIN timeout stops (the user's answer has its own below).
        try { session.Timeout.CancelAfter(Timeout.InfiniteTimeSpan); } catch (ObjectDisposedException) { }
        session.State = PairingSessionState.WaitingForUserConfirm;

        // ── BƯỚC 1: Derive shared secret ──
        ECDiffieHellman remoteEcdh;
        try { remoteEcdh = TTKeyExchange.ImportRemoteEcdh(body.PubKeyBase64); }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"ECDH import failed: {ex.Message}");
            await ConfirmPairingAsync(srcTtid, false, ct).ConfigureAwait(false);
            return;
        }

        byte[] sessionKey;
        try
        {
            if (session.LocalKeyPair == null)
            {
                SpryLogger.Instance.Error(Tag, $"LocalKeyPair is null for {SafeShort(srcTtid)}… — session corrupt.");
                await ConfirmPairingAsync(srcTtid, false, ct).ConfigureAwait(false);
                return;
            }
            sessionKey = TTKeyExchange.DeriveSessionKey(
                session.LocalKeyPair, remoteEcdh.PublicKey, _localTtid, srcTtid);
        }
        finally { remoteEcdh.Dispose(); }

        session.SessionKey = sessionKey;
        session.Pin        = TTKeyExchange.DerivePin(sessionKey);

        // ── BƯỚC 2: VERIFY PinHash (CRITICAL SECURITY) ──
        // ⚠ QUAN TRỌNG #2: PinHash PHẢI match với HMAC compute
        // HMAC(sessionKey, senderTtid + "|" + receiverTtid)
        // senderTtid = responder (srcTtid)
        // receiverTtid = initiator (_localTtid)
        var expectedPin = ComputePinVerifyHmac(sessionKey, srcTtid, _localTtid);

        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expectedPin),
            Encoding.UTF8.GetBytes(body.PinHash ?? string.Empty)))
        {
            // 🔴 PIN HASH MISMATCH = KHẢ NĂNG MITM ATTACK!
            SpryLogger.Instance.Error(Tag, $"PinHash mismatch from {SafeShort(srcTtid)}… — possible MITM!");
            await ConfirmPairingAsync(srcTtid, false, ct).ConfigureAwait(false);
            TTNetEventBus.Instance.Publish(new PairingFailedEvent(srcTtid, session.PeerName, "PIN_HASH_MISMATCH", "HMAC verification failed"));
            return;
        }

        SpryLogger.Instance.Info(Tag, $"PinHash verified for {SafeShort(srcTtid)}…");

        if (session.IsAutoTrust)
        {
            // ✅ AUTO-TRUST: Không hiện PIN, không chờ User confirm.
            await ConfirmPairingAsync(srcTtid, true, ct).ConfigureAwait(false);
            return;
        }

        // ── NẾU KHÔNG AUTO TRUST → Hiện Pin cho User xác nhận ──
        // Hết T_USER_CONFIRM mà User chưa trả lời → coi như từ chối.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.UserConfirmTcs = tcs;

        var cts = new CancellationTokenSource(T_USER_CONFIRM);
        cts.Token.Register(() => tcs.TrySetResult(false));

        TTNetEventBus.Instance.Publish(new PairingRequestedEvent(
            srcTtid, session.PeerName, false,
            DateTime.UtcNow.Add(T_USER_CONFIRM)));

        _ = Task.Run(async () =>
        {
            bool userAccepted;
            try { userAccepted = await tcs.Task.ConfigureAwait(false); }
            catch { userAccepted = false; }
            finally { cts.Dispose(); }
            await ConfirmPairingAsync(capturedTtid, userAccepted, CancellationToken.None)
                .ConfigureAwait(false);
        });
    }

    /// <summary>
    /// UI hiển thị Pin cho User xem. CHỈ GỌI KHI IsAutoTrust == false.
    /// </summary>
    public string? GetDisplayPin(string peerTtid)
    {
        if (!_sessions.TryGetValue(peerTtid, out var session)) return null;
        return session.Pin;
    }

    /// <summary>
    /// User xác nhận/từ chối Pin.
    /// Nếu User đồng ý và có nhập PIN, PIN đó được kiểm tra với session key;
    /// PIN sai → coi như từ chối.
    /// </summary>
    public async Task UserConfirmPinAsync(
        string peerTtid,
        bool confirmed,
        string? userEnteredPin = null,   // PIN user nhập vào (nếu có)
        CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(peerTtid, out var session))
        {
            SpryLogger.Warning(Tag, $"UserConfirmPin: no session for {SafeShort(peerTtid)}…");
            return;
        }

        if (confirmed && userEnteredPin != null && session.SessionKey != null)
        {
            confirmed = TTKeyExchange.VerifyPin(session.SessionKey, userEnteredPin);
            if (!confirmed)
            {
                SpryLogger.Warning(Tag, $"User entered wrong PIN for {SafeShort(peerTtid)}…");
            }
        }

        session.UserConfirmTcs?.TrySetResult(confirmed);
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Quyết định cuối cùng có gửi PairingConfirm hay không.
    /// Chỉ gọi ở Initiator hoặc khi đã xác nhận User.
    /// </summary>
    private async Task ConfirmPairingAsync(
        string peerTtid,
        bool accepted,
        CancellationToken ct)
    {
        if (!_sessions.TryGetValue(peerTtid, out var session)) return;
        session.State = PairingSessionState.WaitingForComplete;
        if (accepted) session.Timeout.CancelAfter(T_WAIT_COMPLETE); // the timeout armed at the request ends it

        var confirmBody = new PairingConfirmBody
        {
            Confirmed  = accepted,
            RejectCode = accepted ? null : "USER_REJECTED",
        };
        var msg = BuildMessage(TTNetMessageType.PairingConfirm, peerTtid, confirmBody);
        try
        {
            await (SendAsync?.Invoke(peerTtid, msg, ct) ?? Task.CompletedTask)
                .ConfigureAwait(false);
            SpryLogger.Instance.Info(Tag, $"PairingConfirm → {SafeShort(peerTtid)}… accepted={accepted}");
        }
        catch (Exception ex) when (!accepted)
        {
            SpryLogger.Instance.Error(Tag, $"PairingConfirm → {SafeShort(peerTtid)}… accepted=False not sent: {ex.Message}");
        }

        if (!accepted)
        {
            TTNetEventBus.Instance.Publish(new PairingFailedEvent(
                peerTtid, session.PeerName, "USER_REJECTED"));
            CleanupSession(peerTtid);
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // HandlePairingConfirmAsync (Responder)
    // ─────────────────────────────────────────────────────────────────────

    private async Task HandlePairingConfirmAsync(
        string srcTtid, string rawJson, CancellationToken ct)
    {
        if (!_sessions.TryGetValue(srcTtid, out var session) ||
            session.IsInitiator ||
            session.State != PairingSessionState.RespondingPin)
        {
            SpryLogger.Warning(Tag, $"Unexpected PairingConfirm from {SafeShort(srcTtid)}…");
            return;
        }

        PairingConfirmBody body;
        try { body = ExtractBody<PairingConfirmBody>(rawJson); }
        catch
        {
            return;
        }
        if (body == null) return;

        if (!body.Confirmed)
        {
            SpryLogger.Instance.Info(Tag, $"Initiator rejected pairing: {body.RejectCode}");
            TTNetEventBus.Instance.Publish(new PairingFailedEvent(
                srcTtid, session.PeerName, body.RejectCode ?? "REJECTED"));
            CleanupSession(srcTtid);
            return;
        }

        // The local user's answer to the prompt is needed too, within the initiator's wait for the
        // complete: a reject, or no answer by then, refuses the peer.
        if (session.UserConfirmTcs != null)
        {
            bool approved;
            try { approved = await session.UserConfirmTcs.Task.WaitAsync(T_WAIT_COMPLETE).ConfigureAwait(false); }
            catch (TimeoutException) { approved = false; }
            if (!approved)
            {
                await SendRejectAsync(srcTtid, "USER_REJECTED", CancellationToken.None).ConfigureAwait(false);
                TTNetEventBus.Instance.Publish(new PairingFailedEvent(srcTtid, session.PeerName, "USER_REJECTED"));
                CleanupSession(srcTtid);
                return;
            }
            ct = CancellationToken.None; // the router's per-message timeout may have run out while the user answered
        }

        if (session.SessionKey == null)
        {
            SpryLogger.Instance.Error(Tag, $"HandlePairingConfirm: SessionKey is null for {SafeShort(srcTtid)}… — abort.");
            CleanupSession(srcTtid);
            return;
        }

        await TTPairingTokenStore.Instance.SaveAsync(
            srcTtid, session.SessionKey, ct).ConfigureAwait(false);
        await TTPeerRegistry.Instance.TransitionStateAsync(
            srcTtid, TTNodeState.Paired, "pairing complete", ct).ConfigureAwait(false);

        var completeMsg = BuildMessage<object>(TTNetMessageType.PairingComplete, srcTtid, new { });
        await (SendAsync?.Invoke(srcTtid, completeMsg, ct) ?? Task.CompletedTask)
            .ConfigureAwait(false);

        SpryLogger.Instance.Info(Tag, $"Pairing complete (Responder) with {SafeShort(srcTtid)}…");
        TTNetEventBus.Instance.Publish(new PairingCompletedEvent(
            srcTtid, session.PeerName, session.IsAutoTrust));
        CleanupSession(srcTtid);
    }

    // ─────────────────────────────────────────────────────────────────────
    // HandlePairingCompleteAsync (Initiator)
    // ─────────────────────────────────────────────────────────────────────

    private async Task HandlePairingCompleteAsync(
        string srcTtid, string rawJson, CancellationToken ct)
    {
        if (!_sessions.TryGetValue(srcTtid, out var session) ||
            !session.IsInitiator ||
            session.State != PairingSessionState.WaitingForComplete)
            return;

        if (session.SessionKey == null)
        {
            SpryLogger.Instance.Error(Tag, $"HandlePairingComplete: SessionKey is null for {SafeShort(srcTtid)}… — abort.");
            CleanupSession(srcTtid);
            return;
        }

        await TTPairingTokenStore.Instance.SaveAsync(
            srcTtid, session.SessionKey, ct).ConfigureAwait(false);
        await TTPeerRegistry.Instance.TransitionStateAsync(
            srcTtid, TTNodeState.Paired, "pairing complete", ct).ConfigureAwait(false);

        SpryLogger.Instance.Info(Tag, $"Pairing complete (Initiator) with {SafeShort(srcTtid)}…");
        TTNetEventBus.Instance.Publish(new PairingCompletedEvent(
            srcTtid, session.PeerName, session.IsAutoTrust));
        CleanupSession(srcTtid);
    }

    // ─────────────────────────────────────────────────────────────────────
    // Reject handler
    // ─────────────────────────────────────────────────────────────────────

    private void HandlePairingReject(string srcTtid, string rawJson)
    {
        if (!_sessions.TryGetValue(srcTtid, out var session)) return;
        SpryLogger.Instance.Info(Tag, $"PairingReject from {SafeShort(srcTtid)}…");
        TTNetEventBus.Instance.Publish(new PairingFailedEvent(
            srcTtid, session.PeerName, "REMOTE_REJECTED"));
        CleanupSession(srcTtid);
    }

    private async Task SendRejectAsync(string peerTtid, string code, CancellationToken ct)
    {
        var msg = BuildMessage(TTNetMessageType.PairingReject, peerTtid,
            new PairingRejectBody { RejectCode = code });
        await (SendAsync?.Invoke(peerTtid, msg, ct) ?? Task.CompletedTask)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Arms the step's timeout: if it fires while the session is still the peer's current one, the pairing
    /// fails as the other failure paths do. A session already cleaned up or replaced is left alone.
    /// </summary>
    private void ArmTimeout(PairingSession session, TimeSpan after)
    {
        session.Timeout.Token.Register(() =>
        {
            if (!_sessions.TryGetValue(session.PeerTtid, out var current) || current != session) return;
            SpryLogger.Warning(Tag, $"Pairing with {SafeShort(session.PeerTtid)}… timed out ({session.State}).");
            TTNetEventBus.Instance.Publish(new PairingFailedEvent(session.PeerTtid, session.PeerName, "TIMEOUT"));
            CleanupSession(session.PeerTtid);
        });
        session.Timeout.CancelAfter(after);
    }

    private void CleanupSession(string peerTtid)
    {
        if (_sessions.TryRemove(peerTtid, out var session))
            session.Dispose();
        // A pairing that ended without success hands the peer back to Discovered (a paired one is past Pairing).
        if (TTPeerRegistry.Instance.GetByTtid(peerTtid)?.State == TTNodeState.Pairing)
            _ = TTPeerRegistry.Instance.TransitionStateAsync(peerTtid, TTNodeState.Discovered, "pairing ended");
    }

    private static string GenerateNonce()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes);
    }

    // ── HMAC for PIN Verification (PROTECT AGAINST MITM) ──────────────
    // HMAC binding: HMAC(sessionKey, senderTtid + "|" + receiverTtid)
    // senderTtid = Responder (node gửi PairingPin)
    // receiverTtid = Initiator
    // Nếu attacker KHÔNG có sessionKey → không thể tự sinh HMAC hợp lệ.
    private static string ComputePinVerifyHmac(byte[] sessionKey, string senderTtid, string receiverTtid)
    {
        var inputBytes = Encoding.UTF8.GetBytes($"brinotro-pin-verify|{senderTtid}|{receiverTtid}");
        using var hmacAlg = new HMACSHA256(sessionKey);
        var hmacBytes = hmacAlg.ComputeHash(inputBytes);
        return Convert.ToBase64String(hmacBytes);
    }

    // ─────────────────────────────────────────────────────────────────────
    // Helpers
    // ─────────────────────────────────────────────────────────────────────

    private static T? ExtractBody<T>(string rawJson) where T : class
    {
        using var doc = JsonDocument.Parse(rawJson);
        if (!doc.RootElement.TryGetProperty("body", out var bodyEl)) return null;
        return JsonSerializer.Deserialize<T>(bodyEl.GetRawText(), JsonOpts);
    }

    private string BuildMessage<T>(TTNetMessageType type, string dstTtid, T body) where T : class
    {
        var env = new
        {
            v   = 1,
            type = (int)type,
            msgId = Guid.NewGuid().ToString("N")[..12],
            srcTtid = _localTtid,
            dstTtid,
            ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            body,
        };
        return JsonSerializer.Serialize(env, JsonOpts);
    }

    // ── Private body types ────────────────────────────────────────────────
    private sealed class PairingRequestBody
    {
        [JsonPropertyName("initiatorTtid")] public string InitiatorTtid { get; set; } = "";
        [JsonPropertyName("initiatorName")] public string InitiatorName { get; set; } = "";
        [JsonPropertyName("pubKeyBase64")]  public string PubKeyBase64  { get; set; } = "";
        [JsonPropertyName("nonce")]         public string Nonce         { get; set; } = "";
        [JsonPropertyName("autoTrust")]     public bool AutoTrust     { get; set; }
    }
    private sealed class PairingPinBody
    {
        [JsonPropertyName("responderTtid")] public string ResponderTtid { get; set; } = "";
        [JsonPropertyName("pubKeyBase64")]  public string PubKeyBase64  { get; set; } = "";
        [JsonPropertyName("nonce")]         public string Nonce         { get; set; } = "";
        [JsonPropertyName("pinHash")]       public string PinHash       { get; set; } = "";
        // ⚠ QUAN TRỌNG (#2): PinHash là HMAC để VERIFY, KHÔNG PHẢI Pin plain.
        // Initiator tự verify PinHash. Nếu mismatch → MITM attempt → fail.
        [JsonPropertyName("autoTrust")]     public bool AutoTrust     { get; set; }
    }
    private sealed class PairingConfirmBody
    {
        [JsonPropertyName("confirmed")]  public bool    Confirmed  { get; set; }
        [JsonPropertyName("rejectCode")] public string? RejectCode { get; set; }
    }
    private sealed class PairingRejectBody
    {
        [JsonPropertyName("rejectCode")] public string RejectCode { get; set; } = "";
    }
}
