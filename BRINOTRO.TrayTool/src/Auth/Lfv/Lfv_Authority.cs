/*
 * Coordinates offline authorization by combining key state, a signed block chain, a device
 * fingerprint and a time anchor into one cached LfvAuthResult. InitializeAsync derives and stores
 * keys, writes the genesis block and time anchor, optionally binds a CDKey HMAC, and then
 * verifies. InvalidateCacheAsync appends an anchor block to an existing chain. VerifyAsync
 * serializes checks through a one-slot semaphore and runs RunVerifyInternal on the thread pool. It
 * stores the result in a volatile field that GetLastResult and GetDiagnostics read and RevokeAsync
 * overwrites, none of them taking the lock.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth.Lfv
{
    /// <summary>
    /// 轻量授权证明（LFV）主协调器。
    /// 单例，线程安全，验证串行执行并缓存最近一次结果。
    /// </summary>
    public sealed class LfvAuthority
    {
        public static readonly LfvAuthority Instance = new LfvAuthority();

        // ── 置信度阈值 ──
        private const double FpThresholdPass  = 0.75;
        /// <summary>
        /// Similarity at or above 0.75 passes, 0.60 up to below 0.75 is drift, and below 0.60 is a
        /// mismatch. For example, 0.70 gives LfvDeviceDrift and 0.55 gives LfvDeviceMismatch.
        /// </summary>
        private const double FpThresholdDrift = 0.60;
        /// <summary>
        /// For non-Promo editions, 7 or fewer remaining grace days turns an otherwise passing
        /// result into LfvWarning.
        /// </summary>
        private const int    GraceWarnDays    = 7;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. With Frequency 10,000,000 and a timestamp of
        /// 25,000,000 the result is 2500. Unlike UtcNow, it is unaffected by wall-clock changes.
        /// </summary>
        private static long GetMonoMs()
            => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

        /// <summary>
        /// Volatile so readers outside _verifyLock see the latest assigned result reference.
        /// </summary>
        private volatile LfvAuthResult _lastResult = LfvAuthResult.Unknown;
        private readonly SemaphoreSlim _verifyLock = new(1, 1);

        private LfvAuthority() { }

        /// <summary>获取最近一次验证结果（不触发验证）。</summary>
        public LfvAuthResult GetLastResult() => _lastResult;

        /// <summary>实时快速验证（只读，不写链）。锁等待超 10s 返回上次缓存。</summary>
        public async Task<LfvAuthResult> VerifyAsync(CancellationToken ct = default)
        {
            // A 10-second timeout returns the cached result without verifying. Cancellation while
            // waiting throws before the try block, so it reaches the caller and the lock is not
            // released.
            if (!await _verifyLock.WaitAsync(TimeSpan.FromSeconds(10), ct))
            {
                Logger.Warning("[LfvAuthority] VerifyAsync 等待锁超时，返回上次缓存结果", nameof(VerifyAsync));
                return _lastResult;
            }
            try
            {
                // The token only prevents the task from starting. Once RunVerifyInternal is
                // running it completes, and a cancellation caught below returns the old cache
                // without updating it.
                var result = await Task.Run(() => RunVerifyInternal(), ct);
                _lastResult = result;
                return result;
            }
            catch (OperationCanceledException) { return _lastResult; }
            catch (Exception ex)
            {
                Logger.Error("[LfvAuthority] VerifyAsync 未预期异常: " + ex.Message, nameof(VerifyAsync));
                // Unexpected exceptions are cached as LfvChainCorrupted so later GetLastResult
                // calls reflect the failure.
                var err = Fail(LfvAuthStatus.LfvChainCorrupted, "LFV_INTERNAL_ERROR");
                _lastResult = err;
                return err;
            }
            finally { _verifyLock.Release(); }
        }

        /// <summary>
        /// 刷新锚点并使设备指纹缓存失效。
        /// 追加锚点块，写入 edition + grace_days + 时间戳。
        /// </summary>
        public async Task InvalidateCacheAsync(byte editionCode, ushort graceConfigDays, long nvsTimestampMs = 0, CancellationToken ct = default)
        {
            await Task.Run(() =>
            {
                try
                {
                    // The bundle is disposed when the lambda exits. A missing key or an empty
                    // chain leaves everything unchanged.
                    using var bundle = LfvKeyManager.TryLoad();
                    if (bundle == null)
                    {
                        Logger.Debug("[LfvAuthority] InvalidateCache: 密钥不存在，跳过锚点更新", nameof(InvalidateCacheAsync));
                        return;
                    }
                    var latest = LfvChainStore.ReadLatest();
                    if (latest == null)
                    {
                        Logger.Debug("[LfvAuthority] InvalidateCache: 链为空，跳过锚点更新", nameof(InvalidateCacheAsync));
                        return;
                    }
                    var fp     = LfvDeviceFingerprint7D.Collect(forceRefresh: true);
                    // A positive caller-supplied timestamp wins. Zero or a negative value falls
                    // back to the current UTC time.
                    long ts    = nvsTimestampMs > 0 ? nvsTimestampMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // The new block is chained after latest and signed with KLfv. The time anchor
                    // is reset to the same ts, and the fingerprint cache is cleared last so the
                    // next verification collects fresh values.
                    LfvChainStore.AppendAnchorBlock(latest, fp, bundle.KLfv, ts, GetMonoMs(), editionCode, graceConfigDays);
                    LfvTimeAnchor.SetAnchor(ts);
                    LfvDeviceFingerprint7D.InvalidateCache();
                    Logger.Info($"[LfvAuthority] 锚点已刷新 edition={editionCode} grace={graceConfigDays}d", nameof(InvalidateCacheAsync));
                }
                catch (Exception ex)
                {
                    // Every failure is logged and swallowed, so callers cannot tell whether the
                    // anchor was refreshed.
                    Logger.Warning("[LfvAuthority] InvalidateCacheAsync 失败（非致命）: " + ex.Message, nameof(InvalidateCacheAsync));
                }
            }, ct);
        }

        /// <summary>首次初始化：写入创世块 + 存储密钥 + 可选 CDKey HMAC。</summary>
        public async Task InitializeAsync(LfvInitMaterials materials, string? cdKeyRaw = null, CancellationToken ct = default)
        {
            if (!materials.IsValid())
                throw new ArgumentException("LfvInitMaterials 字段不完整");

            await Task.Run(() =>
            {
                var seedKey   = Convert.FromBase64String(materials.SeedKeyBase64);
                var deviceSalt = Convert.FromBase64String(materials.DeviceSaltBase64);
                // Keys must be persisted before TryLoad. A null load right after persisting is
                // treated as a hard failure and thrown.
                LfvKeyManager.DeriveAndPersist(seedKey, deviceSalt);

                using var bundle = LfvKeyManager.TryLoad()
                                   ?? throw new CryptographicException("LFV 密钥持久化后无法加载");

                var fp = LfvDeviceFingerprint7D.Collect(forceRefresh: true);
                // The genesis block and the time anchor share materials.AnchorTimestamp, so
                // elapsed grace days count from that moment.
                LfvChainStore.WriteGenesisBlock(materials, fp, bundle.KLfv, materials.AnchorTimestamp, GetMonoMs());
                LfvTimeAnchor.SetAnchor(materials.AnchorTimestamp);

                if (!string.IsNullOrWhiteSpace(cdKeyRaw))
                {
                    // Normalize returns null for an unusable format. In that case no binding is
                    // stored and initialization still succeeds.
                    var normalized = LfvCdKeyVerifier.Normalize(cdKeyRaw);
                    if (normalized != null)
                    {
                        // Keyed by KLfv, so a stored binding only matches a CDKey hashed under the
                        // same derived key.
                        using var hmac32 = new HMACSHA256(bundle.KLfv);
                        var hmacVal = hmac32.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                        LfvCdKeyStore.SaveCdKeyHmac(hmacVal);
                        // The HMAC bytes are zeroed after saving so they do not linger in managed
                        // memory.
                        CryptographicOperations.ZeroMemory(hmacVal);
                        Logger.Info("[LfvAuthority] CDKey HMAC 绑定已存储", nameof(InitializeAsync));
                    }
                    else
                        Logger.Warning("[LfvAuthority] InitializeAsync: CDKey 格式无效，跳过 HMAC 存储", nameof(InitializeAsync));
                }

                Logger.Info($"[LfvAuthority] LFV 初始化完成 edition={materials.Edition} grace={materials.GraceConfigDays}d", nameof(InitializeAsync));
            }, ct);

            // The setup above runs without _verifyLock. This call then takes the lock and
            // refreshes the cached result from the new chain.
            await VerifyAsync(ct);
        }

        /// <summary>吊销授权（删密钥 + 返回 Revoked）。</summary>
        public Task RevokeAsync()
        {
            // Runs synchronously and sets the cache directly, so GetLastResult reports Revoked
            // immediately.
            LfvKeyManager.Revoke();
            var err = Fail(LfvAuthStatus.LfvRevoked, "LFV_REVOKED");
            _lastResult = err;
            return Task.CompletedTask;
        }

        /// <summary>独立 CDKey 验证（供 UI 层直接调用）。</summary>
        public Task<CdKeyVerifyResult> VerifyCdKeyAsync(string rawInput, CancellationToken ct = default)
            => LfvCdKeyVerifier.VerifyAsync(rawInput, ct);

        /// <summary>获取诊断快照（只读，不修改链）。</summary>
        public LfvDiagnosticsSnapshot GetDiagnostics()
        {
            var keyState = LfvKeyManager.ProbeCorrupted();
            var anchor   = LfvTimeAnchor.GetState();
            var chain    = LfvChainStore.ReadAll();
            var latest   = chain.LastOrDefault();
            var last     = _lastResult;
            bool hasCdHmac = LfvCdKeyStore.HasCdKeyHmac();
            CdKeyRateLimitState? rateLimit = null;
            try { rateLimit = LfvCdKeyStore.LoadRateLimit(); } catch { }

            // With an empty chain, LatestBlockSeq is 0 and LatestBlockTime is DateTime.MinValue.
            return new LfvDiagnosticsSnapshot(
                KeyState:             keyState,
                TotalBlocks:          chain.Count,
                LatestBlockSeq:       latest?.BlockSequence ?? 0,
                LatestBlockTime:      latest?.TimestampUtc ?? DateTime.MinValue,
                AnchorInitialized:    anchor.IsInitialized,
                LastVerifyStatus:     last.Status,
                LastVerifyScore:      last.ConfidenceScore,
                RemainingGraceDays:   last.RemainingGraceDays,
                LastVerifyAt:         last.EvaluatedAt,
                HasCdKeyBinding:      hasCdHmac,
                RateLimitState:       rateLimit);
        }

        // ── 内部验证流程 ──

        private LfvAuthResult RunVerifyInternal()
        {
            var sw = Stopwatch.StartNew();

            // 1. 吊销检查
            var keyState = LfvKeyManager.CheckState();
            // Key-state checks run before any chain or fingerprint work, so a revoked or missing
            // key fails fast.
            if (keyState == LfvKeyState.Revoked)
            {
                Logger.Info("[LfvAuthority] 验证失败: 已吊销", nameof(RunVerifyInternal));
                return Fail(LfvAuthStatus.LfvRevoked, "LFV_REVOKED");
            }
            if (keyState == LfvKeyState.Missing)
            {
                // 密钥缺失：首次安装或已重置
                Logger.Info("[LfvAuthority] 验证失败: 密钥不存在（首次安装或已重置）", nameof(RunVerifyInternal));
                return Fail(LfvAuthStatus.LfvKeyMissing, "LFV_KEY_MISSING");
            }
            if (keyState == LfvKeyState.Corrupted)
            {
                // DPAPI 解密失败
                Logger.Warning("[LfvAuthority] 验证失败: DPAPI 解密失败（账户迁移？）", nameof(RunVerifyInternal));
                // A corrupted key maps to the LfvKeyMissing status and is told apart from a
                // missing key only by its reason string.
                return Fail(LfvAuthStatus.LfvKeyMissing, "LFV_KEY_CORRUPTED");
            }

            // 2. 加载密钥
            using var bundle = LfvKeyManager.TryLoad();
            if (bundle == null)
            {
                Logger.Warning("[LfvAuthority] 验证失败: 密钥加载返回 null", nameof(RunVerifyInternal));
                return Fail(LfvAuthStatus.LfvKeyMissing, "LFV_KEY_LOAD_FAILED");
            }

            // 3. 验证最新块签名
            var latestBlock = LfvChainStore.ReadLatest();
            if (latestBlock == null)
            {
                Logger.Warning("[LfvAuthority] 验证失败: 证明链为空", nameof(RunVerifyInternal));
                return Fail(LfvAuthStatus.LfvChainCorrupted, "LFV_CHAIN_EMPTY");
            }
            // The signature is checked with the KLfv just loaded, so a chain written under another
            // key fails here.
            if (!LfvChainStore.VerifyLatestBlock(bundle.KLfv))
            {
                Logger.Warning("[LfvAuthority] 验证失败: 最新块签名校验失败", nameof(RunVerifyInternal));
                return Fail(LfvAuthStatus.LfvChainCorrupted, "LFV_CHAIN_CORRUPT");
            }

            // 4. 设备指纹
            var currentFp    = LfvDeviceFingerprint7D.Collect(forceRefresh: false);
            var savedDims    = LfvChainStore.LoadDimensionSnapshot();
            // With no saved dimension snapshot, similarity is taken as 1.0 and the device checks
            // pass.
            double similarity = savedDims is null
                                ? 1.0
                                : LfvDeviceFingerprint7D.ComputeSimilarity(currentFp.DimensionValues, savedDims);

            if (similarity < FpThresholdDrift)
            {
                Logger.Warning($"[LfvAuthority] 设备严重不匹配 similarity={similarity:F4}", nameof(RunVerifyInternal));
                return Fail(LfvAuthStatus.LfvDeviceMismatch, $"LFV_DEVICE_MISMATCH (similarity={similarity:F4})");
            }
            if (similarity < FpThresholdPass)
            {
                Logger.Warning($"[LfvAuthority] 设备漂移 similarity={similarity:F4}（需联网重绑定）", nameof(RunVerifyInternal));
                // The with-expression copies the failure result but flags it as needing a network
                // sync.
                return Fail(LfvAuthStatus.LfvDeviceDrift, $"LFV_DEVICE_DRIFT (similarity={similarity:F4})") with { RequiresNetworkSync = true };
            }

            // 5. 时间锚点
            var anchorState = LfvTimeAnchor.GetState();
            if (!anchorState.IsInitialized)
            {
                Logger.Warning("[LfvAuthority] 时间锚点未初始化，无法计算宽限期", nameof(RunVerifyInternal));
                return Fail(LfvAuthStatus.LfvKeyMissing, "LFV_ANCHOR_MISSING");
            }
            var timeEval   = LfvTimeAnchor.Evaluate();
            var edition    = (LfvEdition)latestBlock.EditionCode;
            var graceTotal = (int)latestBlock.GraceConfigDays;

            // 6. 计算剩余宽限天数
            int remainingGrace;
            // An Unknown edition gets -1, which skips the expiry check below but still falls under
            // the warning rule. Otherwise, with 30 grace days and 25.7 elapsed days, the cast
            // truncates to 25 and leaves 5, which gives LfvWarning. With 31 elapsed days, Math.Max
            // clamps -1 to 0, which expires.
            if (edition == LfvEdition.Unknown)
                remainingGrace = -1;
            else
            {
                int elapsed = (int)timeEval.ElapsedDays;
                remainingGrace = Math.Max(0, graceTotal - elapsed);
            }

            bool isPromo = edition == LfvEdition.Promo;
            // Promo editions never expire here, whatever their remaining grace.
            if (!isPromo && remainingGrace == 0)
            {
                Logger.Warning("[LfvAuthority] 宽限期已耗尽", nameof(RunVerifyInternal));
                return Fail(LfvAuthStatus.LfvExpired, "LFV_GRACE_EXPIRED") with { RemainingGraceDays = 0 };
            }

            var status = (!isPromo && remainingGrace <= GraceWarnDays)
                ? LfvAuthStatus.LfvWarning : LfvAuthStatus.LfvActive;

            // 置信度计算
            double confidence = 1.0;
            // Example: similarity 0.8 gives 1.0, a time factor of 0.9 gives 0.9, and 2 blocks give
            // 0.92, for 0.828. Promo then gives 0.7866.
            confidence *= similarity >= FpThresholdPass ? 1.0
                          : similarity / FpThresholdPass;
            confidence *= timeEval.ConfidenceFactor;
            int blockCount = LfvChainStore.ReadAll().Count;
            // 1 block gives 0.85, 2 to 3 blocks give 0.92, 4 to 10 give 0.97, and more than 10
            // give 1.00. A count of 0 would also fall to 0.92.
            confidence *= blockCount > 10 ? 1.00
                          : blockCount > 3 ? 0.97
                          : blockCount == 1 ? 0.85
                          : 0.92;
            if (isPromo) confidence *= 0.95;
            // The product is rounded to 4 decimals and then clamped to the range [0, 1].
            confidence = Math.Clamp(Math.Round(confidence, 4), 0, 1);

            sw.Stop();
            Logger.Info($"[LfvAuthority] 验证完成 status={status} confidence={confidence:F4} " +
                        $"grace={remainingGrace}d elapsed={sw.ElapsedMilliseconds}ms",
                        nameof(RunVerifyInternal));

            // A sync is requested when the status is a warning or the time anchor detected
            // monotonic-clock drift.
            return new LfvAuthResult(
                Status:            status,
                ConfidenceScore:   confidence,
                RemainingGraceDays: remainingGrace,
                RequiresNetworkSync: status == LfvAuthStatus.LfvWarning || timeEval.MonoDriftDetected,
                FailureReason:     null,
                EvaluatedAt:       DateTime.UtcNow);
        }

        /// <summary>
        /// Every failure carries confidence 0, remaining grace 0 and no sync request unless a
        /// with-expression overrides them.
        /// </summary>
        private static LfvAuthResult Fail(LfvAuthStatus status, string reason)
            => new(status, 0.0, 0, false, reason, DateTime.UtcNow);
    }

    /// <summary>诊断快照记录（类型独立，供诊断 UI 绑定）。</summary>
    public sealed record LfvDiagnosticsSnapshot(
        LfvKeyState         KeyState,
        int                 TotalBlocks,
        uint                LatestBlockSeq,
        DateTime            LatestBlockTime,
        bool                AnchorInitialized,
        LfvAuthStatus       LastVerifyStatus,
        double              LastVerifyScore,
        int                 RemainingGraceDays,
        DateTime            LastVerifyAt,
        bool                HasCdKeyBinding,
        CdKeyRateLimitState? RateLimitState);
}
