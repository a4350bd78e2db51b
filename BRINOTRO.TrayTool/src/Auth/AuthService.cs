/*
 * A single shared instance holds the licence state (status, saved entry, device slots, grace days,
 * last error) and moves it between NotActivated, Valid, SoftWarning, Frozen and Offline.
 * InitializeAsync loads the encrypted entry from LicenseStore and checks the token locally. It
 * then shows Valid optimistically, runs VerifyOnlineAsync in the background and starts a loop that
 * repeats that check every four hours. ActivateAsync runs one call at a time behind a semaphore:
 * it sends a code with the fingerprint HMAC, saves the returned token and may seed LFV in the
 * background. VerifyOnlineAsync maps the server status to a LicenseStatus and falls back to
 * LfvAuthority's local verdict when the server gives no response or throws; status changes go
 * through SetStatus, and the callers of NotifyUnity push a snapshot over IPC.
 */
using System.Text.Json;
using BRINOTRO.TrayTool.Auth.Lfv;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// 授权管理器（核心服务）
/// <para>
/// 职责：统一管理许可证生命周期 —— 启动时恢复会话、周期验证、
/// 激活码激活、QR 登录、设备管理、冻结/离线态处理。
/// </para>
/// <para>
/// 状态变更通过 IPC 推送 UI 层刷新。
/// </para>
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// Created eagerly; the private constructor keeps it the only instance, so all callers share
    /// the same status, semaphore and periodic-check token source.
    /// </summary>
    public static readonly AuthService Instance = new();
    private readonly AuthClient _client = new(null);
    /// <summary>
    /// Allows one activation at a time; a second caller waits up to 30 seconds and then gets BUSY.
    /// </summary>
    private readonly SemaphoreSlim _activateLock = new(1, 1);
    /// <summary>
    /// Replaced on every StartPeriodicCheck call, and StopPeriodicCheck cancels only the source
    /// stored here.
    /// </summary>
    private CancellationTokenSource? _periodicCts;

    private AuthService()
    {
    }

    /// <summary>当前授权状态</summary>
    public LicenseStatus Status { get; private set; } = LicenseStatus.NotActivated;

    /// <summary>当前已保存的许可证条目</summary>
    public LicenseEntry? CurrentLicense { get; private set; }

    /// <summary>当前设备槽位信息</summary>
    public DeviceSlots? DeviceSlots { get; private set; }

    /// <summary>冻结/离线状态的宽限期剩余天数</summary>
    public int? GraceDaysRemaining { get; private set; }

    /// <summary>最近一次验证/激活的错误信息（UI 层消费）</summary>
    public string? LastErrorCode { get; private set; }

    /// <summary>最近一次验证/激活的中文提示</summary>
    public string? LastErrorMsg { get; private set; }

    /// <summary>最近一次 LFV 同步认证结果</summary>
    public LfvAuthResult? LfvResult => LfvAuthority.Instance.GetLastResult();

    /// <summary>状态变更事件</summary>
    public event Action<LicenseStatus>? StatusChanged;

    // ═══════════════════════════════════════════
    // 启动初始化
    // ═══════════════════════════════════════════

    /// <summary>
    /// 应用启动时调用：加载本地许可证 → 本地验签 → 后台联网校验
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // 1. 加载本地 Token
        CurrentLicense = LicenseStore.Load();

        // Load returns null for a missing file, a decryption or parse failure, or a blank token,
        // so all of these end as NotActivated with no online check and no periodic loop.
        if (CurrentLicense is null)
        {
            SetStatus(LicenseStatus.NotActivated);
            return;
        }

        // 2. 本地验签（离线优先 — 让用户先看到立即状态）
        var localResult = LicenseVerifier.Verify(CurrentLicense.Token, false);

        // SIGNATURE_INVALID falls through to the optimistic Valid status and the online check, as
        // does every other error except TOKEN_EXPIRED, which is only logged first.
        if (!localResult.IsValid && localResult.Error != "SIGNATURE_INVALID")
        {
            // 非签名错误 → 记录但不阻断
            Logger.Warning($"[AuthService] 本地 Token 验证失败: {localResult.Error}", nameof(InitializeAsync));
            // Token 本地确认过期 → 标记冻结
            if (localResult.Error == "TOKEN_EXPIRED")
            {
                // An expired token returns early, so neither the background verification nor the
                // periodic loop is started. SetStatus raises StatusChanged before LastErrorCode is
                // assigned on the next line.
                SetStatus(LicenseStatus.Frozen);
                LastErrorCode = "LICENSE_EXPIRED";
                return;
            }
        }

        // 3. 收集指纹
        var fp = await DeviceFingerprint.CollectAsync();

        // 4. 先标记为基于本地验证的状态（乐观展示）
        SetStatus(LicenseStatus.Valid);

        // 5. 后台联网校验
        _ = Task.Run(async () =>
        {
            // 后台拉取最新公钥（不等待完成）
            _ = LicenseVerifier.FetchAndUpdatePublicKeyAsync(
                    $"{ConfigurationManager.Instance.Current.Auth.ResolvedBackendUrl}/.well-known/jwks.json", ct)
                .ContinueWith(t =>
                {
                    // The continuation runs only when the fetch ran to completion, so a faulted or
                    // cancelled fetch logs nothing; a false result is logged at debug level.
                    if (!t.Result)
                        Logger.Debug("[AuthService] JWKS 更新失败（非致命）", nameof(InitializeAsync));
                }, ct, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);

            // Runs on a thread-pool task that InitializeAsync does not await, so Status can change
            // from Valid after InitializeAsync has returned.
            await VerifyOnlineAsync(CurrentLicense.Token, fp.FpHmac, ct);
        }, ct);

        // 6. 启动周期验证 Timer（每 4h）
        StartPeriodicCheck();
    }

    // ═══════════════════════════════════════════
    // 激活激活码
    // ═══════════════════════════════════════════

    /// <summary>
    /// 使用激活码激活设备（免费版 K21 或商业版 CDKEY）
    /// </summary>
    /// <returns>成功时返回 (true, null, null)，失败返回 (false, errorCode, message)</returns>
    public async Task<(bool Success, string? Code, string? Message)> ActivateAsync(
        string cdkey, string? deviceName, CancellationToken ct = default)
    {
        // The wait gives up after 30 seconds and returns BUSY; if ct is cancelled during the wait,
        // WaitAsync throws instead of returning false.
        if (!await _activateLock.WaitAsync(TimeSpan.FromSeconds(30), ct))
            return (false, "BUSY", "正在进行中，请稍候");

        // The BUSY return comes before this try, so the finally releases the semaphore only on
        // paths that acquired it.
        try
        {
            var fp = await DeviceFingerprint.CollectAsync();

            var result = await _client.ActivateAsync(cdkey, fp.FpHmac, deviceName, fp.OsInfo, fp.IsVm,
                "2.1.5.0", ct);

            // A null result means no response from the server; unlike a server-side failure,
            // LastErrorCode and LastErrorMsg are left unchanged.
            if (result is null)
                return (false, "NETWORK_ERROR", "网络连接失败，请检查网络后重试");

            if (!result.Success)
            {
                LastErrorCode = result.Code;
                LastErrorMsg = result.Message;
                return (false, result.Code, result.Message);
            }

            // 保存许可证到本地
            var entry = new LicenseEntry(
                Token: result.LicenseToken,
                Edition: result.Edition,
                CharacterId: result.CharacterId,
                DeviceFpHash: fp.FpHmac,
                SavedAt: DateTime.UtcNow
            );

            // Save rethrows on failure, so the exception leaves this method before CurrentLicense,
            // DeviceSlots or Status change, and the finally still releases the lock.
            LicenseStore.Save(entry);
            CurrentLicense = entry;
            DeviceSlots = result.DeviceSlots;

            // The server's IsSoftWarning flag selects SoftWarning, which NotifyUnity reports as
            // DEVICE_EXCEEDED.
            SetStatus(result.IsSoftWarning
                ? LicenseStatus.SoftWarning
                : LicenseStatus.Valid);

            NotifyUnity();

            // 联网成功 → 后台初始化 LFV 锚点
            if (result.LfvMaterials is { } lfv && lfv.IsValid())
            {
                var cd = cdkey;
                // Started without awaiting: activation reports success before LFV setup finishes,
                // and an LFV failure is only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await LfvAuthority.Instance.InitializeAsync(lfv, cd, ct);
                        Logger.Info("[AuthService] LFV 初始化完成", nameof(ActivateAsync));
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"[AuthService] LFV 初始化失败（非致命）: {ex.Message}",
                            nameof(ActivateAsync));
                    }
                }, ct);
            }

            return (true, null, null);
        }
        finally
        {
            _activateLock.Release();
        }
    }

    // ═══════════════════════════════════════════
    // 联网验证
    // ═══════════════════════════════════════════

    /// <summary>
    /// 用指定 Token + 指纹执行联网验证，根据结果更新状态。
    /// <para>服务不可达或异常 → LFV 本机验证降级；冻结 → 推送冻结状态</para>
    /// </summary>
    private async Task VerifyOnlineAsync(string token, string fpHmac, CancellationToken ct)
    {
        try
        {
            // A null response is treated as "server unreachable" and handed to the LFV fallback
            // below.
            var resp = await _client.CheckLicenseStatusAsync(token, fpHmac, ct);

            if (resp is null)
            {
                // NVS 不可达 → LFV 降级离线态
                Logger.Info("[AuthService] NVS 不可达，启动 LFV 本机验证...", nameof(VerifyOnlineAsync));
                var lfvResult = await LfvAuthority.Instance.VerifyAsync(ct);
                ApplyLfvFallback(lfvResult);
                return;
            }

            // Both fields are overwritten from the response on every successful call, even when
            // the response carries null.
            GraceDaysRemaining = resp.GraceDaysRemaining;
            DeviceSlots = resp.DeviceSlots;

            // Any status string other than the three known values, including null, is treated as
            // Frozen.
            var newStatus = resp.Status switch
            {
                "ok" => LicenseStatus.Valid,
                "soft_warning" => LicenseStatus.SoftWarning,
                "frozen" => LicenseStatus.Frozen,
                _ => LicenseStatus.Frozen
            };

            // Error fields are written only for Frozen; for Valid or SoftWarning they keep
            // whatever an earlier call stored.
            if (newStatus == LicenseStatus.Frozen)
            {
                LastErrorCode = resp.Code;
                LastErrorMsg = resp.Message;
            }

            SetStatus(newStatus);
            NotifyUnity();

            // [LFV 锚点刷新] 联网成功后刷新 LFV 缓存
            if (newStatus != LicenseStatus.Frozen)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Edition maps to a code and the code to a grace value passed on; for
                        // example "pro" gives 2 and 60, "standard" gives 1 and 30, and "promo",
                        // any unknown edition or no licence gives 0 and 0.
                        var edition = CurrentLicense?.Edition ?? "promo";
                        byte editionCode = edition switch
                        {
                            "standard" => 1,
                            "pro" => 2,
                            "enterprise" => 3,
                            _ => 0
                        };
                        ushort gracePeriod = editionCode switch
                        {
                            0 => 0,
                            1 => 30,
                            2 => 60,
                            3 => 90,
                            _ => 30
                        };
                        await LfvAuthority.Instance.InvalidateCacheAsync(editionCode, gracePeriod, 0, ct);
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug($"[AuthService] LFV 锚点刷新失败（非致命）: {ex.Message}",
                            nameof(VerifyOnlineAsync));
                    }
                }, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // 正常取消
        }
        catch (Exception ex)
        {
            // 任意异常 → LFV 降级
            Console.Error.WriteLine($"[AuthService] 联网验证失败: {ex.Message}");
            // If the LFV check itself throws, the status becomes Offline without a NotifyUnity
            // push.
            try
            {
                var lfvResult = await LfvAuthority.Instance.VerifyAsync(ct);
                ApplyLfvFallback(lfvResult);
            }
            catch
            {
                SetStatus(LicenseStatus.Offline);
            }
        }
    }

    /// <summary>
    /// 应用 LFV 降级结果到 AuthService 状态
    /// </summary>
    private void ApplyLfvFallback(LfvAuthResult lfv)
    {
        // Logs the LFV verdict before it is applied; the three branches below are checked in
        // order, so IsAuthorized wins over IsHardFailure.
        Logger.Info($"[AuthService] LFV 判定 status={lfv.Status} confidence={lfv.ConfidenceScore:F4} grace={lfv.RemainingGraceDays}d",
            nameof(ApplyLfvFallback));

        if (lfv.IsAuthorized)
        {
            // Grace days at or above 99999 are stored as null, which NotifyUnity then sends as -1.
            GraceDaysRemaining = lfv.RemainingGraceDays < 99999 ? lfv.RemainingGraceDays : null;
            SetStatus(LicenseStatus.Offline);
            NotifyUnity();
        }
        else if (lfv.IsHardFailure)
        {
            // A hard failure freezes the licence with the LFV reason as the code and clears the
            // message, so no earlier server text is shown with it.
            LastErrorCode = lfv.FailureReason;
            LastErrorMsg = null;
            SetStatus(LicenseStatus.Frozen);
            NotifyUnity();
        }
        else
        {
            // Neither authorized nor a hard failure: Offline, with GraceDaysRemaining left at its
            // previous value.
            SetStatus(LicenseStatus.Offline);
            NotifyUnity();
        }
    }

    // ═══════════════════════════════════════════
    // 周期验证
    // ═══════════════════════════════════════════

    /// <summary>
    /// 后台静默验证（每 4 小时一次），不阻塞 UI 线程
    /// </summary>
    private void StartPeriodicCheck()
    {
        _periodicCts = new CancellationTokenSource();
        var ct = _periodicCts.Token;

        // The loop waits before each check, so the first periodic verification happens four hours
        // after start; cancelling the token makes Task.Delay throw, which ends the task.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromHours(4), ct);
                // CurrentLicense is read again each round, so a licence saved by a later
                // activation is picked up on the next tick.
                if (CurrentLicense is not null)
                {
                    var fp = await DeviceFingerprint.CollectAsync();
                    await VerifyOnlineAsync(CurrentLicense.Token, fp.FpHmac, ct);
                }
            }
        }, ct);
    }

    /// <summary>停止周期验证</summary>
    public void StopPeriodicCheck() => _periodicCts?.Cancel();

    // ═══════════════════════════════════════════
    // IPC 推送 → Unity 层
    // ═══════════════════════════════════════════

    /// <summary>将当前授权状态推送给 Unity 前端</summary>
    private void NotifyUnity()
    {
        try
        {
            // Defaults when data is missing: edition "promo", 0 of 2 slots, grace -1. Valid and
            // Offline both report LICENSE_VALID, and Frozen reports LastErrorCode when one is set.
            var payload = new
            {
                type = Status switch
                {
                    LicenseStatus.Valid => "LICENSE_VALID",
                    LicenseStatus.SoftWarning => "DEVICE_EXCEEDED",
                    LicenseStatus.Frozen => LastErrorCode ?? "LICENSE_FROZEN",
                    LicenseStatus.NotActivated => "LICENSE_NOT_FOUND",
                    LicenseStatus.Offline => "LICENSE_VALID",
                    _ => "LICENSE_VALID"
                },
                edition = CurrentLicense?.Edition ?? "promo",
                slotUsed = DeviceSlots?.Used ?? 0,
                slotLimit = DeviceSlots?.Limit ?? 2,
                graceDays = GraceDaysRemaining ?? -1,
                isSoftWarning = Status == LicenseStatus.SoftWarning,
                upgradeUrl = $"{ConfigurationManager.Instance.Current.Auth.ResolvedAuthSiteUrl}/dashboard/devices",
                errorMessage = LastErrorMsg  // 中文错误消息
            };

            // Any exception from building or sending is caught and written to stderr, so a failed
            // push never reaches the callers.
            IPC.IpcClient.Instance.Send("license_status", payload);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[AuthService] NotifyUnity 失败: {ex.Message}");
        }
    }

    /// <summary>更新状态并触发事件</summary>
    private void SetStatus(LicenseStatus status)
    {
        // There is no equality check, so StatusChanged fires even when the status is unchanged.
        Status = status;
        StatusChanged?.Invoke(status);
    }

    // ═══════════════════════════════════════════
    // QR 会话中继
    // ═══════════════════════════════════════════

    /// <summary>
    /// 代理 QR 会话创建（透传 HMAC 指纹到授权服务）
    /// </summary>
    public Task<QrCreateResponse?> CreateQrSessionAsync(string? fpHmac, CancellationToken ct = default)
        => _client.CreateQrSessionAsync(fpHmac, ct);

    /// <summary>轮询 QR 扫码状态</summary>
    public Task<QrStatusResponse?> PollQrStatusAsync(string token, CancellationToken ct = default)
        => _client.PollQrStatusAsync(token, ct);

    /// <summary>确认状态后拉取令牌</summary>
    public Task<QrStatusResponse?> FetchConfirmedTokenAsync(string token, CancellationToken ct = default)
        => _client.FetchConfirmedTokenAsync(token, ct);

    // ═══════════════════════════════════════════
    // 设备管理
    // ═══════════════════════════════════════════

    /// <summary>获取绑定设备列表</summary>
    public Task<List<DeviceInfo>?> ListDevicesAsync(CancellationToken ct = default)
        => _client.ListDevicesAsync(ct);

    /// <summary>解绑指定设备</summary>
    public Task<bool> UnbindDeviceAsync(string regId, CancellationToken ct = default)
        => _client.UnbindDeviceAsync(regId, ct);

    /// <summary>加载设备列表（带异常捕获的便捷包装）</summary>
    public async Task<List<DeviceInfo>> LoadDevicesAsync(CancellationToken ct = default)
    {
        try
        {
            // Both a null result and an exception become an empty list, whereas ListDevicesAsync
            // passes null and exceptions through.
            return await _client.ListDevicesAsync(ct) ?? new List<DeviceInfo>();
        }
        catch
        {
            return new List<DeviceInfo>();
        }
    }

    /// <summary>手动触发一次完整验证刷新，依次更新所有状态字段并推送 UI</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Without a saved licence nothing is checked or pushed; a fingerprint-collection exception
        // is logged here, while VerifyOnlineAsync handles its own failures.
        if (CurrentLicense == null) return;
        try
        {
            var fp = await DeviceFingerprint.CollectAsync();
            await VerifyOnlineAsync(CurrentLicense.Token, fp.FpHmac, ct);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[AuthService] 手动刷新失败: {ex.Message}", nameof(RefreshAsync));
        }
    }
}
