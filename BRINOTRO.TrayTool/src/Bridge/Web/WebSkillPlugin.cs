/*
 * Exposes the web-assistant functions, each tagged with a BrinotroFunction name and Description
 * text, and each returning a Chinese reply string for the caller to show. The monitoring functions
 * work through the injected cron scheduler: creation builds a task definition, the report reads
 * each task's recent run history for one day, and the dashboard and update functions list, filter,
 * change or remove tasks. The form functions resolve a profile from the profile store and run
 * detection and preview through the form service, and only ExecuteFormFill goes on to fill the
 * page and record history. Profile creation, export and import, archive search and page capture
 * make up the rest. Most successful paths emit an event through the shared AgentEventEmitter
 * singleton before returning text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Web
{
    /// <summary>
    /// CW3.0（Web 数字信息管家）技能插件。
    /// OC 以 Skill 身份跨越"本地 <-> 网页 <-> 本地"的信息流动，
    /// 替用户简化繁琐操作，并把获来的资料整理保存到本地。
    /// 
    /// 核心能力：
    ///   CreateWebMonitor   — OC 创建网页定时监控任务
    ///   GetMorningReport   — OC 读取昨日/今日更新摘要
    ///   FillFormNow        — OC 检测并用户资料预览式填充表单
    ///   CreateProfileCard  — OC 创建用户资料档案
    ///   SearchWebArchive   — OC 从归档中语义检索相关信息
    /// </summary>
    public sealed class WebSkillPlugin
    {
        /// <summary>
        /// Injected once and readonly; every method shares these services, and no other per-call
        /// state is kept in fields.
        /// </summary>
        private readonly WebCronScheduler _cron;
        private readonly FormMateService _formMate;
        private readonly ProfileCardStore _profiles;
        private readonly ContentArchiver _archiver;

        /// <summary>
        /// Stores the dependencies exactly as given, with no null checks, so a null service only
        /// fails when a method that uses it runs.
        /// </summary>
        public WebSkillPlugin(
            WebCronScheduler cron,
            FormMateService formMate,
            ProfileCardStore profiles,
            ContentArchiver archiver)
        {
            _cron     = cron;
            _formMate = formMate;
            _profiles = profiles;
            _archiver = archiver;
        }

        // ═══════════════════════════════════════════════════════════
        // 能力 1: 创建网页定时监控
        // ═══════════════════════════════════════════════════════════

        [BrinotroFunction("CreateWebMonitor")]
        [Description("创建一个定时网页监控任务，OC 会按指定频率抓取目标页面，内容有变化时主动告知用户。")]
        public async Task<string> CreateWebMonitorAsync(
            [Description("要监控的网页 URL，例如 https://example.com/news")] string targetUrl,
            [Description("关注的关键词，多个词用逗号分隔，留空则监控所有变化")] string keywords = "",
            [Description("检查频率，标准 Cron 表达式，例如 '0 8 * * *'（每天8点）")] string cronSchedule = "0 8 * * *",
            [Description("通知级别：quiet/normal/urgent")] string notifyLevel = "normal",
            [Description("任务名称，留空则自动生成")] string taskName = "",
            CancellationToken ct = default)
        {
            // 基础校验
            if (string.IsNullOrWhiteSpace(targetUrl))
                return "请告诉我要监控哪个网页的地址~";

            if (!targetUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                targetUrl = "https://" + targetUrl;

            // 校验 URL 可达性
            bool accessible = await WebApiAdapter.CheckUrlAccessibleAsync(targetUrl, ct);
            // The reachability result is only logged. A failed check does not stop the task from
            // being created.
            if (!accessible)
                Logger.Warning("[WebSkillPlugin] 目标 URL 当前不可达: " + targetUrl + "（仍创建任务）", "CreateWebMonitorAsync");

            // Splits on ASCII and full-width commas and semicolons and on spaces, then trims and
            // drops empty pieces. For example "AI，价格; 手机" gives [AI, 价格, 手机], and an empty string
            // gives an empty list, which the reply below describes as watching all changes.
            var keywordList = keywords.Split(new[] { ',', '，', ' ', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(k => k.Trim())
                                      .Where(k => k.Length > 0)
                                      .ToList();

            if (string.IsNullOrWhiteSpace(taskName))
            {
                try
                {
                    // new Uri throws on input it cannot parse. The catch then falls back to the
                    // first 30 characters of the URL string, or the whole string if it is shorter.
                    var hostPart = new Uri(targetUrl).Host;
                    taskName = hostPart;
                }
                catch { taskName = targetUrl.Substring(0, Math.Min(30, targetUrl.Length)); }

                if (keywordList.Count > 0)
                    taskName += " · " + string.Join("/", keywordList.Take(2));
            }

            // Only the name is trimmed here. The cron expression and notify level are passed to
            // the scheduler as received, with no validation in this method.
            var def = new CronTaskDefinition
            {
                TaskName = taskName.Trim(),
                TargetUrl = targetUrl,
                Keywords = keywordList,
                CronExpression = cronSchedule,
                NotifyLevel = notifyLevel
            };

            try
            {
                // AddTaskAsync returns the new ID. The full task list is then read again to find
                // that entry and its computed NextRunAt. If either is missing, the reply uses the
                // placeholder phrase instead of a time.
                var taskId = await _cron.AddTaskAsync(def, ct);
                var createdTask = (await _cron.GetAllTasksAsync(false, ct)).FirstOrDefault(t => t.TaskId == taskId);
                // NextRunAt is converted to local time and formatted as month, day, hour and
                // minute for the user-facing sentence.
                var nextRunLocal = createdTask?.NextRunAt?.ToLocalTime().ToString("MM月dd日 HH:mm") ?? "下一个触发时间";

                // The CronExpr field of this payload is filled with NextRunAt in round-trip "O"
                // format, or with an empty string when no next run is known.
                AgentEventEmitter.Instance.Emit(kind: "web_cron_created", payload: new WebCronCreatedPayload(
                    TaskId:    taskId,
                    TaskName:  def.TaskName,
                    TargetUrl: targetUrl,
                    CronExpr:  createdTask?.NextRunAt?.ToString("O") ?? string.Empty,
                    Greeting:  $"好，我已经开始帮你盯着「{def.TaskName}」了！"));

                // The keyword hint lists every parsed keyword joined with 、. With no keywords, it
                // says that all content changes are watched.
                var keywordHint = keywordList.Count > 0
                    ? $"，重点关注关键词：{string.Join("、", keywordList)}"
                    : "，监控所有内容变化";

                return $"搞定！我会从 {nextRunLocal} 开始，定时帮你查看「{def.TaskName}」{keywordHint}。" +
                       $"有更新了我第一时间告诉你~";
            }
            catch (Exception ex)
            {
                // Any exception from adding or reading tasks is logged and its message is returned
                // in the reply instead of being rethrown.
                Logger.Error("[WebSkillPlugin] 创建监控任务失败: " + ex.Message, "CreateWebMonitorAsync");
                return "创建监控任务时遇到问题：" + ex.Message + "。请稍后再试一次？";
            }
        }

        // ═══════════════════════════════════════════════════════════
        // 能力 2: 获取早/晚间更新摘要
        // ═══════════════════════════════════════════════════════════

        [BrinotroFunction("GetMorningReport")]
        [Description("查看 OC 整理的网页监控更新摘要（晨报）。可指定查看今天、昨天或特定日期。")]
        public async Task<string> GetMorningReportAsync(
            [Description("查看日期：today（今天）/ yesterday（昨天）/ 或 yyyy-MM-dd 格式")] string date = "today",
            CancellationToken ct = default)
        {
            DateTime targetDate;
            // English and Chinese words pick yesterday or today, and an empty string also means
            // today. Any other text goes to DateTime.TryParse under the current culture, and an
            // unparseable value such as "abc" quietly falls back to today.
            switch (date)
            {
                case "yesterday" or "昨天":
                    targetDate = DateTime.Today.AddDays(-1);
                    break;
                case "today" or "今天" or "":
                    targetDate = DateTime.Today;
                    break;
                default:
                    if (!DateTime.TryParse(date, out targetDate))
                        targetDate = DateTime.Today;
                    break;
            }

            // Local midnight of the chosen day is converted to UTC, giving a half-open window
            // [dayStart, dayEnd) that is compared directly against each ExecutedAt. At UTC+8, for
            // example, the window runs from 16:00 UTC the day before to 16:00 UTC on the chosen
            // day.
            var dayStart = targetDate.Date.ToUniversalTime();
            var dayEnd   = dayStart.AddDays(1);

            // Every task is listed, and each task's history is then fetched in turn, with 10
            // records requested per task.
            var allTasks = await _cron.GetAllTasksAsync(false, ct);
            var sb = new StringBuilder();
            int totalItems = 0;
            var monitorTasks = allTasks;

            foreach (var task in monitorTasks)
            {
                // Only successful runs inside the window that produced at least one item count.
                var results = (await _cron.GetTaskHistoryAsync(task.TaskId, 10, ct))
                    .Where(r => r.ExecutedAt >= dayStart && r.ExecutedAt < dayEnd && r.Success && r.ItemCount > 0)
                    .ToList();

                // Tasks with no qualifying run add nothing, not even a header line.
                if (results.Count == 0) continue;

                // Only the latest qualifying run of each task is used, so totalItems adds one run
                // per task. A task with runs of 4 and then 6 items that day adds 6, not 10.
                var latestResult = results.OrderByDescending(r => r.ExecutedAt).First();
                totalItems += latestResult.ItemCount;

                sb.AppendLine($"**{task.Definition.TaskName}**（{latestResult.ItemCount} 条更新）");

                // The summary is shown as its first three items. JSON that fails to parse is
                // swallowed, so the task header and count still appear without bullets.
                if (!string.IsNullOrEmpty(latestResult.SummaryJson))
                {
                    try
                    {
                        var items = JsonSerializer.Deserialize<List<CronSummaryItem>>(
                            latestResult.SummaryJson, JsonOptions.Default);
                        if (items != null)
                        {
                            foreach (var item in items.Take(3))
                                sb.AppendLine($"  • {item.Summary}");
                        }
                    }
                    catch { }
                }

                sb.AppendLine();
            }

            // An empty builder means no task qualified. The reply names the day as 今天 or as month
            // and day.
            if (sb.Length == 0)
                return (targetDate == DateTime.Today ? "今天" : targetDate.ToString("MM月dd日")) +
                       "暂时没有新的网页更新记录。要不要先建一个监控任务？";

            // The report event uses an anonymous payload that carries the date as yyyy-MM-dd, the
            // item total and the same text that is returned.
            AgentEventEmitter.Instance.Emit(kind: "web_morning_report",
                payload: new { date = targetDate.ToString("yyyy-MM-dd"), totalItems, contentText = sb.ToString() });

            var dateLabel = targetDate == DateTime.Today ? "今天" : targetDate.ToString("MM月dd日");
            return $"好，我来汇报 {dateLabel} 的情况！共有 {totalItems} 条更新：\n\n{sb}";
        }

        // ═══════════════════════════════════════════════════════════
        // 能力 3: FormMate — 表单检测与填充预览
        // ═══════════════════════════════════════════════════════════

        [BrinotroFunction("FillFormNow")]
        [Description("检测当前浏览器页面的表单结构，用指定的个人信息档案匹配字段，生成填充预览供用户确认。不会自动执行填充。")]
        public async Task<string> FillFormNowAsync(
            [Description("页面 HTML 内容（由 RPA 层传入），或留空则通过 CDP 自动获取")] string pageHtml = "",
            [Description("当前页面 URL，用于日志和域名缓存")] string pageUrl = "",
            [Description("使用哪个档案（名称或 ID），留空使用默认活跃档案")] string profileName = "",
            CancellationToken ct = default)
        {
            // A given name takes precedence. If no profile matches it, the method returns an error
            // rather than falling back to the active profile.
            ProfileCard? profile = null;
            if (!string.IsNullOrWhiteSpace(profileName))
            {
                profile = _profiles.FindProfileByName(profileName);
                if (profile == null)
                    return $"找不到名为「{profileName}」的档案，检查一下名字对不对？";
            }
            else
            {
                profile = _profiles.ActiveProfile;
                if (profile == null)
                    return "你还没有创建个人信息档案呢！用「创建个人档案」命令先建一套信息，以后填表就轻松啦~";
            }

            // This method does not capture the page itself, so an empty HTML argument ends the
            // call with a request for HTML.
            if (string.IsNullOrWhiteSpace(pageHtml))
                return "需要当前页面的 HTML 内容才能分析表单，请确保通过 RPA 浏览器桥接调用~";

            // Detection can stop the flow in two ways: with zero fields, or with ShouldTrigger
            // false. In the second case the service's SuggestPrompt is returned verbatim.
            var detectResult = await _formMate.DetectFormAsync(pageHtml, ct);
            if (detectResult.Fields.Count == 0)
                return "这个页面好像没有找到可以填写的表单字段诶~";

            if (!detectResult.ShouldTrigger)
                return detectResult.SuggestPrompt;

            // The preview matches profile fields against the detected fields. Nothing is typed
            // into the page here.
            var preview = await _formMate.BuildFillPreviewAsync(detectResult, profile.ProfileId, pageUrl, ct);

            // Two events go out in order: first the detection summary, then the preview counts and
            // matches under web_form_filled.
            AgentEventEmitter.Instance.Emit(kind: "web_form_detected",
                payload: new WebFormDetectedPayload(
                    PageUrl: pageUrl,
                    FormType: detectResult.Type.ToString(),
                    SuggestPrompt: detectResult.SuggestPrompt,
                    TotalFields: detectResult.Fields.Count));

            AgentEventEmitter.Instance.Emit(kind: "web_form_filled",
                payload: new WebFormFilledPayload(
                    PageUrl: pageUrl,
                    ProfileName: profile.ProfileName,
                    MatchedCount: preview.MatchedCount,
                    UnmatchedCount: preview.UnmatchedCount,
                    Matches: preview.Matches.ToArray()));

            var previewSb = new StringBuilder();
            // The reply reports the localized form type and field count, then the matched count,
            // and shows the sensitive and unmatched lines only when those counts are above zero.
            previewSb.AppendLine($"好，我分析了这个{LocalizeFormType(detectResult.Type)}（共 {detectResult.Fields.Count} 个字段）：");
            previewSb.AppendLine();
            previewSb.AppendLine($"✅ 用「{profile.ProfileName}」档案可以填 **{preview.MatchedCount}** 个字段");
            if (preview.SensitiveCount > 0)
                previewSb.AppendLine($"🔒 {preview.SensitiveCount} 个密码/安全字段不会自动填（安全原因）");
            if (preview.UnmatchedCount > 0)
                previewSb.AppendLine($"❓ **{preview.UnmatchedCount}** 个字段没找到匹配，需要你手动填");
            previewSb.AppendLine();
            previewSb.AppendLine("要我帮你填吗？确认后我马上动手~");

            // TrimEnd removes the newline left by the final AppendLine.
            return previewSb.ToString().TrimEnd();
        }

        // ═══════════════════════════════════════════════════════════
        // 能力 4: 创建用户资料档案
        // ═══════════════════════════════════════════════════════════

        [BrinotroFunction("CreateProfileCard")]
        [Description("创建一套个人信息档案，用于 FormMate 自动填表。支持传入 JSON 格式的字段数据批量创建。")]
        public async Task<string> CreateProfileCardAsync(
            [Description("档案名称，例如「工作用」「注册用」「购物收货」")] string profileName,
            [Description("档案字段数据（可选）：JSON 格式，key 为字段名，value 为字段值。例如 {\"email\":\"a@b.com\",\"phoneNumber\":\"13800138000\"}")] string fieldsJson = "",
            [Description("是否设为默认活跃档案")] bool setAsActive = true,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(profileName))
                return "档案名称不能为空，比如「工作用」「注册用」这样的名字都挺好的~";

            try
            {
                // The profile is created with the trimmed name before any fields are applied.
                // Later field changes are made in memory and saved only if at least one field was
                // set.
                var profile = await _profiles.CreateProfileAsync(profileName.Trim(), ct);

                if (!string.IsNullOrWhiteSpace(fieldsJson))
                {
                    // ApplyFieldsJson returns false on invalid JSON or when no value is set. In
                    // that case no save happens and the profile stays as CreateProfileAsync left
                    // it.
                    var filled = ApplyFieldsJson(profile, fieldsJson);
                    if (filled)
                        await _profiles.SaveProfileAsync(profile, ct);
                }

                // The new profile becomes active only when setAsActive is true.
                if (setAsActive && _profiles.ProfileCount >= 1)
                    await _profiles.SetActiveProfileAsync(profile.ProfileId, ct);

                // Flatten is called once for the event and again for the reply. Both counts are
                // taken from the profile after any fields were applied.
                AgentEventEmitter.Instance.Emit(kind: "web_profile_created",
                    payload: new { profileId = profile.ProfileId, profileName = profile.ProfileName,
                                   fieldCount = ProfileCardStore.Flatten(profile).Count });

                var filledCount = ProfileCardStore.Flatten(profile).Count;
                var activeNote = setAsActive ? "，已设为默认档案" : string.Empty;

                // A count of zero gives the empty-framework reply instead of the filled-count
                // reply.
                return filledCount > 0
                    ? $"「{profileName}」档案创建好了！填了 {filledCount} 个字段{activeNote}。以后填表就用这套信息啦~"
                    : $"「{profileName}」档案框架已建好{activeNote}。你可以继续告诉我各种信息，我来帮你填进去！";
            }
            catch (Exception ex)
            {
                // If the failure happens after CreateProfileAsync has succeeded, the created
                // profile is not removed here, and the reply only passes on the exception message.
                Logger.Error("[WebSkillPlugin] 创建档案失败: " + ex.Message, "CreateProfileCardAsync");
                return "创建档案时出了点问题：" + ex.Message + "。稍后再试？";
            }
        }

        // ═══════════════════════════════════════════════════════════
        // 能力 5: 从归档中语义检索
        // ═══════════════════════════════════════════════════════════

        [BrinotroFunction("SearchWebArchive")]
        [Description("在已归档的网页内容中语义检索，找到过往 OC 收集的相关信息。")]
        public async Task<string> SearchWebArchiveAsync(
            [Description("检索问题，例如「最近有什么 AI 新闻」「那个商品上次的价格是多少」")] string query,
            [Description("最多返回几条结果（1-10）")] int topK = 5,
            [Description("最低相似度阈值（0.0-1.0），默认 0.1")] float minScore = 0.1f,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(query))
                return "你想查什么呢？告诉我关键词或问题吧~";

            // topK is clamped into 1..10, so 0 becomes 1 and 25 becomes 10. minScore is passed
            // through unchanged.
            topK = Math.Clamp(topK, 1, 10);

            try
            {
                // The "web_" category prefix limits the search to entries stored under web
                // categories.
                var results = await VectorMemoryService.Instance.SearchAsync(
                    query: query,
                    topK: topK,
                    minScore: minScore,
                    ct: ct,
                    categoryPrefix: "web_");

                if (results.Count == 0)
                    return $"在我的网页记忆里没找到「{query}」相关的内容。要不要先建几个监控任务，让我开始帮你收集资料？";

                var matchSb = new StringBuilder();
                matchSb.AppendLine($"找到 {results.Count} 条相关记录：");
                matchSb.AppendLine();
                // Each result is numbered from 1 and shows its tier and importance on a header
                // line.
                for (int i = 0; i < results.Count; i++)
                {
                    var r = results[i];
                    matchSb.AppendLine($"{i + 1}. [{r.Tier} 层 | 重要性 {r.Importance}/10]");
                    // Content is cut to its first 200 characters. Shorter content is shown whole.
                    matchSb.AppendLine($"   {r.Content.Substring(0, Math.Min(200, r.Content.Length))}");
                    matchSb.AppendLine();
                }
                return matchSb.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                // Search failures are logged as warnings and reported in the reply with the
                // exception message.
                Logger.Warning("[WebSkillPlugin] 归档检索失败: " + ex.Message, "SearchWebArchiveAsync");
                return "检索时遇到问题：" + ex.Message;
            }
        }

        /// <summary>实际执行表单填写（用户确认后触发）。</summary>
        [BrinotroFunction("ExecuteFormFill")]
        [Description("S03：在用户确认预览后，通过浏览器自动化（CDP/UIA3）实际执行表单字段填写，并截图验证结果。需要先调用 FillFormNow 生成预览。")]
        public async Task<string> ExecuteFormFillAsync(
            [Description("要填写的页面 URL（由 FillFormNow 返回上下文中获取）")] string pageUrl = "",
            [Description("页面 HTML 内容（可选，留空则自动通过 CDP 采集）")] string pageHtml = "",
            [Description("使用哪个档案（名称或 ID），留空使用默认活跃档案")] string profileName = "",
            [Description("填写完成后是否截图验证（默认 true）")] bool takeScreenshot = true,
            CancellationToken ct = default)
        {
            // 确定档案
            ProfileCard? profile = string.IsNullOrWhiteSpace(profileName)
                ? _profiles.ActiveProfile
                : _profiles.FindProfileByName(profileName);

            // With no name, a missing active profile and an unknown named profile each get their
            // own message.
            if (profile == null)
                return string.IsNullOrWhiteSpace(profileName)
                    ? "没有找到可用的个人档案，请先用「创建个人档案」命令建一套信息~"
                    : $"找不到名为「{profileName}」的档案。";

            // 获取页面 HTML（CDP 优先）
            if (string.IsNullOrWhiteSpace(pageHtml))
            {
                // When no HTML is supplied, the page capture service is asked for it, and an empty
                // result ends the call.
                pageHtml = await WebPageCapture.Instance.GetPageHtmlAsync(ct);
                if (string.IsNullOrEmpty(pageHtml))
                    return "无法获取当前页面内容，请确认浏览器已以 --remote-debugging-port=9222 启动，或手动传入页面 HTML。";
            }

            // 自动获取 pageUrl
            if (string.IsNullOrWhiteSpace(pageUrl))
                pageUrl = await WebPageCapture.Instance.GetActiveTabUrlAsync(ct);

            // 检测表单
            var detectResult = await _formMate.DetectFormAsync(pageHtml, ct);
            // The same detection checks as FillFormNow run here, on the supplied or captured HTML.
            if (detectResult.Fields.Count == 0)
                return "页面中没有检测到可填写的表单字段。";

            if (!detectResult.ShouldTrigger)
                return detectResult.SuggestPrompt;

            // 匹配字段
            var preview = await _formMate.BuildFillPreviewAsync(detectResult, profile.ProfileId, pageUrl, ct);
            // A preview with zero matches stops the call before any fill is attempted.
            if (preview.MatchedCount == 0)
                return "没有找到可以匹配的字段，这个表单的字段名称可能比较特殊，需要你手动填写。";

            // After logging, the fill runs from the preview. History is then recorded with the
            // whole milliseconds of the elapsed time, truncated by the cast, whatever the fill
            // outcome was.
            Logger.Info($"[WebSkillPlugin] S03 执行填写: url={pageUrl} matched={preview.MatchedCount}", "ExecuteFormFillAsync");

            // 执行填写
            var execResult = await _formMate.ExecuteFillAsync(preview, pageUrl, takeScreenshot, ct);

            // 记录历史
            await _formMate.RecordFillAsync(profile.ProfileId, pageUrl, detectResult.Type.ToString(),
                preview.Matches, (long)execResult.ElapsedTime.TotalMilliseconds, ct);

            // The reply text comes entirely from the executor's summary of the fill result.
            return FormMateExecutor.BuildOcSummary(execResult);
        }

        /// <summary>导出个人信息档案（加密 .feaiaprofile 文件）。</summary>
        [BrinotroFunction("ExportProfile")]
        [Description("S03：将个人信息档案导出为加密的 .feaiaprofile 文件，支持跨机迁移和备份。需要设置一个保护密码。")]
        public async Task<string> ExportProfileAsync(
            [Description("要导出的档案名称，留空导出当前活跃档案，输入 '全部' 导出所有档案")] string profileName = "",
            [Description("保护密码（最少 8 位，用于加密档案文件）")] string password = "",
            [Description("导出文件路径，留空自动保存到 Downloads 文件夹")] string outputPath = "",
            CancellationToken ct = default)
        {
            // The password is checked before anything else. Blank and short values each get their
            // own reply.
            if (string.IsNullOrWhiteSpace(password))
                return "请设置一个导出密码（最少 8 位），用来保护档案文件的安全~";

            // Length is counted in .NET chars (UTF-16 code units), so 7 characters are rejected
            // and 8 are accepted.
            if (password.Length < 8)
                return "密码太短了，至少需要 8 个字符才够安全~";

            // 自动生成输出路径
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                // For the path suggestion, an empty name or 全部 gives a null hint. Any other name
                // is passed on as the hint.
                var profileNameHint = profileName.Length > 0 && profileName != "全部" ? profileName : null;
                outputPath = ProfileExporter.SuggestExportPath(profileNameHint);
            }

            ProfileExportResult exportResult;
            var exporter = ProfileExporter.Instance;

            // An empty name, 全部 or "all" exports every profile. Any other value is looked up by
            // name.
            if (string.IsNullOrWhiteSpace(profileName) || profileName == "全部" || profileName == "all")
            {
                exportResult = await exporter.ExportAllAsync(password, outputPath, ct);
            }
            else
            {
                // An unknown name leaves profile null, so a null ID is passed on, and the
                // exporter's result decides what happens.
                var profile = _profiles.FindProfileByName(profileName);
                exportResult = await exporter.ExportProfileAsync(profile?.ProfileId, password, outputPath, ct);
            }

            // A failed export returns the exporter's error message and emits no event.
            if (!exportResult.Success)
                return $"导出失败了：{exportResult.ErrorMessage}\n如果路径有问题，可以指定一个具体的文件路径试试。";

            AgentEventEmitter.Instance.Emit(kind: "web_profile_exported",
                payload: new WebProfileExportedPayload(
                    ExportedCount: exportResult.ExportedCount,
                    OutputPath: exportResult.FilePath,
                    GreetingText: $"成功导出 {exportResult.ExportedCount} 个档案到本地文件"));

            // The reply shows both the full path the exporter reports and the bare file name.
            var fileName = Path.GetFileName(exportResult.FilePath);
            return $"导出完成！共 {exportResult.ExportedCount} 个档案已加密保存到：\n`{exportResult.FilePath}`\n\n" +
                   $"文件名：**{fileName}**\n" +
                   $"请妥善保存密码，没有密码将无法导入这个文件。";
        }

        /// <summary>导入个人信息档案（从 .feaiaprofile 文件）。</summary>
        [BrinotroFunction("ImportProfile")]
        [Description("S03：从 .feaiaprofile 加密文件导入个人信息档案。支持跨机迁移和备份恢复。")]
        public async Task<string> ImportProfileAsync(
            [Description("要导入的 .feaiaprofile 文件路径")] string filePath,
            [Description("导出时设置的保护密码")] string password = "",
            [Description("档案冲突时的处理方式：skip（跳过）/ overwrite（覆盖）/ rename（重命名）")] string conflictMode = "skip",
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return "请告诉我要导入哪个文件的路径~";

            if (string.IsNullOrWhiteSpace(password))
                return "需要输入导出时设置的密码才能解密档案文件~";

            // The mode is matched after lowercasing. Unrecognized values such as "merge" fall back
            // to Skip.
            var mode = conflictMode.ToLowerInvariant() switch
            {
                "overwrite" or "覆盖" => ImportConflictMode.Overwrite,
                "rename" or "重命名"  => ImportConflictMode.Rename,
                _                     => ImportConflictMode.Skip
            };

            // Decryption, conflict handling and counting all happen in the exporter. This method
            // only maps the result to text and an event.
            var importResult = await ProfileExporter.Instance.ImportProfileAsync(filePath, password, mode, ct);

            // A failed import returns the exporter's error message and emits no event.
            if (!importResult.Success)
                return $"导入失败：{importResult.ErrorMessage}\n请确认文件路径正确、密码无误，且文件格式为 .feaiaprofile。";

            AgentEventEmitter.Instance.Emit(kind: "web_profile_imported",
                payload: new WebProfileImportedPayload(
                    ImportedCount: importResult.ImportedCount,
                    SkippedCount: importResult.SkippedCount,
                    OverwrittenCount: importResult.OverwrittenCount,
                    GreetingText: $"导入 {importResult.ImportedCount} 个档案，跳过 {importResult.SkippedCount} 个"));

            // Each count line is added only when that count is above zero, so a result with all
            // counts at zero returns just the heading.
            var resultSb = new StringBuilder();
            resultSb.AppendLine($"导入完成！");
            if (importResult.ImportedCount > 0)
                resultSb.AppendLine($"  ✅ 新导入：{importResult.ImportedCount} 个档案");
            if (importResult.OverwrittenCount > 0)
                resultSb.AppendLine($"  🔄 覆盖更新：{importResult.OverwrittenCount} 个档案");
            if (importResult.SkippedCount > 0)
                resultSb.AppendLine($"  ⏭️ 跳过（已存在）：{importResult.SkippedCount} 个档案");
            return resultSb.ToString().TrimEnd();
        }

        /// <summary>截取当前页面截图（CDP 优先，GDI 备选）。</summary>
        [BrinotroFunction("CaptureCurrentPage")]
        [Description("S03：截取当前浏览器页面截图，发送到 Unity 画布展示。支持全页截图或指定元素区域截图。")]
        public async Task<string> CaptureCurrentPageAsync(
            [Description("截图区域：'full'（全页）或 CSS Selector（如 '#main-content'）")] string target = "full",
            CancellationToken ct = default)
        {
            string? screenshotBase64;
            string captureType;

            // Only the exact string "full", or blank input, captures the whole page. Anything
            // else, including "Full", is passed on as an element selector.
            if (target == "full" || string.IsNullOrWhiteSpace(target))
            {
                screenshotBase64 = await WebPageCapture.Instance.CapturePageAsync(ct);
                captureType = "full";
            }
            else
            {
                screenshotBase64 = await WebPageCapture.Instance.CaptureElementAsync(target, ct);
                captureType = "element";
            }

            // A null or empty capture result ends the call before any event is emitted.
            if (string.IsNullOrEmpty(screenshotBase64))
                return "截图失败，可能浏览器 CDP 调试端口未开启，或者没有活跃的浏览器页面。\n提示：以 --remote-debugging-port=9222 参数启动浏览器后重试。";

            var pageUrl = await WebPageCapture.Instance.GetActiveTabUrlAsync(ct);
            // The source label is inferred afterwards from whether an active tab URL could be
            // read: "cdp" when it is non-empty, otherwise "gdi".
            var captureSource = !string.IsNullOrEmpty(pageUrl) ? "cdp" : "gdi";

            AgentEventEmitter.Instance.Emit(kind: "web_page_captured",
                payload: new WebPageCapturedPayload(
                    PageUrl: pageUrl,
                    ScreenshotBase64: screenshotBase64,
                    CaptureType: captureType,
                    CaptureSource: captureSource));

            // The reply names either the whole page or the selector that was captured, followed by
            // the current page URL.
            var typeHint = captureType == "full" ? "整页截图" : $"「{target}」区域截图";
            return $"截图完成！{typeHint}已发送到画布，你可以在 Unity 界面查看。\n当前页面：{pageUrl}";
        }

        // ── 能力 ──────────────────────────────────────────────────────────────

        /// <summary>监控面板——列出所有网页监控任务的当前状态。</summary>
        [BrinotroFunction("WebMonitorDashboard")]
        [Description("S04：查询所有网页监控任务的当前状态，返回面板摘要（任务名称/URL/运行状态/最近结果）。")]
        public async Task<string> WebMonitorDashboardAsync(
            [Description("过滤条件：'all'（全部）、'active'（运行中）、'paused'（已暂停）、'error'（最近失败）")] string filter = "all",
            CancellationToken ct = default)
        {
            // An empty task list returns the getting-started hint before any filtering happens.
            var allTasks  = await _cron.GetAllTasksAsync(false, ct);
            if (allTasks.Count == 0)
                return "目前还没有设置任何网页监控任务。\n你可以让我「帮你监控某个网页，每天XX点汇报」来创建第一个监控。";

            // 筛选
            IEnumerable<CronTaskEntry> filtered = filter.ToLowerInvariant() switch
            {
                "active"  => allTasks.Where(t => t.Status == CronTaskStatus.Active || t.Status == CronTaskStatus.Running),
                "paused"  => allTasks.Where(t => t.Status == CronTaskStatus.Paused),
                "error"   => allTasks.Where(t => t.RetryCount > 0 || t.Status == CronTaskStatus.Suspended),
                _         => allTasks
            };

            // Status is reduced to three labels. Paused maps to paused and Suspended maps to
            // error, while every other status, including Running, maps to active. A task that the
            // error filter matched only by RetryCount > 0 therefore still shows as active.
            var items = filtered.Select(t => new WebMonitorSummaryItem
            {
                TaskId    = t.TaskId,
                Name      = t.Definition.TaskName,
                Url       = t.Definition.TargetUrl,
                CronExpr  = t.Definition.CronExpression,
                Status    = t.Status switch
                {
                    CronTaskStatus.Paused    => "paused",
                    CronTaskStatus.Suspended => "error",
                    _                        => "active"
                },
                LastRunAt = t.LastRunAt.HasValue
                    ? new DateTimeOffset(t.LastRunAt.Value, TimeSpan.Zero).ToUnixTimeMilliseconds() : 0L,
                LastResultOk = t.RetryCount == 0,
                RunCount  = 0,
                FailCount = t.RetryCount
            }).ToArray();

            var sb = new System.Text.StringBuilder();
            // total counts all tasks, while the three status counts come from the filtered items.
            // With 5 tasks, 2 of them paused, the "paused" filter reports 5 tasks: 0 active, 2
            // paused.
            var total  = allTasks.Count;
            var active = items.Count(s => s.Status == "active");
            var paused = items.Count(s => s.Status == "paused");
            var error  = items.Count(s => s.Status == "error");

            sb.AppendLine($"当前共有 {total} 个网页监控任务：{active} 个运行中，{paused} 个已暂停{(error > 0 ? $"，{error} 个最近失败" : "")}。");

            // When the filter leaves nothing, the summary line is followed by a note that names
            // the filter.
            if (items.Length == 0)
            {
                sb.AppendLine($"（筛选条件「{filter}」下暂无任务。）");
            }
            else
            {
                sb.AppendLine();
                // At most 10 items are listed. LastRunAt of 0 is shown as never run; other values
                // are converted back to local time.
                foreach (var item in items.Take(10))
                {
                    var icon = item.Status switch { "active" => "[运行]", "paused" => "[暂停]", "error" => "[失败]", _ => "[未知]" };
                    var lastRun = item.LastRunAt > 0
                        ? DateTimeOffset.FromUnixTimeMilliseconds(item.LastRunAt).LocalDateTime.ToString("MM/dd HH:mm")
                        : "从未运行";
                    sb.AppendLine($"  {icon} {item.Name}");
                    // URLs longer than 50 characters are cut to 50 and followed by "...".
                    sb.AppendLine($"       URL: {TruncateUrl(item.Url, 50)}");
                    sb.AppendLine($"       频率: {item.CronExpr}  上次: {lastRun}  总运行: {item.RunCount}次");
                }
                // Items beyond the first 10 are reported only as a count.
                if (items.Length > 10) sb.AppendLine($"  ...还有 {items.Length - 10} 个任务未显示。");
            }

            var resultText = sb.ToString().TrimEnd();
            // The event carries every filtered item, not just the 10 that are listed, together
            // with the final text.
            AgentEventEmitter.Instance.Emit(kind: "web_monitor_dashboard",
                payload: new WebMonitorDashboardPayload(Items: items, DashboardText: resultText));
            return resultText;
        }

        /// <summary>更新/暂停/恢复/删除网页监控任务。</summary>
        [BrinotroFunction("UpdateWebMonitor")]
        [Description("S04：更新、暂停、恢复或删除已有的网页监控任务。支持修改监控频率（Cron 表达式）。")]
        public async Task<string> UpdateWebMonitorAsync(
            [Description("要操作的任务 ID 或名称（支持模糊名称匹配）")] string taskIdOrName,
            [Description("操作类型：'pause'（暂停）、'resume'（恢复）、'reschedule'（修改频率）、'delete'（删除）")] string action,
            [Description("新的 Cron 表达式（仅 action=reschedule 时需要，如 '0 9 * * *'）")] string newCronExpr = "",
            CancellationToken ct = default)
        {
            // The action is lowercased and trimmed, so " Pause " matches "pause".
            action = action.ToLowerInvariant().Trim();

            // 查找任务：ID 精确匹配或名称模糊匹配，取第一个
            var allTasks = await _cron.GetAllTasksAsync(false, ct);
            // The first task in list order whose ID matches exactly or whose name contains the
            // input (case-insensitive) is chosen. "news" can match several tasks, but only the
            // first is acted on, and an empty input matches the first task because every string
            // contains "".
            var target = allTasks.FirstOrDefault(t => t.TaskId == taskIdOrName
                      || t.Definition.TaskName.Contains(taskIdOrName, StringComparison.OrdinalIgnoreCase));

            if (target == null)
                return $"找不到名称或 ID 匹配「{taskIdOrName}」的监控任务。\n你可以用「查看所有监控」来列出现有任务。";

            var taskName = target.Definition.TaskName;

            // success and appliedCron are read by the event after the switch, so every branch that
            // reaches it assigns success and result.
            string result;
            bool success;
            string? appliedCron = null;

            try
            {
                switch (action)
                {
                    case "pause":
                        // Pause and resume pass on the scheduler's boolean result as success.
                        success = await _cron.PauseTaskAsync(target.TaskId, ct);
                        result = success ? $"已暂停监控任务「{taskName}」。下次你想恢复时告诉我就行~"
                                         : $"暂停任务「{taskName}」失败，请稍后重试。";
                        break;

                    case "resume":
                        success = await _cron.ResumeTaskAsync(target.TaskId, ct);
                        result = success ? $"已恢复监控任务「{taskName}」，Cron 调度器重新激活！"
                                         : $"恢复任务「{taskName}」失败，请稍后重试。";
                        break;

                    // The early returns for a missing or unparseable expression leave the method
                    // before the event is emitted.
                    case "reschedule":
                        if (string.IsNullOrWhiteSpace(newCronExpr))
                            return "修改频率需要提供新的 Cron 表达式，比如「0 9 * * *」（每天早上9点）。";

                        // 校验 Cron 格式
                        if (!WebCronScheduler.TryParseCron(newCronExpr, out _))
                            return $"Cron 表达式「{newCronExpr}」格式不对，请检查后重试。\n格式示例：「0 9 * * *」（每天9点）、「0 */6 * * *」（每6小时）";

                        // 取消旧任务的定时器，用新频率重新调度
                        {
                            // 先以新频率注册临时任务，再删除旧任务并以原名称重建
                            var def = new CronTaskDefinition
                            {
                                TaskName       = target.Definition.TaskName + "_reschedule_tmp",
                                TargetUrl      = target.Definition.TargetUrl,
                                CronExpression = newCronExpr,
                                Keywords       = target.Definition.Keywords,
                                NotifyLevel    = target.Definition.NotifyLevel,
                                SkillId        = target.Definition.SkillId,
                                ExtraParams    = target.Definition.ExtraParams
                            };
                            // A temporary copy with the suffix _reschedule_tmp is registered
                            // first. If it gets no ID, the original task is left untouched.
                            var newId = await _cron.AddTaskAsync(def, ct);
                            if (string.IsNullOrEmpty(newId))
                            {
                                result = $"更新「{taskName}」调度失败（新 Cron 无法注册），原任务未被修改。";
                                success = false;
                            }
                            else
                            {
                                // 尝试删除旧任务（忽略失败）
                                await _cron.RemoveTaskAsync(target.TaskId, ct);
                                // 重命名临时任务为正式名称
                                var finalDef = new CronTaskDefinition
                                {
                                    TaskName       = target.Definition.TaskName,
                                    TargetUrl      = target.Definition.TargetUrl,
                                    CronExpression = newCronExpr,
                                    Keywords       = target.Definition.Keywords,
                                    NotifyLevel    = target.Definition.NotifyLevel,
                                    SkillId        = target.Definition.SkillId,
                                    ExtraParams    = target.Definition.ExtraParams
                                };
                                // The order is: add the temporary task, remove the original,
                                // remove the temporary task, then add the final task under the
                                // original name. The return values of the removals are not
                                // checked, and the final task gets whatever new ID AddTaskAsync
                                // returns.
                                await _cron.RemoveTaskAsync(newId, ct);
                                var finalId = await _cron.AddTaskAsync(finalDef, ct);
                                success = !string.IsNullOrEmpty(finalId);
                                // appliedCron is set once the temporary task exists, whether or
                                // not the final add succeeds.
                                appliedCron = newCronExpr;
                                result = success
                                    ? $"已更新「{taskName}」的监控频率为：{newCronExpr}，新的调度已生效。"
                                    : $"已删除旧任务但最终任务命名更新失败，任务仍在以新频率运行（ID={newId}）。";
                            }
                        }
                        break;

                    case "delete":
                        // Delete passes on the scheduler's boolean result as success.
                        success = await _cron.RemoveTaskAsync(target.TaskId, ct);
                        result = success ? $"已删除监控任务「{taskName}」，相关记录已清除。"
                                         : $"删除任务「{taskName}」失败，请稍后重试。";
                        break;

                    // Unknown actions return before the event is emitted.
                    default:
                        return $"不支持的操作类型「{action}」。支持：pause / resume / reschedule / delete。";
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the switch is turned into a failed result, and the event
                // below is still emitted.
                Logger.Warning($"[WebSkillPlugin] UpdateWebMonitor 异常: {ex.Message}", "UpdateWebMonitorAsync");
                success = false;
                result = $"操作失败：{ex.Message}";
            }

            // TaskId in the event is the ID found before the action, which after a reschedule is
            // no longer the ID of the live task. The last positional argument is passed as an
            // empty string.
            AgentEventEmitter.Instance.Emit(kind: "web_monitor_updated",
                payload: new WebMonitorUpdatedPayload(
                    TaskId:      target.TaskId,
                    Action:      action,
                    Success:     success,
                    ResultText:  result,
                    NewCronExpr: appliedCron,
                    ""));

            return result;
        }

        // ── 私有工具 ─────────────────────────────────────────────────────────────

        private static string TruncateUrl(string url, int maxLen)
            => url.Length > maxLen ? url[..maxLen] + "..." : url;

        /// <summary>
        /// 从 JSON 字符串批量填入档案字段。
        /// key 支持 camelCase 字段名（如 fullName / phoneNumber / email）。
        /// </summary>
        private static bool ApplyFieldsJson(ProfileCard profile, string fieldsJson)
        {
            try
            {
                // Values must be JSON strings. Input such as {"zip":100000} throws during
                // deserialization, so the catch returns false and no field is set.
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    fieldsJson, JsonOptions.Default);
                if (dict == null) return false;

                bool changed = false;
                // Keys are lowercased before lookup, so "phoneNumber" becomes "phonenumber". Blank
                // values are skipped and the rest are trimmed.
                foreach (var (key, value) in dict)
                {
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    // Every branch of SetProfileField returns true, so changed is true as soon as
                    // any non-blank value is applied.
                    changed |= SetProfileField(profile, key.ToLowerInvariant(), value.Trim());
                }
                return changed;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[WebSkillPlugin] fieldsJson 解析失败: {ex.Message}", "ApplyFieldsJson");
                return false;
            }
        }

        /// <summary>按 key 名称设置档案字段（支持中英文别名）。</summary>
        private static bool SetProfileField(ProfileCard profile, string key, string value)
        {
            // Matching is on the lowercased key. Only the aliases listed here are recognized, so
            // "phone_number" is not matched by any case and falls through to the custom fields.
            switch (key)
            {
                // ── 基础信息 ──
                case "fullname" or "full_name" or "name":
                    profile.Basic.FullName = value; return true;
                case "firstname" or "first_name":
                    profile.Basic.FirstName = value; return true;
                case "lastname" or "last_name":
                    profile.Basic.LastName = value; return true;
                case "gender" or "sex":
                    profile.Basic.Gender = value; return true;
                case "nationality":
                    profile.Basic.Nationality = value; return true;
                case "idnumber" or "id_number":
                    profile.Basic.IdNumber = value; return true;

                // ── 联系信息 ──
                case "email":
                    profile.Contact.Email = value; return true;
                case "email2":
                    profile.Contact.Email2 = value; return true;
                // Four aliases write the same phone field. If several appear in one JSON object,
                // the value applied last wins.
                case "mobile" or "tel" or "phonenumber" or "phone":
                    profile.Contact.PhoneNumber = value; return true;
                case "wechat" or "weixin":
                    profile.Contact.Wechat = value; return true;
                case "qq":
                    profile.Contact.Qq = value; return true;
                case "website":
                    profile.Contact.Website = value; return true;

                // ── 地址 ──
                case "country":
                    profile.Address.Country = value; return true;
                case "province" or "state":
                    profile.Address.Province = value; return true;
                case "city":
                    profile.Address.City = value; return true;
                case "district":
                    profile.Address.District = value; return true;
                case "street":
                    profile.Address.Street = value; return true;
                case "detail" or "address":
                    profile.Address.Detail = value; return true;
                case "postalcode" or "zip" or "zipcode":
                    profile.Address.PostalCode = value; return true;

                // ── 职业 ──
                case "company" or "organization":
                    profile.Professional.Company = value; return true;
                // "title" is treated as job title rather than as a form of address.
                case "jobtitle" or "job_title" or "title":
                    profile.Professional.JobTitle = value; return true;
                case "department":
                    profile.Professional.Department = value; return true;
                case "industry":
                    profile.Professional.Industry = value; return true;

                // ── 教育 ──
                case "education" or "degree":
                    profile.Professional.Education = value; return true;
                case "university" or "school":
                    profile.Professional.School = value; return true;
                case "major":
                    profile.Professional.Major = value; return true;

                // ── 自定义（兜底）──
                default:
                    // Any key not listed above is stored in CustomFields under its lowercased
                    // name, so "Hobby" becomes CustomFields["hobby"]. A repeated key overwrites
                    // the earlier value.
                    profile.CustomFields[key] = value; return true;
            }
        }

        /// <summary>
        /// Maps four form types to Chinese labels. Any other type, including new ones, falls back
        /// to the generic 表单.
        /// </summary>
        private static string LocalizeFormType(FormType type) => type switch
        {
            FormType.Registration   => "注册表单",
            FormType.PersonalInfo   => "个人信息表单",
            FormType.Survey         => "问卷调查",
            FormType.Application    => "申请表单",
            _                       => "表单"
        };
    }
}
