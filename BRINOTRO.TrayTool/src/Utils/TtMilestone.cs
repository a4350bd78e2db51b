/*
 * Records progress checkpoints as numbered text lines that go both to a bounded in-memory timeline
 * and to the matching log channel. Mark records a one-off event. Begin records a start line and
 * returns a scope whose stopwatch times the step until Ok, Degraded, Fail, Skip or Dispose calls
 * Complete with the same sequence number, so start and end lines pair up. Failed lines go to Error
 * and bypass channel switches, Degraded lines go to Warn, other end states go to Info, and start
 * lines go to Debug. Trace builds a fixed-width text progress bar, which TraceLog also logs and
 * TraceAscii escapes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace BRINOTRO.TrayTool.Utils
{
    /// <summary>
    /// TrayTool 的<b>里程碑进度条 / 里程碑耗时日志</b>基础设施。
    ///
    /// 不绑定任何业务，任何地方打里程碑都走它，
    /// 落到统一的频道日志 + 时间线，供<b>启动卡死定位</b>使用。
    ///
    /// 设计原则：
    /// <list type="bullet">
    ///   <item><b>对业务零侵入</b>：日志出问题不得抛出影响主流程；</item>
    ///   <item><b>线程安全</b>：序列号原子递增，共享时间线加锁；</item>
    ///   <item><b>自带耗时</b>：用 <see cref="Begin"/> 配对 <see cref="TtMilestoneScope"/>，
    ///         必记开始 + 收尾（Ok / Degraded / Fail / Skip）及阶段耗时；</item>
    /// </list>
    ///
    /// 典型用法：
    /// <code>
    /// using (var s = TtMilestone.Begin(TtLogChannelId.Plugin, "load:" + id, "path=" + path))
    /// {
    ///     // ... 做一步，出问题抛异常
    ///     s.Ok();        // Degraded(…) / Fail(…) / Skip(…) 表达降级 / 失败 / 跳过
    /// }
    /// </code>
    ///
    /// 事件风格：
    /// <code>TtMilestone.Mark(TtLogChannelId.Interop, "hub:adopted", TtMilestoneState.Degraded, "reason|peer|port");</code>
    /// </summary>
    public static class TtMilestone
    {
        // ── 共享序列 + 时间线 ────
        static readonly object Gate = new object();
        /// <summary>
        /// Mark and Begin share this counter through Interlocked.Increment, so concurrent callers
        /// never get the same number. Clear does not reset it.
        /// </summary>
        static int _seq;                                 // 单调递增
        static readonly List<string> Timeline = new List<string>(64);
        const int MaxTimeline = 512;                     // 超限从头部丢弃，防无界增长

        /// <summary>文本化状态图标。</summary>
        static string Glyph(TtMilestoneState s)
        {
            switch (s)
            {
                case TtMilestoneState.Begin: return "..";
                case TtMilestoneState.Ok: return "OK";
                case TtMilestoneState.Degraded: return "!!";
                case TtMilestoneState.Failed: return "XX";
                case TtMilestoneState.Skipped: return "--";
                default: return "??";
            }
        }

        /// <summary>
        /// 单点里程碑：自动选级并落频道日志 + 时间线。
        /// 其余状态记 Info（频道开关控制），降级（Degraded）记 Warn，失败（Failed）记 Error。
        /// </summary>
        public static void Mark(TtLogChannelId channel, string node, TtMilestoneState state, string detail = null)
        {
            try
            {
                int seq = Interlocked.Increment(ref _seq);
                // D3 pads to three digits, e.g. seq 7 gives 'MS#007'; past 999 the number just
                // grows wider.
                string line = $"[MS#{seq:D3}] {Glyph(state)} {channel}/{node}" +
                              (string.IsNullOrEmpty(detail) ? "" : " — " + detail);
                Push(line);
                var ch = TtLogChannel.Get(channel);
                if (state == TtMilestoneState.Failed) ch.Error(line);
                else if (state == TtMilestoneState.Degraded) ch.Warn(line);
                else ch.Info(line);
            }
            catch { /* 诊断通道绝不影响主流程 */ }
        }

        /// <summary>
        /// 打开一个里程碑<b>作用域</b>：记开始，收尾时记终态（Ok/Degraded/Fail/Skip）+ 耗时。
        /// 未显式收尾而离开作用域（如中途抛异常），Dispose 兜底记 Failed。
        /// </summary>
        public static TtMilestoneScope Begin(TtLogChannelId channel, string node, string detail = null)
        {
            // Taken outside the try, so the scope still gets a number when building or logging the
            // start line fails.
            int seq = Interlocked.Increment(ref _seq);
            try
            {
                string line = $"[MS#{seq:D3}] {Glyph(TtMilestoneState.Begin)} {channel}/{node}" +
                              (string.IsNullOrEmpty(detail) ? "" : " — " + detail);
                Push(line);
                // The start line is logged at Debug, so it reaches the file only if Logger allows
                // Debug, but it always enters the timeline.
                TtLogChannel.Get(channel).Debug(line);
            }
            catch { }
            return new TtMilestoneScope(channel, node, seq);
        }

        /// <summary>作用域收尾：终态行（含耗时）进日志与时间线。仅 <see cref="TtMilestoneScope"/> 调用。</summary>
        internal static void Complete(TtLogChannelId channel, string node, int seq, TtMilestoneState state, long ms, string detail)
        {
            try
            {
                // Reuses the scope's number, so '[MS#012] .. Plugin/load:x' is later matched by
                // e.g. '[MS#012] OK Plugin/load:x (35ms)'.
                string line = $"[MS#{seq:D3}] {Glyph(state)} {channel}/{node} ({ms}ms)" +
                              (string.IsNullOrEmpty(detail) ? "" : " — " + detail);
                Push(line);
                var ch = TtLogChannel.Get(channel);
                if (state == TtMilestoneState.Failed) ch.Error(line);
                else if (state == TtMilestoneState.Degraded) ch.Warn(line);
                else ch.Info(line);
            }
            catch { }
        }

        static void Push(string line)
        {
            lock (Gate)
            {
                Timeline.Add(line);
                if (Timeline.Count > MaxTimeline) Timeline.RemoveRange(0, Timeline.Count - MaxTimeline);
            }
        }

        /// <summary>
        /// 时间线快照（有序、含序列号）。最后一条只有开始、没有终态的里程碑即卡死点。
        /// </summary>
        public static IReadOnlyList<string> Snapshot()
        {
            // Returns a copy taken under the lock, so callers can read it while other threads keep
            // pushing.
            lock (Gate) { return Timeline.ToArray(); }
        }

        public static void Clear()
        {
            lock (Gate) { Timeline.Clear(); }
        }

        /// <summary>
        /// 构建单行<b>进度条</b>文本（不落盘）：
        /// <c>[STAGE] [#####-----]  50% 12/24</c> 表示频道、阶段、进度条（<b>10 格</b>）、
        /// 百分比、当前/总数。<c>total ≤ 0</c> 时分母未定，显示
        /// <c>[~~~~~~~~~~]  --% current</c>，保持栏位稳定便于 grep 对齐。
        /// </summary>
        public static string Trace(TtLogChannelId channel, string stage, int current, int total, string note = null)
        {
            try
            {
                const int bar = 10;
                var sb = new StringBuilder(96);
                sb.Append('[').Append(channel.ToString().ToUpperInvariant()).Append("] ");
                // The stage is padded or cut to exactly ten characters, e.g. 'load' becomes 'load
                // ' and 'downloading' becomes 'downloadin', so the columns line up. A null stage
                // counts as empty.
                sb.Append((stage ?? string.Empty).PadRight(bar).Substring(0, bar)).Append(' ');

                if (total > 0)
                {
                    // Out-of-range progress is clamped: 30 of 24 shows as 24/24 at 100%, and -3
                    // shows as 0/24.
                    int cur = Math.Clamp(current, 0, total);
                    double ratio = (double)cur / total;
                    // Math.Round rounds half to even by default. So 12/24 gives ratio 0.5 and five
                    // filled cells, but 1/4 gives 2.5, which rounds to 2.
                    int fill = (int)Math.Round(ratio * 10);      // 10 格进度条
                    fill = Math.Clamp(fill, 0, bar);
                    int pct = (int)Math.Round(ratio * 100);
                    sb.Append('[').Append('#', fill).Append('-', bar - fill).Append("] ")
                      .Append(pct.ToString().PadLeft(3)).Append("% ")
                      .Append(cur).Append('/').Append(total);
                }
                else
                {
                    // With an unknown total, the bar is ten tildes and the count is floored at
                    // zero, e.g. current 3 gives '[~~~~~~~~~~]  --% 3'.
                    sb.Append("[~~~~~~~~~~]  --% ").Append(Math.Max(current, 0));
                }

                if (!string.IsNullOrWhiteSpace(note)) sb.Append(' ').Append(note);
                return sb.ToString();
            }
            catch
            {
                // If formatting throws, this fallback still gives the caller some text.
                return $"[{channel}] {stage}";
            }
        }

        /// <summary>进度行同时落频道 Info（开关控制），便于与 MS 时间线 grep 对照。</summary>
        public static string TraceLog(TtLogChannelId channel, string stage, int current, int total, string note = null)
        {
            string line = Trace(channel, stage, current, total, note);
            // The line is returned even when the channel is off and nothing gets logged.
            TtLogChannel.Get(channel).Info(line);
            return line;
        }

        /// <summary>
        /// ASCII 安全版 <see cref="Trace"/>：将其中所有非 ASCII 字符
        /// 转义为 <c>\uXXXX</c>，供只接受 ASCII 的下游消费方使用。
        ///
        /// <para>输入已全 ASCII 时直接返回原串，不分配。</para>
        /// </summary>
        public static string TraceAscii(TtLogChannelId channel, string stage, int current, int total, string note = null)
        {
            return ToAscii(Trace(channel, stage, current, total, note));
        }

        static string ToAscii(string s)
        {
            // Null or empty input yields an empty string, never null.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            bool dirty = false;
            foreach (var c in s) { if (c > 0x7F) { dirty = true; break; } }
            if (!dirty) return s;
            var sb = new StringBuilder(s.Length + 16);
            foreach (var c in s)
            {
                if (c <= 0x7F) sb.Append(c);
                else sb.Append("\\u").Append(((int)c).ToString("X4"));
            }
            return sb.ToString();
        }

        /// <summary>启动横幅：版本、变体、启动时间、PID 与频道开关状态。</summary>
        public static void Banner(string appVersion, string variant)
        {
            try
            {
                var lines = new[]
                {
                    "==============================================================",
                    $" TrayTool  v{appVersion}  [{variant}]",
                    $" 启动于 {DateTime.Now:yyyy-MM-dd HH:mm:ss}  PID {Environment.ProcessId}",
                    " 日志频道 " + TtLogChannel.DescribeState(),
                    "=============================================================="
                };
                // Written through the Host channel at Info, so turning Host off hides the whole
                // banner, even though its state line lists every channel.
                foreach (var l in lines) TtLogChannel.Host.Info(l);
            }
            catch { }
        }
    }

    /// <summary>
    /// 里程碑作用域（<see cref="TtMilestone.Begin"/> 配对）。<br/>
    /// 正常路径调用 <see cref="Ok"/> / <see cref="Degraded"/> / <see cref="Fail"/> / <see cref="Skip"/>；
    /// 建议配合 <c>using</c> 使用（未显式收尾离开作用域时 <see cref="Dispose"/> 兜底记 Failed）。
    /// </summary>
    public sealed class TtMilestoneScope : IDisposable
    {
        readonly TtLogChannelId _channel;
        readonly string _node;
        readonly int _seq;
        readonly Stopwatch _sw;
        /// <summary>
        /// 0 while open, 1 once closed. Interlocked.Exchange lets only the first closing call, from
        /// any thread, write the end line.
        /// </summary>
        int _closed;

        internal TtMilestoneScope(TtLogChannelId channel, string node, int seq)
        {
            _channel = channel; _node = node; _seq = seq;
            // Timing starts at construction, which Begin does right after recording the start
            // line.
            _sw = Stopwatch.StartNew();
        }

        /// <summary>开始后累计毫秒数。</summary>
        public long ElapsedMs { get { return _sw.ElapsedMilliseconds; } }

        public void Ok(string detail = null) { Close(TtMilestoneState.Ok, detail); }
        public void Degraded(string detail = null) { Close(TtMilestoneState.Degraded, detail); }
        public void Fail(string detail = null) { Close(TtMilestoneState.Failed, detail); }
        public void Skip(string detail = null) { Close(TtMilestoneState.Skipped, detail); }

        void Close(TtMilestoneState state, string detail)
        {
            // Later calls return here, so Dispose after Ok adds nothing and a second Fail cannot
            // replace the first outcome.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            // Stopping first fixes ElapsedMs at the value that gets logged.
            _sw.Stop();
            TtMilestone.Complete(_channel, _node, _seq, state, _sw.ElapsedMilliseconds, detail);
        }

        public void Dispose()
        {
            // Takes effect only when no outcome was recorded, which is how a step left by an
            // exception inside a using block ends up marked Failed.
            Close(TtMilestoneState.Failed, "未显式收尾（可能中途抛出）");
        }
    }
}
