/*
 * Splits diagnostic logging into eight named channels, each an instance that prefixes its tag and
 * forwards to Logger, so all channels land in the same file. TtLogChannel owns the fixed instances
 * and their switches: ApplyConfig and SetAll set a per-instance flag. Debug, Info and Warn check
 * that flag before building any string, while Error and Exception ignore it. After a channel lets
 * a line through, Logger's minimum level still filters it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BRINOTRO.TrayTool.Utils
{
    /// <summary>
    /// 多日志<b>频道</b>（平台级基础设施）。
    ///
    /// 频道把"按子系统、按开关"诊断做成一等能力：
    /// <list type="bullet">
    ///   <item>每个频道是一个轻量实例，日志行自动打上 <c>[Channel]</c> 标签；</item>
    ///   <item>开关可在运行时切换，<b>热生效</b>无需重启；</item>
    ///   <item>关闭的频道 <b>不做任何格式化</b>（调用侧传静态串也是零开销），不污染日志；</item>
    ///   <item>底层仍写入同一个 Logger，进入同一份日志文件。</item>
    /// </list>
    ///
    /// 用法：<c>TtLogChannel.Cli.Info("raw " + msg);</c>
    /// 关闭全部频道：<c>TtLogChannel.SetAll(false);</c>（热生效）
    /// </summary>
    public static class TtLogChannel
    {
        /// <summary>主机连接。</summary>
        public static readonly TtLogChannelInstance Host = new TtLogChannelInstance(TtLogChannelId.Host, "[Host]");
        /// <summary>CLI 透传。</summary>
        public static readonly TtLogChannelInstance Cli = new TtLogChannelInstance(TtLogChannelId.Cli, "[Cli]");
        /// <summary>Sprite 展示。</summary>
        public static readonly TtLogChannelInstance Sprite = new TtLogChannelInstance(TtLogChannelId.Sprite, "[Sprite]");
        /// <summary>插件。</summary>
        public static readonly TtLogChannelInstance Plugin = new TtLogChannelInstance(TtLogChannelId.Plugin, "[Plugin]");
        /// <summary>版本/形态。</summary>
        public static readonly TtLogChannelInstance Edition = new TtLogChannelInstance(TtLogChannelId.Edition, "[Edition]");
        /// <summary>互联服务。</summary>
        public static readonly TtLogChannelInstance Interop = new TtLogChannelInstance(TtLogChannelId.Interop, "[Interop]");
        /// <summary>UI 渲染/事件。</summary>
        public static readonly TtLogChannelInstance Ui = new TtLogChannelInstance(TtLogChannelId.Ui, "[Ui]");
        /// <summary>打包。</summary>
        public static readonly TtLogChannelInstance Package = new TtLogChannelInstance(TtLogChannelId.Package, "[Package]");

        /// <summary>
        /// Fixed list used by ApplyConfig, SetAll, DescribeState and Channels. A new channel must
        /// be added here as well as to Get, or the switches will not reach it.
        /// </summary>
        static readonly TtLogChannelInstance[] All = { Host, Cli, Sprite, Plugin, Edition, Interop, Ui, Package };

        /// <summary>按枚举取实例（供配置/诊断遍历）。</summary>
        public static TtLogChannelInstance Get(TtLogChannelId id)
        {
            switch (id)
            {
                case TtLogChannelId.Host: return Host;
                case TtLogChannelId.Cli: return Cli;
                case TtLogChannelId.Sprite: return Sprite;
                case TtLogChannelId.Plugin: return Plugin;
                case TtLogChannelId.Edition: return Edition;
                case TtLogChannelId.Interop: return Interop;
                case TtLogChannelId.Ui: return Ui;
                case TtLogChannelId.Package: return Package;
                // An id with no matching case falls back to the Host channel instead of returning
                // null.
                default: return Host;
            }
        }

        /// <summary>全部频道（诊断/测试用）。</summary>
        public static IReadOnlyList<TtLogChannelInstance> Channels { get { return All; } }

        /// <summary>
        /// 根据配置应用各频道开关（热生效）。回调返回 null 或抛出时缺省为开启。
        /// <para>调用方把配置映射好再传入，本类不依赖配置层。</para>
        /// </summary>
        public static void ApplyConfig(Func<TtLogChannelId, bool?> isEnabled)
        {
            // A null callback leaves every switch as it was. A callback that returns null is
            // different: it turns that channel on.
            if (isEnabled == null) return;
            foreach (var ch in All)
            {
                bool? v = null;
                // A throwing callback affects only its own channel, which then defaults to on; the
                // loop carries on with the others.
                try { v = isEnabled(ch.Id); } catch { /* 配置异常不影响日志 */ }
                ch.SetEnabled(v ?? true);
            }
        }

        /// <summary>立即开/关全部频道（例如快速排障时一键静默）。</summary>
        public static void SetAll(bool enabled)
        {
            foreach (var ch in All) ch.SetEnabled(enabled);
        }

        /// <summary>一行摘要：每个频道的开关状态（用于启动日志）。</summary>
        public static string DescribeState()
            => string.Join(" ", All.Select(c => c.Id + "=" + (c.IsEnabled ? "on" : "off")));
    }

    /// <summary>
    /// 单个日志频道实例。轻量；关闭时直接返回，零开销。
    /// <para>每行输出统一带上频道标签 <c>[Channel]</c>，便于 grep 与排障。</para>
    /// </summary>
    public sealed class TtLogChannelInstance
    {
        /// <summary>频道标识。</summary>
        public TtLogChannelId Id { get; private set; }

        /// <summary>当前频道是否启用（热生效）。</summary>
        public bool IsEnabled { get { return _enabled; } }

        /// <summary>仅供 <see cref="TtLogChannel"/> 内静态实例构造，外部不应直接构造。</summary>
        internal TtLogChannelInstance(TtLogChannelId id, string tag)
        {
            Id = id;
            _tag = tag;
        }

        /// <summary>内部切换（由 TtLogChannel.ApplyConfig / SetAll 使用）。</summary>
        internal void SetEnabled(bool value) { _enabled = value; }
        /// <summary>
        /// Volatile, so a switch flipped on one thread is seen by logging calls on other threads
        /// without locking. Every channel starts enabled until configured.
        /// </summary>
        volatile bool _enabled = true;
        readonly string _tag;

        /// <summary>
        /// 写 Debug 行。关闭状态下方法直接返回，不做任何拼接。不向上 rethrow —— 与 <see cref="Logger"/> 一致，
        /// 写日志失败不影响主程序。
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Debug(string msg, [CallerMemberName] string caller = null)
        {
            if (!_enabled) return;
            // The caller captured here is passed on explicitly, so the log names the method that
            // called the channel rather than Debug itself. E.g. Cli.Info("raw x") from Poll gives
            // '[..] [Info   ] [Poll] [Cli] raw x'.
            try { Logger.Debug(_tag + " " + msg, caller); } catch { /* 诊断通道绝不影响主流程 */ }
        }

        /// <summary>写 Info 行。</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Info(string msg, [CallerMemberName] string caller = null)
        {
            if (!_enabled) return;
            try { Logger.Info(_tag + " " + msg, caller); } catch { /* 诊断通道绝不影响主流程 */ }
        }

        /// <summary>写 Warn 行。</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Warn(string msg, [CallerMemberName] string caller = null)
        {
            if (!_enabled) return;
            try { Logger.Warning(_tag + " " + msg, caller); } catch { /* 诊断通道绝不影响主流程 */ }
        }

        /// <summary>
        /// 写 Error 行。<b>注意：不受频道开关影响</b> —— 错误必须永远落盘。
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error(string msg, [CallerMemberName] string caller = null)
        {
            // There is no flag check here, so errors are still written when this channel, or every
            // channel after SetAll(false), is off.
            try { Logger.Error(_tag + " " + msg, caller); } catch { /* 诊断通道绝不影响主流程 */ }
        }

        /// <summary>写异常（同样不受开关影响，保证崩溃信息可取）。</summary>
        public void Exception(Exception ex, string context = "", [CallerMemberName] string caller = null)
        {
            // The tag goes in front of the context. With the default empty context, the first line
            // reads '[Cli]  | Type: message'.
            try { Logger.Exception(ex, _tag + " " + context, caller); } catch { /* 诊断通道绝不影响主流程 */ }
        }
    }
}
