/*
 * Handles the buttons of a diagnostics window. It exports, imports and deletes encrypted form
 * profiles. It lists, adds, pauses, resumes and deletes cron tasks through the WebCronScheduler
 * singleton, queries the Skills registry, and shows ClawX process and gateway status. Almost every
 * handler follows one pattern: read and trim a text box, stop with a WARN log on empty input, call
 * a singleton service, and report through AppendLog with a level of INFO, PASS, WARN or FAIL.
 * Exceptions are caught and logged as FAIL, not rethrown, because these are async void handlers.
 * The ClawX tab fills its process card synchronously from local data and its gateway card from a
 * bridge health call on a worker thread, then moves the results back to the UI thread through the
 * Dispatcher.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.Bridge.ClawX;
using BRINOTRO.TrayTool.Bridge.Web;
using BRINOTRO.TrayTool.Bridge.Skills;
using BRINOTRO.TrayTool.Core;
using Cronos;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.UI;

public partial class DiagnosticsWindow
{
    // ═══════════════════════════════════════════════
    //  Tab E — FormMate (表单填写)
    // ═══════════════════════════════════════════════

    private async void BtnE_ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        // The password is trimmed, so leading or trailing spaces are not part of it, and a blank
        // password stops here before any dialog opens.
        var pwd = TxtE_ProfilePwd.Text.Trim();
        if (string.IsNullOrEmpty(pwd)) { AppendLog("请输入档案密码", "WARN"); return; }

        // The suggested file name carries the local date as yyyyMMdd. The filter limits the dialog
        // to the .feaiaprofile extension.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出档案",
            Filter = "BRINOTRO Profile (*.feaiaprofile)|*.feaiaprofile",
            FileName = $"profiles_{DateTime.Now:yyyyMMdd}.feaiaprofile",
        };
        // ShowDialog returns a nullable bool, so both a cancel (false) and no result (null) end
        // the handler without exporting.
        if (dlg.ShowDialog(this) != true) return;

        // The busy status is set before the await, and the finally block always resets it to
        // ready, whether the export succeeds or fails.
        SetStatus("导出档案…", true);
        try
        {
            await ProfileExporter.Instance.ExportAllAsync(pwd, dlg.FileName);
            AppendLog("档案已导出: " + Path.GetFileName(dlg.FileName), "PASS");
        }
        catch (Exception ex) { AppendLog("导出失败: " + ex.Message, "FAIL"); }
        finally { SetStatus("就绪"); }
    }

    private async void BtnE_ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        // The import uses the same trimmed password rule as export, so a profile exported with a
        // password that had surrounding spaces is read back with the trimmed value.
        var pwd = TxtE_ProfilePwd.Text.Trim();
        if (string.IsNullOrEmpty(pwd)) { AppendLog("请输入档案密码", "WARN"); return; }

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "导入档案",
            Filter = "BRINOTRO Profile (*.feaiaprofile)|*.feaiaprofile|所有文件 (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        SetStatus("导入档案…", true);
        try
        {
            // Skip mode is passed for conflicts. The result reports imported, skipped and
            // overwritten counts separately.
            var result = await Bridge.Web.ProfileExporter.Instance
                .ImportProfileAsync(dlg.FileName, pwd, Bridge.Web.ImportConflictMode.Skip);
            // The log is PASS only when at least one profile was imported. A file whose entries
            // were all skipped logs WARN even though the call succeeded.
            AppendLog($"导入完成: 成功 {result.ImportedCount} / 跳过 {result.SkippedCount} / 覆盖 {result.OverwrittenCount}", result.ImportedCount > 0 ? "PASS" : "WARN");
        }
        catch (Exception ex) { AppendLog("导入失败: " + ex.Message, "FAIL"); }
        finally { SetStatus("就绪"); }
    }

    private async void BtnE_DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        var id = TxtE_ProfileId.Text.Trim();
        if (string.IsNullOrEmpty(id)) { AppendLog("请填写档案 ID", "WARN"); return; }

        // Math.Min(8, id.Length) keeps Substring in range: a 5-character id shows all 5
        // characters, and a 36-character id shows only its first 8.
        if (MessageBox.Show($"确认删除档案 {id.Substring(0, Math.Min(8, id.Length))}…?", "确认",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            await Bridge.Web.ProfileCardStore.Instance.DeleteProfileAsync(id);
            AppendLog($"档案已删除: {id.Substring(0, Math.Min(8, id.Length))}…", "PASS");
            // The id box is cleared only after the delete returns without throwing. On failure the
            // id stays in place for a retry.
            TxtE_ProfileId.Text = "";
        }
        catch (Exception ex) { AppendLog("删除失败: " + ex.Message, "FAIL"); }
    }

    private void BtnE_DetectForm_Click(object sender, RoutedEventArgs e)
    {
        AppendLog($"[STUB] 检测表单字段: {TxtE_FormUrl.Text.Trim()} — 需活跃 CDP 连接", "WARN");
    }

    private async void BtnE_FillForm_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[STUB] 执行填写 — 需活跃 CDP/UIA3 连接 + 已选档案，待 E2E 实现", "WARN");
        await Task.CompletedTask;
    }

    private async void BtnE_Rollback_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("回滚已填字段…", "INFO");
        try
        {
            AppendLog("[STUB] 回滚 — RollbackWrittenFieldsAsync 是内部方法，需通过 FormMateExecutor 执行路径触发", "WARN");
        }
        catch (Exception ex)
        {
            AppendLog($"回滚异常: {ex.Message}", "FAIL");
        }
    }

    private async void BtnE_FillScreenshot_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("截图验证…", "INFO");
        try
        {
            // An empty or null capture counts as failure. Otherwise the base64 text is decoded
            // only to report its byte size.
            var base64 = await WebPageCapture.Instance.CapturePageAsync();
            var success = !string.IsNullOrEmpty(base64);
            // The decoded length is about three quarters of the base64 length: a 400-character
            // string with no padding reports 300 bytes. Malformed base64 throws and is logged by
            // the catch below.
            AppendLog($"截图验证: {(success ? "成功" : "失败/空")} ({(success ? Convert.FromBase64String(base64!).Length : 0)} bytes)",
                success ? "PASS" : "FAIL");
        }
        catch (Exception ex)
        {
            AppendLog($"截图验证异常: {ex.Message}", "FAIL");
        }
    }

    // ═══════════════════════════════════════════════
    //  Tab F — CronLab (定时任务)
    // ═══════════════════════════════════════════════

    /// <summary>Web 同体未启用时，顶部提示。</summary>
    private void UpdateWebCompanionBanner()
    {
        // IsInitialized is read on the calling thread. Only the visibility change is queued to the
        // Dispatcher at Background priority, so the banner updates after pending UI work.
        var ready = WebCronScheduler.Instance.IsInitialized;
        Dispatcher.InvokeAsync(() =>
        {
            BannerWebCompanion.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private async void BtnF_Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshCronListAsync();
    }

    private async Task RefreshCronListAsync()
    {
        // The banner is rechecked on every list refresh, so it reflects whether the scheduler is
        // initialized at that moment.
        UpdateWebCompanionBanner();
        AppendLog("刷新定时任务列表…", "INFO");
        try
        {
            var tasks = await WebCronScheduler.Instance.GetAllTasksAsync();
            // Each task is projected into a CronTaskViewModel. The enum status becomes its name,
            // and ToList fixes the snapshot so the list does not re-enumerate the query.
            LstF_Tasks.ItemsSource = tasks.Select(t => new CronTaskViewModel
            {
                TaskId = t.TaskId,
                TaskName = t.Definition.TaskName,
                TargetUrl = t.Definition.TargetUrl,
                CronExpression = t.Definition.CronExpression,
                Status = t.Status.ToString(),
            }).ToList();

            TxtF_TaskCount.Text = $"共 {tasks.Count} 个任务";
            // The running count is computed from the same snapshot as the total, so both numbers
            // describe one fetch.
            TxtF_RunningCount.Text = $"运行中: {tasks.Count(t => t.Status == Bridge.Web.CronTaskStatus.Running)}";

            AppendLog($"任务列表已刷新: {tasks.Count} 个", "PASS");
        }
        catch (Exception ex) { AppendLog("刷新失败: " + ex.Message, "FAIL"); }
    }

    private async void BtnF_AddTask_Click(object sender, RoutedEventArgs e)
    {
        var name    = TxtF_TaskName.Text.Trim();
        var url     = TxtF_TaskUrl.Text.Trim();
        var cronExpr = TxtF_CronExpr.Text.Trim();
        var level   = TxtF_NotifyLevel.Text.Trim();

        // Name, URL and cron expression are required. The notify level may be blank and is
        // defaulted below.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(cronExpr))
        { AppendLog("请填写任务名称、URL 和 Cron 表达式", "WARN"); return; }

        AppendLog($"新建任务: {name} ({cronExpr})…", "INFO");
        try
        {
            // 解析 Cron 表达式验证有效性
            if (!WebCronScheduler.TryParseCron(cronExpr, out var parsedCron))
            {
                AppendLog($"Cron 表达式无效: {cronExpr}", "FAIL");
                return;
            }

            var def = new CronTaskDefinition
            {
                TaskName         = name,
                TargetUrl        = url,
                CronExpression   = cronExpr,
                Keywords         = new List<string>(),
                NotifyLevel      = string.IsNullOrEmpty(level) ? "normal" : level,
            };
            // CancellationToken.None means this call has no timeout and cannot be cancelled from
            // here.
            var tempId = await WebCronScheduler.Instance.AddTaskAsync(def, CancellationToken.None);
            // An empty or null id is treated as the scheduler not being initialized. The method
            // logs WARN and returns without refreshing.
            if (string.IsNullOrEmpty(tempId))
            {
                AppendLog("创建任务失败: WebCronScheduler 尚未初始化（WebCompanion 未启用）", "WARN");
                return;
            }
            AppendLog($"任务已创建: {name}  id={tempId}", "PASS");
            // The list is refreshed only after a successful add, so the new task appears along
            // with updated counts.
            await RefreshCronListAsync();
        }
        catch (Exception ex) { AppendLog("创建任务失败: " + ex.Message, "FAIL"); }
    }

    private async void BtnF_PauseAll_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("暂停全部任务…", "INFO");
        try
        {
            // PauseAllAsync returns how many tasks it paused. Zero is logged as INFO rather than
            // as a failure.
            var paused = await WebCronScheduler.Instance.PauseAllAsync();
            AppendLog($"已暂停 {paused} 个任务", paused > 0 ? "PASS" : "INFO");
            await RefreshCronListAsync();
        }
        catch (Exception ex) { AppendLog("暂停失败: " + ex.Message, "FAIL"); }
    }

    private async void BtnF_ResumeAll_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("恢复全部任务…", "INFO");
        try
        {
            // Resuming takes a snapshot, filters it to Paused tasks, and resumes them one at a
            // time, in order.
            var paused = await WebCronScheduler.Instance.GetAllTasksAsync(false);
            int resumed = 0;
            foreach (var t in paused.Where(t => t.Status == Bridge.Web.CronTaskStatus.Paused))
            {
                // If one resume throws, the loop stops there. Tasks already resumed stay resumed,
                // but the log and the refresh below are skipped.
                await WebCronScheduler.Instance.ResumeTaskAsync(t.TaskId);
                resumed++;
            }
            AppendLog($"已恢复 {resumed} 个任务", resumed > 0 ? "PASS" : "INFO");
            await RefreshCronListAsync();
        }
        catch (Exception ex) { AppendLog("恢复失败: " + ex.Message, "FAIL"); }
    }

    private void BtnF_ValidateCron_Click(object sender, RoutedEventArgs e)
    {
        var expr = TxtF_CronExpr.Text.Trim();
        if (string.IsNullOrEmpty(expr))
        {
            AppendLog("请填写 Cron 表达式", "WARN");
            return;
        }

        // The expression is accepted only if parsing succeeds and also yields a non-null object.
        if (WebCronScheduler.TryParseCron(expr, out var cron) && cron != null)
        {
            // The next occurrence is computed from the current UTC instant, in the local time
            // zone. If there is no future occurrence, next is null and the time prints as empty.
            var next = cron.GetNextOccurrence(DateTimeOffset.UtcNow, TimeZoneInfo.Local);
            AppendLog($"Cron 有效: 「{expr}」  下次: {next?.ToLocalTime():yyyy-MM-dd HH:mm:ss}", "PASS");
        }
        else
        {
            AppendLog($"Cron 表达式无效: 「{expr}」", "FAIL");
        }
    }

    private async void BtnF_TaskPause_Click(object sender, RoutedEventArgs e)
    {
        // The task id comes from the button's Tag. A sender that is not a Button, or a Tag that is
        // not a string, makes the handler return silently.
        if (sender is not Button btn || btn.Tag is not string taskId) return;
        AppendLog($"暂停任务: {taskId.Substring(0, Math.Min(8, taskId.Length))}…", "INFO");
        try
        {
            // After a pause the whole list is reloaded rather than one row being patched, so the
            // status column comes from the scheduler.
            await WebCronScheduler.Instance.PauseTaskAsync(taskId);
            AppendLog("任务已暂停", "PASS");
            await RefreshCronListAsync();
        }
        catch (Exception ex) { AppendLog("暂停失败: " + ex.Message, "FAIL"); }
    }

    private async void BtnF_TaskDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string taskId) return;

        // As with profiles, the confirmation shows at most the first 8 characters of the id.
        // Answering No leaves the task untouched.
        if (MessageBox.Show($"确认删除任务 {taskId.Substring(0, Math.Min(8, taskId.Length))}…?", "确认",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            await WebCronScheduler.Instance.RemoveTaskAsync(taskId);
            AppendLog("任务已删除", "PASS");
            await RefreshCronListAsync();
        }
        catch (Exception ex) { AppendLog("删除失败: " + ex.Message, "FAIL"); }
    }

    // ═══════════════════════════════════════════════
    //  Tab G — Skills
    // ═══════════════════════════════════════════════

    private async void BtnG_ListSkills_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("列出所有 Skills…", "INFO");
        try
        {
            // Each skill is logged on its own line. A null TriggerPhrases list is shown as 0
            // trigger words instead of throwing.
            var skills = await SkillRegistry.Instance.GetAllSkillsAsync();
            AppendLog($"  共 {skills.Count} 个 Skill", "PASS");
            foreach (var s in skills)
                AppendLog($"    · [{s.SkillId}] {s.Title} ({s.TriggerPhrases?.Count ?? 0} 触发词)", "INFO");
        }
        catch (Exception ex) { AppendLog("列出 Skills 失败: " + ex.Message, "FAIL"); }
    }

    private async void BtnG_FindByTrigger_Click(object sender, RoutedEventArgs e)
    {
        var phrase = TxtG_Trigger.Text.Trim();
        if (string.IsNullOrEmpty(phrase)) { AppendLog("请输入触发词", "WARN"); return; }
        AppendLog($"按触发词查找: 「{phrase}」", "INFO");
        try
        {
            // The lookup yields a single skill or null. On a match its id is copied into
            // TxtG_SkillId, so a follow-up action can use it without retyping.
            var skill = await SkillRegistry.Instance.FindByTriggerAsync(phrase);
            if (skill != null)
            {
                AppendLog($"  匹配: [{skill.SkillId}] {skill.Title}", "PASS");
                TxtG_SkillId.Text = skill.SkillId;
            }
            else AppendLog("未找到匹配 Skill", "WARN");
        }
        catch (Exception ex) { AppendLog("查找失败: " + ex.Message, "FAIL"); }
    }

    private async void BtnG_ReloadSkills_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("重载 Skills…", "INFO");
        try
        {
            // The built-in skills are reloaded through the registry. Nothing here refreshes any
            // list, so the List button has to be pressed again to see the result.
            await SkillRegistry.Instance.LoadBuiltinSkillsAsync();
            AppendLog("Skills 已重载", "PASS");
        }
        catch (Exception ex) { AppendLog("重载失败: " + ex.Message, "FAIL"); }
    }

    private async void BtnG_SkillHistory_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[STUB] 执行历史 — SQLite skill_execution_history 列表 UI 待实现", "WARN");
        await Task.CompletedTask;
    }

    // ═══════════════════════════════════════════════
    //  工具函数 — Quick actions
    // ═══════════════════════════════════════════════

    private void QuickSkill(string id) { TxtG_SkillId.Text = id; TxtG_SkillParams.Text = "{}"; }
    /// <summary>
    /// Each quick button fills in a fixed skill id and resets the parameters to an empty JSON
    /// object, "{}".
    /// </summary>
    private void BtnG_SkillWebMonitor_Click(object sender, RoutedEventArgs e) => QuickSkill("web_monitor");
    private void BtnG_SkillMorningReport_Click(object sender, RoutedEventArgs e) => QuickSkill("morning_report");
    private void BtnG_SkillFormFill_Click(object sender, RoutedEventArgs e) => QuickSkill("form_fill");
    private void BtnG_SkillProfileCreate_Click(object sender, RoutedEventArgs e) => QuickSkill("profile_create");

    // ═══════════════════════════════════════════════
    //  Tab KF — Kernel Functions
    // ═══════════════════════════════════════════════

    private async void BtnG_KfCaptureCurrentPage_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[KF] CaptureCurrentPage…", "INFO");
        try
        {
            // The bridge readiness check runs first. When the bridge is not ready, the handler
            // logs FAIL and returns early.
            if (!AppState.Instance.IsBridgeReady) { AppendLog("Bridge 未就绪", "FAIL"); return; }
            AppendLog("[STUB] 工具 CaptureCurrentPage — 管线实例访问待 KernelBootstrap 公开接口", "WARN");
        }
        catch (Exception ex)
        {
            AppendLog($"KF 调用失败: {ex.Message}", "FAIL");
        }
        await Task.CompletedTask;
    }

    private async void BtnG_KfExecuteFormFill_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[STUB] KF: ExecuteFormFill — 需 ProfileId + URL 参数，待 UI 连接", "WARN");
        await Task.CompletedTask;
    }

    private async void BtnG_KfExportProfile_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[STUB] KF: ExportProfile — 需 Password + FilePath，待 UI 连接", "WARN");
        await Task.CompletedTask;
    }

    private async void BtnG_KfWebMonitorDashboard_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[KF] WebMonitorDashboard…", "INFO");
        try
        {
            if (!AppState.Instance.IsBridgeReady) { AppendLog("Bridge 未就绪", "FAIL"); return; }
            AppendLog("[STUB] 工具 WebMonitorDashboard — 管线实例访问待 KernelBootstrap 公开接口", "WARN");
        }
        catch (Exception ex)
        {
            AppendLog($"KF 调用失败: {ex.Message}", "FAIL");
        }
        await Task.CompletedTask;
    }

    private async void BtnG_KfUpdateWebMonitor_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[STUB] KF: UpdateWebMonitor — 需 TaskId + Action，待 UI 连接", "WARN");
        await Task.CompletedTask;
    }

    // ═══════════════════════════════════════════════
    //  Tab H — ClawX 状态
    // ═══════════════════════════════════════════════

    /// <summary>初始化 Tab H：订阅事件 + 立即刷新卡片</summary>
    private void InitClawXTab()
    {
        // The process card is filled synchronously. The gateway card is started in the background
        // and fills in when the health call returns.
        RefreshClawXProcCard();
        RefreshClawXGwCard(); // 异步触发，填充实时数据
        // Each call adds another PropertyChanged subscription, so this initializer is meant to run
        // once per window.
        AppState.Instance.PropertyChanged += OnAppStatePropertyChanged;
    }

    private void OnAppStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only ClawXStatus changes refresh the card. The refresh is queued to the Dispatcher
        // because the event may be raised from another thread.
        if (e.PropertyName != nameof(AppState.ClawXStatus)) return;
        Dispatcher.InvokeAsync(RefreshClawXProcCard, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RefreshClawXProcCard()
    {
        var status = AppState.Instance.ClawXStatus;
        var mgr = ClawXProcessManager.Instance;
        var pid = mgr.ProcessId;
        // Each known status maps to a display string. Any other value falls back to the enum
        // member's name.
        TxtH_ProcStatus.Text = (status switch
        {
            ClawXStatus.Connected        => "已连接",
            ClawXStatus.BridgeConnected  => "Bridge 已连接",
            ClawXStatus.Connecting       => "连接中…",
            ClawXStatus.Reconnecting     => "重新连接中…",
            ClawXStatus.Starting         => "启动中…",
            ClawXStatus.Error            => "连接失败",
            ClawXStatus.NotInstalled     => "未安装",
            ClawXStatus.NotRunning       => "未运行",
            ClawXStatus.NotSupported       => "不支持（LITE 版）",
            _                            => status.ToString(),
        });
        // One color marks the two connected states, a second marks NotInstalled and Error, and a
        // third covers every other state.
        TxtH_ProcStatus.Foreground = new SolidColorBrush(
            status is ClawXStatus.Connected or ClawXStatus.BridgeConnected
                ? Color.FromRgb(0x5C, 0xE6, 0x92)
                : status is ClawXStatus.NotInstalled or ClawXStatus.Error
                    ? Color.FromRgb(0xFC, 0xA5, 0xA5)
                    : Color.FromRgb(0x9A, 0xA0, 0xA6));

        TxtH_Pid.Text = pid?.ToString() ?? "—";

        // Memory is read only when the process manager reports a PID.
        if (pid.HasValue)
        {
            try
            {
                // GetProcessById throws if the process has already exited. The catch then shows a
                // dash instead of a stale value.
                using var proc = System.Diagnostics.Process.GetProcessById(pid.Value);
                // Integer division converts bytes to whole MiB and truncates: 157,286,400 bytes
                // shows 150 MB, and anything under 1,048,576 bytes shows 0 MB.
                var mb = proc.WorkingSet64 / 1048576;
                TxtH_Memory.Text = $"{mb} MB";
            }
            catch { TxtH_Memory.Text = "—"; }
        }
        else TxtH_Memory.Text = "—";

        var lastKnown = ConfigurationManager.Instance.Current.Clawx?.LastKnownVersion;
        // The version comes from the last value saved in configuration. A null or empty version
        // shows a dash.
        TxtH_Version.Text = lastKnown is { Length: > 0 } v ? v : "—";
    }

    private async Task RefreshClawXGwCardAsync()
    {
        ClawXHealth? health = null;
        try
        {
            // The health call is cancelled after 3 seconds. Any failure, including the timeout, is
            // swallowed and leaves health null, so the card shows dashes.
            using var cts = new CancellationTokenSource(3000);
            health = await ClawXBridge.Instance.GetHealthAsync(cts.Token);
        }
        catch { }

        // The UI is updated inside the Dispatcher because this method runs on a thread-pool thread
        // when started from RefreshClawXGwCard.
        await Dispatcher.InvokeAsync(() =>
        {
            var status = AppState.Instance.ClawXStatus;
            TxtH_BridgeStatus.Text = status.ToString();
            TxtH_BridgeStatus.Foreground = new SolidColorBrush(
                status is ClawXStatus.Connected or ClawXStatus.BridgeConnected
                    ? Color.FromRgb(0x5C, 0xE6, 0x92)
                    : Color.FromRgb(0x9A, 0xA0, 0xA6));

            if (health != null)
            {
                    TxtH_OcGwStatus.Text = health.OcGatewayStatus;
                    var uptime = health.UptimeSeconds;
                    // Uptime seconds are split into hours, minutes and seconds: 3725 gives 1, 2
                    // and 5, displayed as 01:02:05. Hours above 99 simply show more digits.
                    var h = uptime / 3600;
                    var m = (uptime % 3600) / 60;
                    var sec = uptime % 60;
                    TxtH_Uptime.Text = $"{h:D2}:{m:D2}:{sec:D2}";

                    // A non-empty reported version is written into the in-memory Clawx config. The
                    // process card then shows it as the last known version on later refreshes.
                    if (!string.IsNullOrEmpty(health.Version) && ConfigurationManager.Instance.Current.Clawx != null)
                    {
                        ConfigurationManager.Instance.Current.Clawx.LastKnownVersion = health.Version;
                    }
                    // The version text is set even when the reported version is empty, replacing
                    // what the process card displayed.
                    TxtH_Version.Text = health.Version;
            }
            else
            {
                TxtH_OcGwStatus.Text = "—";
                TxtH_Uptime.Text = "—";
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RefreshClawXGwCard()
    {
        // The gateway refresh runs on the thread pool and the task is discarded, so the caller,
        // such as InitClawXTab, is not blocked.
        _ = Task.Run(async () =>
        {
            await RefreshClawXGwCardAsync();
        });
    }

    private async void BtnH_RefreshStatus_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[H] 刷新 ClawX 状态…", "INFO");
        try
        {
            // The process card refresh is queued on the Dispatcher and awaited, then the gateway
            // card is awaited directly. Because health failures are swallowed inside, PASS is
            // logged even when the gateway could not be reached.
            await Dispatcher.InvokeAsync(RefreshClawXProcCard, System.Windows.Threading.DispatcherPriority.Background);
            await RefreshClawXGwCardAsync();
            AppendLog("[H] 状态刷新完成", "PASS");
        }
        catch (Exception ex)
        {
            AppendLog($"[H] 状态刷新失败: {ex.Message}", "FAIL");
        }
    }

    private async void BtnH_RefreshChannels_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[H] 查询频道列表…", "INFO");
        try
        {
            // The channel query is cancelled after 5 seconds. The resulting exception is caught
            // below and logged as FAIL.
            using var cts = new CancellationTokenSource(5000);
            var channels = await ClawXBridge.Instance.GetChannelsAsync(cts.Token);
            // The channel list and its count are both set inside the same Dispatcher call, so they
            // always describe the same result.
            await Dispatcher.InvokeAsync(() =>
            {
                ClawXChannelList.ItemsSource = channels;
                TxtH_ChannelCount.Text = $"频道数：{channels.Count}";
            }, System.Windows.Threading.DispatcherPriority.Background);
            AppendLog($"[H] 获取频道列表成功，共 {channels.Count} 个频道", "PASS");
        }
        catch (Exception ex)
        {
            AppendLog($"[H] 获取频道失败: {ex.Message}", "FAIL");
        }
    }
}
