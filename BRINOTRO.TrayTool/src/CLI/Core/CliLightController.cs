/*
 * Keeps the single current state of the three CLI indicator lamps and tells subscribers each time
 * it changes. Every lifecycle call builds a full snapshot and passes it to Set, which bumps the
 * epoch, cancels any pending falloff timer, swaps the state under _lock and raises LightChanged
 * after the lock is released. Terminal events (gate denied, completed, early rejection, dialogue
 * fallback) then start a one-shot timer that remembers the epoch it was scheduled in. FallToIdle
 * drops the lamps to idle only if no newer event has moved the epoch since. The standby flag is
 * saved on every call but only repaints while idle; it is read again when a timer falls to idle.
 */
using System;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Core
{
    /// <summary>
    /// CLI 指示灯控制器：单一状态机，灯状态只由生命周期事件驱动。
    /// standby/running/result/falloff 全部收口在本类里：
    ///
    ///   SetWtStandby(on)                     → 仅当当前是"空闲态"时刷新待机灯位，不抢运行态。
    ///   OnReceived(src)                      → 收到命令（蓝 · 闪）
    ///   OnGate(src, needsConfirm)            → 门控（需确认：金 · 闪；否则绿 · 常亮）
    ///   OnGateDenied(src)                    → 门控拒绝（红 · 闪后 1500ms 待机）
    ///   OnExecuting(src)                     → 执行中（绿 · 第 3 灯呼吸）
    ///   OnStep(src,done,total)               → 节点粒度（更新进度）
    ///   OnCompleted(src,success)             → 完成（成功绿 · 600ms 待机；失败红 · 1500ms 待机）
    ///
    ///   OnRejectedEarly(src)                 → 早期否决（红 · 闪 1500ms → 待机）
    ///
    ///   wt-standby 专用（不走 Gate）：
    ///   OnWtListening()                      → listening（蓝 · 呼吸）
    ///   OnWtPlanning()                       → planning（第 1 灯蓝常亮 + 第 2 灯蓝闪）
    ///   OnWtFellBackToDialogue()             → 退回 Dialogue 自身模式（蓝 · 闪后 600ms 待机）
    /// </summary>
    public sealed class CliLightController
    {
        /// <summary>
        /// Lazy builds the one instance on first access to Instance, and the private constructor
        /// prevents any other instance.
        /// </summary>
        private static readonly Lazy<CliLightController> _lazy = new(() => new CliLightController());
        public static CliLightController Instance => _lazy.Value;

        private readonly object _lock = new();
        /// <summary>
        /// Starts as the idle snapshot with standby off; the field is always replaced as a whole
        /// under _lock, never edited in place.
        /// </summary>
        private CliLightSnapshot _state = CliLightSnapshot.AllIdle(false);
        // C2：纪元，截断迟到的待机复位
        private long _epoch;
        /// <summary>
        /// At most one falloff timer is pending, because every Set and every new schedule disposes
        /// the previous one first.
        /// </summary>
        private System.Threading.Timer? _falloffTimer;
        /// <summary>
        /// Volatile because SetWtStandby writes it outside the lock, while FallToIdle reads it on a
        /// timer thread.
        /// </summary>
        private volatile bool _wtStandby;

        /// <summary>
        /// Delay before returning to idle after success or dialogue fallback; FalloffFailMs is the
        /// longer delay used for every red outcome.
        /// </summary>
        private const int FalloffSuccessMs = 600;
        private const int FalloffFailMs = 1500;

        /// <summary>灯状态每次变化时触发（锁外触发，可能在任意线程）。</summary>
        public event Action<CliLightSnapshot>? LightChanged;

        /// <summary>
        /// Reads under the lock so callers never see a snapshot half-way through being replaced.
        /// </summary>
        public CliLightSnapshot Current { get { lock (_lock) return _state; } }
        private CliLightController() { }

        // ── standby 事件 ─────────────────────────────────────────────────────
        // 仅在空闲态时刷新待机灯位，不覆盖运行态。
        public void SetWtStandby(bool on)
        {
            // Stored even when the lamps are busy, so a later falloff uses it. Example: while
            // executing, SetWtStandby(true) changes nothing visible, but OnCompleted(true) falls
            // to AllIdle(true) 600 ms later.
            _wtStandby = on;
            CliLightSnapshot? toFire = null;
            lock (_lock)
            {
                if (_state.Idle)
                {
                    _epoch++; // C2：纪元失效 → 迟到的待机 timer 自我作废
                    _state = CliLightSnapshot.AllIdle(on);
                    toFire = _state;
                }
            }

            // Raised outside the lock so subscriber code never runs inside the critical section.
            if (toFire is not null) FireOutsideLock(toFire);
        }

        // ── 生命周期事件 ───────────────────────────────────────────────────────

        public void OnReceived(CliSource source, bool wtLed)
            => Set(new CliLightSnapshot { C1 = LampColor.Working, M1 = LampMode.Pulse, C2 = LampColor.Off, M2 = LampMode.Off, C3 = LampColor.Off, M3 = LampMode.Off, Source = source, WtLed = wtLed });

        /// <summary>
        /// needsConfirm picks the second lamp: Confirm blinking when confirmation is needed,
        /// otherwise Pass solid.
        /// </summary>
        public void OnGate(CliSource source, bool wtLed, bool needsConfirm, CliRiskLevel risk)
            => Set(new CliLightSnapshot { C1 = LampColor.Working, M1 = LampMode.Solid, C2 = needsConfirm ? LampColor.Confirm : LampColor.Pass, M2 = needsConfirm ? LampMode.Blink : LampMode.Solid, C3 = LampColor.Off, M3 = LampMode.Off, Source = source, WtLed = wtLed });

        public void OnGateDenied(CliSource source, bool wtLed)
        {
            Set(new CliLightSnapshot { C1 = LampColor.Working, M1 = LampMode.Solid, C2 = LampColor.Fail, M2 = LampMode.FlashEnd, C3 = LampColor.Off, M3 = LampMode.Off, Source = source, WtLed = wtLed });
            // Must come after Set, because Set cancels any pending timer; in the reverse order the
            // new falloff would be cancelled at once.
            ScheduleFalloff(FalloffFailMs);
        }

        /// <summary>
        /// Step counts default to 0 when the caller has no progress information yet.
        /// </summary>
        public void OnExecuting(CliSource source, bool wtLed, int stepDone = 0, int stepTotal = 0)
            => Set(new CliLightSnapshot { C1 = LampColor.Pass, M1 = LampMode.Solid, C2 = LampColor.Pass, M2 = LampMode.Solid, C3 = LampColor.Pass, M3 = LampMode.Breathe, Source = source, WtLed = wtLed, StepDone = stepDone, StepTotal = stepTotal });

        /// <summary>
        /// Same lamps as OnExecuting, except the third lamp pulses once per reported step instead
        /// of breathing.
        /// </summary>
        public void OnStep(CliSource source, bool wtLed, int stepDone, int stepTotal)
            => Set(new CliLightSnapshot { C1 = LampColor.Pass, M1 = LampMode.Solid, C2 = LampColor.Pass, M2 = LampMode.Solid, C3 = LampColor.Pass, M3 = LampMode.Pulse, Source = source, WtLed = wtLed, StepDone = stepDone, StepTotal = stepTotal });

        public void OnCompleted(CliSource source, bool wtLed, bool success)
        {
            Set(new CliLightSnapshot { C1 = LampColor.Pass, M1 = LampMode.Solid, C2 = LampColor.Pass, M2 = LampMode.Solid, C3 = success ? LampColor.Pass : LampColor.Fail, M3 = LampMode.FlashEnd, Source = source, WtLed = wtLed });
            // Success falls to idle after 600 ms, failure after 1500 ms.
            ScheduleFalloff(success ? FalloffSuccessMs : FalloffFailMs);
        }

        // ── 早期拒绝（Gate 前否决，Cancelled/InvalidParams/Unavailable）──
        public void OnRejectedEarly(CliSource source, bool wtLed)
        {
            Set(new CliLightSnapshot { C1 = LampColor.Fail, M1 = LampMode.FlashEnd, C2 = LampColor.Off, M2 = LampMode.Off, C3 = LampColor.Off, M3 = LampMode.Off, Source = source, WtLed = wtLed });
            ScheduleFalloff(FalloffFailMs);
        }

        // ── wt-standby 专用（不走 Gate）──────────────────────────────────────
        // listening：WT 正在听，第 1 灯蓝呼吸；第 2 灯灰；第 3 灯灰。
        // planning：大模型规划；第 1 灯蓝常亮 + 第 2 灯蓝闪；第 3 灯灰。
        public void OnWtListening()
            => Set(new CliLightSnapshot { C1 = LampColor.Working, M1 = LampMode.Breathe, C2 = LampColor.Off, M2 = LampMode.Off, C3 = LampColor.Off, M3 = LampMode.Off, Source = CliSource.Wt, WtLed = true });

        public void OnWtPlanning()
            => Set(new CliLightSnapshot { C1 = LampColor.Working, M1 = LampMode.Solid, C2 = LampColor.Working, M2 = LampMode.Blink, C3 = LampColor.Off, M3 = LampMode.Off, Source = CliSource.Wt, WtLed = true });

        // 退回 Dialogue 自身模式 → 蓝灯闪一下，600ms 后回待机。
        public void OnWtFellBackToDialogue()
        {
            Set(new CliLightSnapshot { C1 = LampColor.Working, M1 = LampMode.Pulse, C2 = LampColor.Off, M2 = LampMode.Off, C3 = LampColor.Off, M3 = LampMode.Off, Source = CliSource.Wt, WtLed = true });
            ScheduleFalloff(FalloffSuccessMs);
        }

        // ── core ───────────────────────────────────────────────────────────────

        private void Set(CliLightSnapshot s)
        {
            // Always true; the flag only carries the decision out of the lock so the event is
            // raised after it is released.
            bool fire;
            lock (_lock)
            {
                _epoch++;                // C2：先纪元自增 → 迟到待机 timer 自我作废
                // Any falloff still pending belongs to an older state and would otherwise blank
                // this new one.
                CancelFalloffLocked();
                _state = s;
                fire = true;
            }

            if (fire) FireOutsideLock(s);
        }

        private void ScheduleFalloff(int delayMs)
        {
            long myEpoch;
            lock (_lock)
            {
                // Replaces any earlier timer so only the latest terminal event can schedule a fall
                // to idle.
                CancelFalloffLocked();
                myEpoch = _epoch; // 捕获当前纪元
                // Period Infinite makes the timer fire once; the callback runs on a thread-pool
                // thread and carries the captured epoch.
                _falloffTimer = new System.Threading.Timer(_ => FallToIdle(myEpoch), null, delayMs, System.Threading.Timeout.Infinite);
            }
        }

        private void CancelFalloffLocked()
        {
            var t = _falloffTimer;
            _falloffTimer = null;
            // Dispose exceptions are swallowed so cancelling never interrupts a state change.
            try { t?.Dispose(); } catch { }
        }

        /// <summary>
        /// 待机复位：一把锁内做「纪元比对 + 落入空闲」——仅当本次 timer 是最新一次
        /// 灯事件产生的才落入空闲。
        /// 中途任何更新的 Set*/On* 会递增纪元，迟到的待机会被丢弃。
        /// </summary>
        private void FallToIdle(long scheduledEpoch)
        {
            CliLightSnapshot fired;
            lock (_lock)
            {
                if (_epoch != scheduledEpoch) return; // 被更新灯覆盖，丢弃迟到的待机
                // Falling to idle is itself a new state, so it gets a new epoch as well.
                _epoch++;
                // Uses the standby flag as it is at fire time, not as it was when the timer was
                // scheduled.
                fired = CliLightSnapshot.AllIdle(_wtStandby);
                _state = fired;
            }
            FireOutsideLock(fired);
        }

        private void FireOutsideLock(CliLightSnapshot s)
        {
            // Exceptions from handlers are swallowed so they reach neither Set callers nor the
            // timer thread; a throwing handler still stops the handlers after it in the invocation
            // list.
            try { LightChanged?.Invoke(s); } catch { }
        }

        /// <summary>
        /// Cancels only the pending falloff; the current state and subscribers stay as they are.
        /// </summary>
        public void Dispose() { lock (_lock) CancelFalloffLocked(); }
    }
}
