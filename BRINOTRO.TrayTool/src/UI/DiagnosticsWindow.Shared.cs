/*
 * Shared pieces of the diagnostics window: small row models, mappers that turn cron entries,
 * channel snapshots and CD-key results into labels and colours, and handlers for the TTS test and
 * skill buttons. WriteLogLine is the common sink for log output. It keeps a plain-text buffer, the
 * rich-text pane and the line, pass and fail counters in step. The TTS path runs its synthesis off
 * the UI and posts each control update back through the Dispatcher. The skill path parses optional
 * JSON parameters before execution and resets the status bar in its finally block.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Auth.Lfv;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Mcp;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Bridge.Skills;
using BRINOTRO.TrayTool.Bridge.Web;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.SpryClaw.Adapters;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Pro;
using BRINOTRO.TrayTool.Voice.Tts;
namespace BRINOTRO.TrayTool.UI;

public partial class DiagnosticsWindow
{
    /// <summary>
    /// A single static client serves every window instance, and the client cancels any request that
    /// runs longer than five seconds.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly string Tag_OcTest = "[OcDiag]";
    private static readonly string Tag_Chat = "[SpryChat]";

    /// <summary>B.5.2 TTSM 会话历史行。</summary>
    private sealed class TtsMSessionVm
    {
        /// <summary>
        /// Every column is stored as a pre-formatted string, so a binding shows it as-is.
        /// </summary>
        public string TimeStr { get; init; } = "";
        public string Engine { get; init; } = "";
        public string State { get; init; } = "";
        public string LatencyMs { get; init; } = "";
        public string AudioKb { get; init; } = "";
        public string TextSnippet { get; init; } = "";
    }

    /// <summary>D.6.2 RPA 性能指标行（p50/p95/成功率）。</summary>
    internal sealed class RpaMetricVm
    {
        /// <summary>
        /// The display columns default to "--", so a row built without figures shows placeholders
        /// instead of blanks.
        /// </summary>
        public int SampleCount { get; init; }
        public string Name { get; init; } = "";
        public string P50Display { get; init; } = "--";
        public string P95Display { get; init; } = "--";
        public string SuccessRateDisplay { get; init; } = "--";
    }

    /// <summary>E.7.3 定时任务行。</summary>
    internal sealed class CronTaskVm
    {
        public string TaskId { get; init; } = "";
        public string TaskName { get; init; } = "";
        public string TargetUrlShort { get; init; } = "";
        /// <summary>
        /// The raw status sits next to its label, and ToCronTaskVm fills both from the same entry
        /// value.
        /// </summary>
        public CronTaskStatus Status { get; init; }
        /// <summary>中文状态标签（运行/活跃/暂停/挂起/--）。</summary>
        public string StatusDisplay { get; init; } = "";
        public string NextRunDisplay { get; init; } = "";
        public string LastResultDisplay { get; init; } = "";
    }

    /// <summary>
    /// Any status outside the four known cases shows "--", and so do a missing next or last run
    /// time. A present LastRunAt places FormatRelativeTime's text between "成功 " and "前".
    /// </summary>
    private static CronTaskVm ToCronTaskVm(CronTaskEntry t)
    {
        return new CronTaskVm
        {
            TaskId = t.TaskId,
            TaskName = t.Definition.TaskName,
            TargetUrlShort = ShortenUrl(t.Definition.TargetUrl),
            StatusDisplay = t.Status switch
            {
                CronTaskStatus.Running => "▶ 运行",
                CronTaskStatus.Scheduled => "● 活跃",
                CronTaskStatus.Paused => "⏸ 暂停",
                CronTaskStatus.Suspended => "⚠ 挂起",
                _ => "--",
            },
            NextRunDisplay = t.NextRunAt.HasValue ? FormatRelativeTime(t.NextRunAt.Value) : "--",
            LastResultDisplay = t.LastRunAt.HasValue ? "成功 " + FormatRelativeTime(t.LastRunAt.Value) + "前" : "--",
            Status = t.Status,
        };
    }

    /// <summary>
    /// Yields one row per account, and each row carries the group's channel type. A null account
    /// name becomes empty. Disconnected gets its own localized text but shares the grey colour with
    /// unknown states. The Select is deferred, so labels and brushes are built each time the
    /// sequence is enumerated.
    /// </summary>
    private static IEnumerable<SpryChannelRowVm> BuildChannelRows(OcChannelGroupSnapshot g)
    {
        return g.Accounts.Select(a => new SpryChannelRowVm
        {
            ChannelType = g.ChannelType,
            AccountId = a.AccountId,
            DisplayName = a.Name ?? string.Empty,
            StatusText = a.DerivedStatus switch
            {
                OcChannelConnectionStatus.Connected => L10n.T("diag.i.channel.status.connected"),
                OcChannelConnectionStatus.Connecting => L10n.T("diag.i.channel.status.connecting"),
                OcChannelConnectionStatus.Error => L10n.T("diag.i.channel.status.error"),
                OcChannelConnectionStatus.Disconnected => L10n.T("diag.i.channel.status.disconnected"),
                _ => L10n.T("diag.i.channel.status.unknown"),
            },
            StatusColor = new SolidColorBrush(a.DerivedStatus switch
            {
                OcChannelConnectionStatus.Connected => System.Windows.Media.Color.FromRgb(92, 230, 146),
                OcChannelConnectionStatus.Error => System.Windows.Media.Color.FromRgb(252, 165, 165),
                OcChannelConnectionStatus.Connecting => System.Windows.Media.Color.FromRgb(96, 165, 250),
                _ => System.Windows.Media.Color.FromRgb(154, 160, 166),
            }),
        });
    }

    /// <summary>
    /// Replaces the list's ItemsSource wholesale. Total and connected counts come from the caller
    /// and are not recounted from rows. The poll time is the local clock. This touches WPF
    /// controls, so it must run on the UI thread.
    /// </summary>
    private void ApplyChannelRows(List<SpryChannelRowVm> rows, int total, int connected)
    {
        SpryChannelList.ItemsSource = rows;
        TxtI_ChannelTotal.Text = total.ToString();
        TxtI_ChannelConnected.Text = connected.ToString();
        TxtI_ChannelLastPoll.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Maps the level string to a colour and a prefix. Any unrecognised level, "INFO" included,
    /// falls to "[INFO]". HEAD has an empty prefix, so its line reads like "12:00:00.123  Title"
    /// with two spaces. Only PASS and FAIL move their counters, and WARN lines are not counted.
    /// </summary>
    private void WriteLogLine(string text, string level)
    {
        var (color, prefix) = level switch
        {
            "PASS" => (System.Windows.Media.Color.FromRgb(110, 231, 183), "[PASS]"),
            "FAIL" => (System.Windows.Media.Color.FromRgb(252, 165, 165), "[FAIL]"),
            "WARN" => (System.Windows.Media.Color.FromRgb(252, 211, 77), "[WARN]"),
            "SKIP" => (System.Windows.Media.Color.FromRgb(80, 80, 100), "[SKIP]"),
            "HEAD" => (System.Windows.Media.Color.FromRgb(167, 139, 250), ""),
            _ => (System.Windows.Media.Color.FromRgb(150, 180, 220), "[INFO]"),
        };
        var time = DateTime.Now.ToString("HH:mm:ss.fff");
        var line = $"{time} {prefix} {text}";
        // The buffer keeps the same text without colour.
        _logBuffer.AppendLine(line);
        // Each Run carries its own newline, because consecutive inlines would otherwise run
        // together on one line.
        var run = new Run(line + "\n") { Foreground = new SolidColorBrush(color) };
        TxtLog.Inlines.Add(run);
        _lineCount++;
        TxtLineCount.Text = $"{_lineCount} 行";
        if (level == "PASS")
        {
            _passCount++;
            TxtPassCount.Text = _passCount.ToString();
        }
        else if (level == "FAIL")
        {
            _failCount++;
            TxtFailCount.Text = _failCount.ToString();
        }
        // A null IsChecked counts as off.
        if (ChkAutoScroll.IsChecked == true)
            LogScroller.ScrollToEnd();
    }

    /// <summary>
    /// The three positive outcomes show green, NoMatch red and RateLimited amber, and anything else
    /// grey. The rate-limit message receives the reset time as "HH:mm UTC", for example "14:05
    /// UTC". The LFV diagnostics refresh even when the result text block is absent.
    /// </summary>
    private void ShowCdKeyResult(CdKeyVerifyResult result)
    {
        var (color, message) = result.Status switch
        {
            CdKeyVerifyStatus.CdKeyMatch => ("#4ADE80", L10n.T("diag.j.cdkey.result.match")),
            CdKeyVerifyStatus.OfflineActivated => ("#4ADE80", L10n.T("diag.j.cdkey.result.offline_activated")),
            CdKeyVerifyStatus.FormatValidated => ("#4ADE80", L10n.T("diag.j.cdkey.result.format_validated")),
            CdKeyVerifyStatus.NoMatch => ("#F87171", L10n.T("diag.j.cdkey.result.no_match")),
            CdKeyVerifyStatus.RateLimited => ("#F59E0B", L10n.T("diag.j.cdkey.result.rate_limited", result.ResetAtUtc.ToString("HH:mm") + " UTC")),
            _ => ("#9CA3AF", L10n.T("diag.j.cdkey.result.error")),
        };
        if (TxtJ_CdKeyResult != null)
        {
            try
            {
                // If the hex string fails to convert, the previous foreground stays and the
                // message below is still shown.
                TxtJ_CdKeyResult.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
            }
            catch
            {
            }
            TxtJ_CdKeyResult.Text = message;
            TxtJ_CdKeyResult.Visibility = Visibility.Visible;
        }
        RefreshLfvDiagnostics();
    }

    /// <summary>
    /// Returns early when the registered service is not a TtsOutputService. UI updates are posted
    /// with InvokeAsync and not awaited, so they may run after this method finishes. The finally
    /// block re-enables the test button on every exit path.
    /// </summary>
    private async Task RunTtsMTestAsync(string text, string emotion)
    {
        try
        {
            if (AppState.Instance.TtsOutputServiceRef is not TtsOutputService tts)
            {
                _ = Dispatcher.InvokeAsync(() =>
                {
                    TtsMCurrentState.Text = "服务未就绪";
                    AppendTtsMLog("ERROR: TtsOutputService 未初始化");
                });
                return;
            }
            // Exceptions from SpeakAsync are not caught here. They reach the caller after the
            // finally block posts the button re-enable.
            await tts.SpeakAsync(text, emotion, null, default);
            _ = Dispatcher.InvokeAsync(() =>
            {
                TtsMCurrentState.Text = "完成";
                // The log shows at most 20 characters and always appends "…". A 35-character text
                // shows its first 20, and an 8-character text shows all 8.
                AppendTtsMLog($"测试合成完成  emotion={emotion}  text={text.Substring(0, Math.Min(20, text.Length))}…");
                RefreshTtsMStatus();
            });
        }
        finally
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (BtnTtsMTest != null)
                    BtnTtsMTest.IsEnabled = true;
            });
        }
    }

    /// <summary>
    /// This is an async void handler, so the outer catch keeps exceptions from escaping to the
    /// dispatcher. An empty ID returns before the try, so SetStatus is never called on that path.
    /// </summary>
    private async void BtnG_RunSkill_Click(object sender, RoutedEventArgs e)
    {
        var skillId = TxtG_SkillId.Text.Trim();
        var paramsJson = TxtG_SkillParams.Text.Trim();
        if (string.IsNullOrEmpty(skillId))
        {
            AppendLog("请填写 Skill ID", "WARN");
            return;
        }
        AppendLog("执行 Skill: " + skillId + "…", "INFO");
        try
        {
            var skill = await SkillRegistry.Instance.FindByIdAsync(skillId, CancellationToken.None);
            if (skill == null)
            {
                AppendLog("Skill 不存在: " + skillId, "FAIL");
                return;
            }
            var parameters = new Dictionary<string, string>();
            // Literal "{}" skips parsing. String values are unquoted and other kinds keep their
            // raw JSON, so {"n":5,"s":"x"} gives n="5" and s="x". A repeated key keeps its last
            // value. Malformed JSON or a non-object root throws before any entry is added, so the
            // parameters stay empty.
            if (!string.IsNullOrEmpty(paramsJson) && paramsJson != "{}")
            {
                try
                {
                    using var doc = JsonDocument.Parse(paramsJson);
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        parameters[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.GetRawText();
                }
                catch
                {
                    AppendLog("params JSON 解析失败，使用空参数", "WARN");
                }
            }
            // This takes the first 8 of the GUID's 32 hex digits as a short run ID.
            var executionId = Guid.NewGuid().ToString("N").Substring(0, 8);
            SetStatus("执行 Skill " + skillId + "…", true);
            var result = await SkillExecutor.Instance.ExecuteSkillAsync(skill, parameters, executionId, CancellationToken.None);
            // The log level follows result.Success, so a failed run also bumps the FAIL counter.
            AppendLog($"Skill 执行完成: {(result.Success ? "成功" : "失败")} " + $"步骤 {result.CompletedSteps}/{result.TotalSteps} ({result.DurationMs}ms)", result.Success ? "PASS" : "FAIL");
            if (!result.Success && result.ErrorMessage != null)
                AppendLog("  错误: " + result.ErrorMessage, "FAIL");
        }
        catch (Exception ex)
        {
            AppendLog("执行异常: " + ex.Message, "FAIL");
        }
        finally
        {
            SetStatus("就绪", false);
        }
    }
}
