/*
 * Records diagnostic events for the plugin and routes each one to several places. Emit is the path
 * every facade method takes: it formats a readable line for the host Logger, stores the event in a
 * fixed-size in-memory ring, bumps a per-code counter, queues a JSON line for the background file
 * writer when file output is on, and raises EventLogged. The nested per-tag classes only fix the
 * tag, severity and code, build field dictionaries, and pass URLs through SafeUrl or SafeHost
 * first. Snapshot, CountOf and Counters read the ring and counters back. File output starts with
 * EnableFileLogging and stops with DisableFileLogging, each serialized by its own lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.Zallador
{
    /// <summary>
    /// ZallaDor 诊断日志 —— 高定义、分类正交、可检索。回答「是怎样 / 在哪 / 为什么」。
    /// 三条不变式：
    /// (1) 线程安全；(2) 绝不阻塞调用者（写文件走有界阻塞队列 + 独立后台线程）；
    /// (3) 复用宿主日志基础设施 <see cref="Logger"/>。
    /// 公开 API 永不抛出（最外层吞异常 —— 诊断管线绝不能拖垮插件）。
    /// </summary>
    internal static class ZalladorLogger
    {
        /// <summary>
        /// Query keys whose values AppendMaskedQuery replaces with "***". A key must equal one of
        /// these as a whole, ignoring case: "Access_Token" matches, but "user_token" or "tokenId"
        /// do not.
        /// </summary>
        private static readonly string[] SensitiveParams =
        {
            "token", "access_token", "refresh_token", "id_token", "mfa_token", "mfatoken",
            "code", "otp", "session", "sid", "sig", "signature", "sign", "secret", "password",
            "passwd", "pwd", "key", "apikey", "api_key", "phone", "mobile", "tel", "email"
        };

        /// <summary>
        /// Guards _ring. Emit takes it to enqueue and evict, and Snapshot takes it only long enough
        /// to copy the queue.
        /// </summary>
        private static readonly object _ringLock = new object();
        /// <summary>
        /// Holds the most recent events, oldest first. Emit dequeues one before enqueuing once the
        /// count reaches DiagRingCapacity, so the count never grows past it.
        /// </summary>
        private static readonly Queue<ZalladorDiagEvent> _ring = new Queue<ZalladorDiagEvent>(ZalladorConstants.DiagRingCapacity);
        /// <summary>
        /// Counts events per code. It uses a concurrent dictionary so Emit can call AddOrUpdate
        /// from any thread without taking _ringLock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> _counters = new ConcurrentDictionary<string, long>();

        /// <summary>
        /// Bounded to 4096 pending lines. Emit uses TryAdd with no timeout, so when the writer
        /// falls behind, new lines are dropped instead of blocking the caller. It is not readonly
        /// because EnableFileLogging replaces it after a previous CompleteAdding.
        /// </summary>
        private static BlockingCollection<string> _writeQueue = new BlockingCollection<string>(new ConcurrentQueue<string>(), 4096);
        /// <summary>
        /// Background task running WriterLoop. DisableFileLogging waits on it and then clears it.
        /// </summary>
        private static System.Threading.Tasks.Task _writerTask;
        private static readonly object _writerLock = new object();
        /// <summary>
        /// Written under _writerLock but read by Emit without any lock. Marking it volatile makes
        /// Emit see a change promptly.
        /// </summary>
        private static volatile bool _fileLoggingEnabled;

        /// <summary>
        /// Null properties are left out, so an event without CorrelationId or Fields yields a
        /// shorter line. Output is unindented so that each event is exactly one line in the file,
        /// which WriterLoop relies on by appending one newline per item.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _jsonOpts = new System.Text.Json.JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = false
        };

        // ---- URL 脱敏 ------------------------------------------------------

        public static string SafeUrl(string uri)
        {
            // Null and empty input both give the same placeholder instead of an empty log value.
            if (string.IsNullOrEmpty(uri)) return "(empty)";
            try
            {
                // Relative or unparseable input falls back to text handling: everything after the
                // first '?' is replaced by the marker. For example, "/api/x?token=abc" becomes
                // "/api/x?···".
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return Truncate(StripQueryRaw(uri));
                var path = u.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
                // Scheme, host, port and path are kept; user info, query and fragment are dropped.
                // A non-empty query is marked with "?···" so readers can tell a query existed
                // without seeing it.
                return Truncate(string.IsNullOrEmpty(u.Query) ? path : path + "?···");
            }
            catch { return Truncate(StripQueryRaw(uri)); }
        }

        public static string SafeUrlKeepKeys(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return "(empty)";
            try
            {
                // Relative input keeps its raw query, masked by the same rules.
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return Truncate(MaskQueryRaw(uri));
                var path = u.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
                // Without a query, the result is just scheme, authority and path.
                if (string.IsNullOrEmpty(u.Query)) return Truncate(path);
                var sb = new System.Text.StringBuilder(path);
                sb.Append('?');
                // Uri.Query includes the leading '?', which was already appended, so the span
                // skips its first character.
                AppendMaskedQuery(sb, u.Query.AsSpan(1));
                return Truncate(sb.ToString());
            }
            catch { return Truncate(MaskQueryRaw(uri)); }
        }

        /// <summary>
        /// Returns only the host name, so it can go into a field without any path or query. The
        /// placeholders "(relative)" and "(unparsed)" tell a non-absolute input apart from one that
        /// made parsing throw.
        /// </summary>
        public static string SafeHost(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return "(empty)";
            try { return Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u.Host : "(relative)"; }
            catch { return "(unparsed)"; }
        }

        /// <summary>
        /// Keeps everything before the first '?'. If there is no '?', the text comes back unchanged
        /// and no marker is added.
        /// </summary>
        private static string StripQueryRaw(string raw)
        {
            int q = raw.IndexOf('?');
            return q >= 0 ? raw.Substring(0, q) + "?···" : raw;
        }

        /// <summary>
        /// Text-only counterpart of the query masking in SafeUrlKeepKeys, for input Uri cannot
        /// parse as absolute. Input with no '?' is returned as is.
        /// </summary>
        private static string MaskQueryRaw(string raw)
        {
            int q = raw.IndexOf('?');
            if (q < 0) return raw;
            var sb = new System.Text.StringBuilder(raw.Substring(0, q));
            sb.Append('?');
            AppendMaskedQuery(sb, raw.AsSpan(q + 1));
            return sb.ToString();
        }

        /// <summary>
        /// Splits the query on '&amp;' and appends each pair back with a masked value where the key
        /// is sensitive.
        /// </summary>
        private static void AppendMaskedQuery(System.Text.StringBuilder sb, ReadOnlySpan<char> query)
        {
            bool first = true;
            int start = 0;
            // The loop runs one step past the end so the last segment is flushed at i == Length,
            // even though no '&' follows it.
            for (int i = 0; i <= query.Length; i++)
            {
                if (i == query.Length || query[i] == '&')
                {
                    // Empty segments are skipped, so "a=1&&b=2&" is written as "a=1&b=2".
                    if (i > start)
                    {
                        // The separator goes only between pairs that were actually written, so
                        // there is never a leading or doubled '&'.
                        if (!first) sb.Append('&');
                        first = false;
                        var pair = query.Slice(start, i - start);
                        // The pair is split at the first '='. In "k=a=b", the key is "k" and the
                        // value is "a=b".
                        int eq = pair.IndexOf('=');
                        // A bare key with no '=', such as "debug", is kept verbatim since it
                        // carries no value.
                        if (eq < 0) { sb.Append(pair); }
                        else
                        {
                            var key = pair.Slice(0, eq);
                            sb.Append(key).Append('=');
                            // Only the value is replaced. The key stays readable, so the log still
                            // shows which parameters were present.
                            sb.Append(IsSensitive(key) ? "***" : pair.Slice(eq + 1).ToString());
                        }
                    }
                    // The next segment starts just past the '&' that ended this one.
                    start = i + 1;
                }
            }
        }

        /// <summary>
        /// Linear, case-insensitive scan over SensitiveParams with no allocation, since the key
        /// stays a span. It returns on the first whole-key match.
        /// </summary>
        private static bool IsSensitive(ReadOnlySpan<char> key)
        {
            foreach (var name in SensitiveParams)
                if (key.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Every URL helper passes its result through here. A cut string gets "…" appended, so the
        /// result can be one character longer than MaxUrlLogLength.
        /// </summary>
        private static string Truncate(string s) => s.Length > ZalladorConstants.MaxUrlLogLength ? s.Substring(0, ZalladorConstants.MaxUrlLogLength) + "…" : s;

        // ---- 会话/相关 ID --------------------------------------------------

        public static string NewCorrelationId() => Guid.NewGuid().ToString("N").Substring(0, 10);

        // ---- 查询 API ------------------------------------------------------

        public static event Action<ZalladorDiagEvent> EventLogged;

        /// <summary>
        /// Copies the ring under the lock, then filters the copy outside it, so Emit is held up
        /// only for the copy. Events store Tag as the enum name and Severity as a letter, so the
        /// filters compare against those forms. With max &gt; 0, only the newest max matches are
        /// kept: for 10 matches and max 3, the first 7 are skipped. A max of zero or less returns
        /// all matches.
        /// </summary>
        public static IReadOnlyList<ZalladorDiagEvent> Snapshot(ZalladorTag? tag = null, ZalladorSeverity minSeverity = ZalladorSeverity.Debug, int max = 0)
        {
            ZalladorDiagEvent[] snap;
            lock (_ringLock) { snap = _ring.ToArray(); }
            IEnumerable<ZalladorDiagEvent> q = snap;
            if (tag.HasValue) { var t = tag.Value.ToString(); q = q.Where(e => e.Tag == t); }
            // The default of Debug already admits every event, so filtering is skipped in that
            // case.
            if (minSeverity > ZalladorSeverity.Debug)
                q = q.Where(e => ParseSeverity(e.Severity) >= minSeverity);
            var list = q.ToList();
            if (max > 0 && list.Count > max) list = list.Skip(list.Count - max).ToList();
            return list;
        }

        /// <summary>
        /// An unknown code gives 0. The count includes every Emit with that code, whatever its
        /// severity, for the life of the process.
        /// </summary>
        public static long CountOf(string code) => _counters.TryGetValue(code, out var v) ? v : 0;

        /// <summary>
        /// Returns a new dictionary on each read, so later emits do not change a copy the caller
        /// already holds.
        /// </summary>
        public static IReadOnlyDictionary<string, long> Counters => new Dictionary<string, long>(_counters);

        /// <summary>
        /// Inverse of SeverityCode. Any letter other than E, W or I, including "D", maps to Debug.
        /// </summary>
        private static ZalladorSeverity ParseSeverity(string s) => s switch
        {
            "E" => ZalladorSeverity.Error,
            "W" => ZalladorSeverity.Warning,
            "I" => ZalladorSeverity.Info,
            _ => ZalladorSeverity.Debug
        };

        /// <summary>
        /// Stores severity as one letter to keep JSON lines and ring entries short.
        /// </summary>
        private static string SeverityCode(ZalladorSeverity s) =>
            s switch { ZalladorSeverity.Error => "E", ZalladorSeverity.Warning => "W", ZalladorSeverity.Info => "I", _ => "D" };

        // ---- 文件落地（有界队列 + 后台线程）----

        public static void EnableFileLogging()
        {
            // Serialized with DisableFileLogging through _writerLock. A second call while logging
            // is already enabled returns at once and starts no second writer.
            lock (_writerLock)
            {
                if (_fileLoggingEnabled) return;
                try
                {
                    System.IO.Directory.CreateDirectory(ZalladorConstants.LogsDir);
                    // A collection marked complete by DisableFileLogging can never accept items
                    // again, so re-enabling needs a fresh one.
                    if (_writeQueue.IsAddingCompleted)
                        _writeQueue = new BlockingCollection<string>(new ConcurrentQueue<string>(), 4096);
                    // Rolling happens only here, before the writer starts. A file that grows past
                    // the limit while enabled is rolled at the next enable.
                    RollIfNeeded();
                    // The flag is set before the writer task starts. Lines Emit queues in between
                    // simply wait in the collection.
                    _fileLoggingEnabled = true;
                    // LongRunning asks the scheduler for a dedicated thread, because
                    // GetConsumingEnumerable blocks that thread for as long as logging is on.
                    _writerTask = System.Threading.Tasks.Task.Factory.StartNew(WriterLoop,
                        System.Threading.Tasks.TaskCreationOptions.LongRunning);
                    Logger.Info($"[ZallaDor][Core] 诊断日志已启用: {ZalladorConstants.DiagLogPath}");
                }
                catch (Exception ex)
                {
                    // A failure here, such as being unable to create the directory, leaves file
                    // output off. The ring, counters and host logger keep working.
                    _fileLoggingEnabled = false;
                    Logger.Warning($"[ZallaDor][Core] 诊断日志启用失败（非致命，仅内存缓冲）: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Stops file output and lets queued lines drain for a short time.
        /// </summary>
        public static void DisableFileLogging()
        {
            lock (_writerLock)
            {
                if (!_fileLoggingEnabled) return;
                // The flag is cleared first so Emit stops queueing before the collection is
                // completed.
                _fileLoggingEnabled = false;
                // CompleteAdding ends the consuming enumeration once the remaining lines are
                // written. Waiting is capped at 2000 ms, and the task reference is cleared either
                // way.
                try { _writeQueue.CompleteAdding(); _writerTask?.Wait(2000); }
                catch { /* shutdown best-effort */ }
                _writerTask = null;
            }
        }

        private static void WriterLoop()
        {
            try
            {
                // Blocks until a line arrives, and exits only after the collection is completed
                // and empty.
                foreach (var line in _writeQueue.GetConsumingEnumerable())
                {
                    // Each line is appended in its own open-append-close call. A failed write
                    // loses only that line, and the loop continues.
                    try { System.IO.File.AppendAllText(ZalladorConstants.DiagLogPath, line + Environment.NewLine, System.Text.Encoding.UTF8); }
                    catch { /* swallow: 文件日志不可用不影响内存缓冲 */ }
                }
            }
            catch { /* swallow */ }
        }

        /// <summary>
        /// Keeps at most one previous generation. Once the log reaches DiagLogRollBytes, any
        /// existing ".1" file is deleted and the current log is renamed to it, so the writer starts
        /// a new file.
        /// </summary>
        private static void RollIfNeeded()
        {
            try
            {
                var info = new System.IO.FileInfo(ZalladorConstants.DiagLogPath);
                if (!info.Exists || info.Length < ZalladorConstants.DiagLogRollBytes) return;
                var roll = ZalladorConstants.DiagLogPath + ".1";
                if (System.IO.File.Exists(roll)) System.IO.File.Delete(roll);
                System.IO.File.Move(ZalladorConstants.DiagLogPath, roll);
            }
            catch { /* swallow */ }
        }

        // ---- 核心发射 ------------------------------------------------------

        public static void Emit(ZalladorTag tag, ZalladorSeverity severity, string code, string message,
                                string correlationId = null, IReadOnlyDictionary<string, object> fields = null,
                                long durationMs = 0)
        {
            // Steps run in a fixed order: build the event, write to the host logger, store in the
            // ring, count, queue for the file, and notify subscribers. An exception at any step
            // skips the ones after it but never reaches the caller.
            try
            {
                // TimestampMs is UTC milliseconds since the Unix epoch. Tag holds the enum name
                // and Severity the letter from SeverityCode, which is the form Snapshot filters
                // on.
                var e = new ZalladorDiagEvent
                {
                    TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Tag = tag.ToString(),
                    Severity = SeverityCode(severity),
                    Code = code,
                    Message = message,
                    CorrelationId = correlationId,
                    Fields = fields,
                    DurationMs = durationMs
                };

                var human = BuildHumanLine(e);
                // Each severity goes to the matching host Logger level, with anything else treated
                // as Debug.
                switch (severity)
                {
                    case ZalladorSeverity.Error: Logger.Error(human); break;
                    case ZalladorSeverity.Warning: Logger.Warning(human); break;
                    case ZalladorSeverity.Info: Logger.Info(human); break;
                    default: Logger.Debug(human); break;
                }

                lock (_ringLock)
                {
                    // Eviction and insertion happen under one lock, so concurrent emitters cannot
                    // push the ring past capacity.
                    if (_ring.Count >= ZalladorConstants.DiagRingCapacity) _ring.Dequeue();
                    _ring.Enqueue(e);
                }
                // Events with a null or empty code are stored and logged but not counted.
                if (!string.IsNullOrEmpty(code)) _counters.AddOrUpdate(code, 1, (_, v) => v + 1);

                // The flag is read without the lock. If logging is disabled between this check and
                // TryAdd, TryAdd throws InvalidOperationException and the catch drops the line.
                // TryAdd also returns false, dropping the line, when the queue already holds 4096.
                if (_fileLoggingEnabled)
                {
                    try { _writeQueue.TryAdd(System.Text.Json.JsonSerializer.Serialize(e, _jsonOpts)); }
                    catch { /* swallow */ }
                }

                // Subscribers run synchronously on the emitting thread, after the event is already
                // in the ring and counters.
                EventLogged?.Invoke(e);
            }
            catch { /* 最外层：诊断永不传播异常 */ }
        }

        private static string BuildHumanLine(ZalladorDiagEvent e)
        {
            var sb = new System.Text.StringBuilder(160);
            sb.Append("[ZallaDor][").Append(e.Tag).Append("] ").Append(e.Message);
            if (e.DurationMs > 0) sb.Append("  (").Append(e.DurationMs).Append("ms)");
            if (e.Fields is { Count: > 0 })
            {
                sb.Append("  {");
                bool first = true;
                foreach (var kv in e.Fields)
                {
                    if (!first) sb.Append(", ");
                    first = false;
                    // Null field values are printed as the text "null".
                    sb.Append(kv.Key).Append('=').Append(kv.Value ?? "null");
                }
                sb.Append('}');
            }
            if (!string.IsNullOrEmpty(e.CorrelationId)) sb.Append("  #").Append(e.CorrelationId);
            return sb.ToString();
        }

        /// <summary>构造字段字典的小助手：F(("code", code), ("status", status))。</summary>
        public static Dictionary<string, object> F(params (string Key, object Value)[] pairs)
        {
            // If a key appears twice, the later pair overwrites the earlier one.
            var d = new Dictionary<string, object>(pairs.Length);
            foreach (var (k, v) in pairs) d[k] = v;
            return d;
        }

        // ---- 计时作用域 ----------------------------------------------------

        /// <summary>释放时自动写一条带耗时的事件。</summary>
        internal readonly struct ScopedTimer : IDisposable
        {
            private readonly ZalladorTag _tag;
            private readonly string _code, _message, _cid;
            /// <summary>
            /// Timing starts when the struct is created, not when it is disposed.
            /// </summary>
            private readonly System.Diagnostics.Stopwatch _sw;
            /// <summary>
            /// The dictionary is held by reference, so entries added through Set after creation
            /// appear in the event Dispose emits, even though the struct is readonly.
            /// </summary>
            private readonly Dictionary<string, object> _fields;
            internal ScopedTimer(ZalladorTag tag, string code, string message, string cid, Dictionary<string, object> fields)
            { _tag = tag; _code = code; _message = message; _cid = cid; _fields = fields; _sw = System.Diagnostics.Stopwatch.StartNew(); }
            /// <summary>
            /// Set does nothing when no dictionary is held. Time always supplies one, so this only
            /// matters when the struct is built some other way.
            /// </summary>
            public void Set(string key, object value) { if (_fields != null) _fields[key] = value; }
            /// <summary>
            /// Emits at Debug with whole elapsed milliseconds. Work under 1 ms records 0, and
            /// BuildHumanLine then omits the duration.
            /// </summary>
            public void Dispose() { _sw.Stop(); ZalladorLogger.Emit(_tag, ZalladorSeverity.Debug, _code, _message, _cid, _fields, _sw.ElapsedMilliseconds); }
        }

        /// <summary>
        /// Meant for a using block: the event is emitted when the scope ends. A dictionary the
        /// caller passes in is used directly and receives any Set calls; when none is passed, a new
        /// one is created so Set always has a target.
        /// </summary>
        public static ScopedTimer Time(ZalladorTag tag, string code, string message, string correlationId = null,
                                       Dictionary<string, object> fields = null)
            => new ScopedTimer(tag, code, message, correlationId, fields ?? new Dictionary<string, object>());

        // ---- 按标签强类型门面（签名约束 = 强制正交分类）----------------------

        public static class Core
        {
            /// <summary>
            /// Every facade method fixes the tag and a constant code, so counters and Snapshot
            /// filters group events by those codes.
            /// </summary>
            public static void Debug(string m, string cid = null) => Emit(ZalladorTag.Core, ZalladorSeverity.Debug, "core.debug", m, cid);
            public static void Info(string m, string cid = null) => Emit(ZalladorTag.Core, ZalladorSeverity.Info, "core.info", m, cid);
            public static void Warning(string m, string cid = null) => Emit(ZalladorTag.Core, ZalladorSeverity.Warning, "core.warn", m, cid);
            public static void Error(string m, string cid = null) => Emit(ZalladorTag.Core, ZalladorSeverity.Error, "core.error", m, cid);
            /// <summary>
            /// The summary goes through Emit, which includes a host-log error line, and the full
            /// exception goes to Logger.Exception separately. The host log therefore gets two
            /// entries for one exception.
            /// </summary>
            public static void Exception(Exception ex, string ctx = "", string cid = null)
            {
                Emit(ZalladorTag.Core, ZalladorSeverity.Error, "core.exception", $"{ctx}: {ex.GetType().Name}: {ex.Message}",
                     cid, F(("type", ex.GetType().Name)));
                Logger.Exception(ex, $"[ZallaDor][Core] {ctx}");
            }
            /// <summary>
            /// Records the step number both in the message and as a field, so it can be filtered
            /// without parsing text.
            /// </summary>
            public static void ActivateStep(int step, string name, string cid = null)
                => Emit(ZalladorTag.Core, ZalladorSeverity.Debug, "core.activate.step", $"激活 ▸ 第 {step} 步：{name}", cid, F(("step", step), ("name", name)));
        }

        public static class WebView
        {
            public static void Debug(string m, string cid = null) => Emit(ZalladorTag.WebView, ZalladorSeverity.Debug, "wv.debug", m, cid);
            public static void Info(string m, string cid = null) => Emit(ZalladorTag.WebView, ZalladorSeverity.Info, "wv.info", m, cid);
            public static void Warning(string m, string cid = null) => Emit(ZalladorTag.WebView, ZalladorSeverity.Warning, "wv.warn", m, cid);
            public static void Error(string m, string cid = null) => Emit(ZalladorTag.WebView, ZalladorSeverity.Error, "wv.error", m, cid);
            public static void Exception(Exception ex, string ctx = "", string cid = null)
            {
                // Unlike Core.Exception, no type field is attached. The type name appears only in
                // the message.
                Emit(ZalladorTag.WebView, ZalladorSeverity.Error, "wv.exception", $"{ctx}: {ex.GetType().Name}: {ex.Message}", cid);
                Logger.Exception(ex, $"[ZallaDor][WebView] {ctx}");
            }
            /// <summary>
            /// Severity follows availability: a missing runtime logs at Error. A null version is
            /// recorded as "(none)".
            /// </summary>
            public static void Runtime(string version, bool available)
                => Emit(ZalladorTag.WebView, available ? ZalladorSeverity.Info : ZalladorSeverity.Error,
                        "wv.runtime", available ? $"WebView2 运行时可用: {version}" : "WebView2 运行时缺失",
                        fields: F(("version", version ?? "(none)"), ("available", available)));
            /// <summary>
            /// Only the SafeUrl form of the address is kept, which drops the query. The section ID
            /// goes into both the message and the fields.
            /// </summary>
            public static void NavStart(string sectionId, string url, string cid)
                => Emit(ZalladorTag.WebView, ZalladorSeverity.Info, "wv.nav.start", "导航开始 ▸ " + sectionId,
                        cid, F(("section", sectionId), ("url", SafeUrl(url))));
            /// <summary>
            /// The success flag chooses the severity, the code and the message together. The status
            /// code is recorded in both outcomes.
            /// </summary>
            public static void NavDone(string sectionId, bool success, int webErrorStatus, long ms, string cid)
                => Emit(ZalladorTag.WebView, success ? ZalladorSeverity.Info : ZalladorSeverity.Warning,
                        success ? "wv.nav.ok" : "wv.nav.fail",
                        success ? "导航完成 ▸ " + sectionId : $"导航失败 ▸ {sectionId}（状态 {webErrorStatus}）",
                        cid, F(("section", sectionId), ("status", webErrorStatus)), ms);
        }

        /// <summary>
        /// Guard decisions log at rising severity: Allow at Debug, Handoff at Info, and Deny and
        /// HardDeny at Warning. Each records the host separately through SafeHost.
        /// </summary>
        public static class Guard
        {
            public static void Allow(string url, string reason, string cid = null)
                => Emit(ZalladorTag.Guard, ZalladorSeverity.Debug, "guard.allow", "放行 ▸ " + SafeUrl(url), cid, F(("reason", reason), ("host", SafeHost(url))));
            public static void Handoff(string url, string reason, string cid = null)
                => Emit(ZalladorTag.Guard, ZalladorSeverity.Info, "guard.handoff", "外部打开 ▸ " + SafeUrl(url) + " —— " + reason, cid, F(("reason", reason), ("host", SafeHost(url))));
            public static void Deny(string url, string reason, string cid = null)
                => Emit(ZalladorTag.Guard, ZalladorSeverity.Warning, "guard.deny", "已拦截 ▸ " + SafeUrl(url) + " —— " + reason, cid, F(("reason", reason), ("host", SafeHost(url))));
            public static void HardDeny(string url, string matchedPrefix, string cid = null)
                => Emit(ZalladorTag.Guard, ZalladorSeverity.Warning, "guard.harddeny", "硬拒绝 ▸ " + SafeUrl(url) + " —— 命中禁止前缀 " + matchedPrefix, cid,
                        F(("prefix", matchedPrefix), ("host", SafeHost(url))));
            /// <summary>子资源拦截（广告/埋点/遥测等），URL 已脱敏。</summary>
            public static void SubResourceBlocked(string url, string reason)
                => Emit(ZalladorTag.Guard, ZalladorSeverity.Debug, "guard.subres.block", "子资源拦截 ▸ " + SafeUrl(url), null, F(("reason", reason)));
            /// <summary>
            /// The verdict text is logged as given, after the stripped URL.
            /// </summary>
            public static void NewWindowIntercepted(string url, string verdict, string cid = null)
                => Emit(ZalladorTag.Guard, ZalladorSeverity.Info, "guard.newwindow", "新窗口请求已接管 ▸ " + SafeUrl(url) + " → " + verdict, cid, F(("verdict", verdict)));
            /// <summary>权限默认拒绝日志：每次请求都记一条 —— 子能力请求本身是有信息量的事件，量可控。</summary>
            public static void PermissionDenied(string kind, string cid = null)
                => Emit(ZalladorTag.Guard, ZalladorSeverity.Info, "guard.permission.deny", "权限请求已拒绝 ▸ " + kind, cid, F(("kind", kind)));
        }

        /// <summary>
        /// Session-state events. Account identities arrive here only as the hash strings callers
        /// pass in.
        /// </summary>
        public static class Auth
        {
            public static void Debug(string m, string cid = null) => Emit(ZalladorTag.Auth, ZalladorSeverity.Debug, "auth.debug", m, cid);
            public static void Info(string m, string cid = null) => Emit(ZalladorTag.Auth, ZalladorSeverity.Info, "auth.info", m, cid);
            public static void Warning(string m, string cid = null) => Emit(ZalladorTag.Auth, ZalladorSeverity.Warning, "auth.warn", m, cid);
            /// <summary>
            /// The remaining minutes use integer division that truncates toward zero. An expiry 150
            /// s ahead gives 2, and one 90 s past gives -1. A null expiry leaves the field null.
            /// </summary>
            public static void StateChanged(string from, string to, long? expiresAtUnix, string cid = null)
                => Emit(ZalladorTag.Auth, ZalladorSeverity.Info, "auth.state", $"会话态 {from} → {to}", cid,
                        F(("from", from), ("to", to),
                          ("expiresInMin", expiresAtUnix is { } e ? (e - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 60 : (long?)null)));
            /// <summary>
            /// Logged at Warning with the reason both in the message and as a field.
            /// </summary>
            public static void ProbeFailed(string reason, string cid = null)
                => Emit(ZalladorTag.Auth, ZalladorSeverity.Warning, "auth.probe.fail", "会话探测失败 ▸ " + reason + "（降级为「未知」而非「未登录」）", cid, F(("reason", reason)));
            /// <summary>
            /// Null hashes are recorded as "-", so a first sign-in shows "old=-".
            /// </summary>
            public static void OwnerChanged(string oldHash, string newHash, string cid = null)
                => Emit(ZalladorTag.Auth, ZalladorSeverity.Info, "auth.owner.change", "检测到账号切换", cid,
                        F(("old", oldHash ?? "-"), ("new", newHash ?? "-")));
        }

        /// <summary>
        /// Request lifecycle events. Each records the method and the host separately so they can be
        /// grouped without parsing the stripped URL.
        /// </summary>
        public static class Net
        {
            public static void RequestStart(string method, string url, string cid)
                => Emit(ZalladorTag.Net, ZalladorSeverity.Debug, "net.req", $"→ {method} {SafeUrl(url)}", cid, F(("method", method), ("host", SafeHost(url))));
            /// <summary>
            /// The response status, byte count and elapsed time travel as fields and as the event
            /// duration.
            /// </summary>
            public static void RequestOk(string method, string url, int status, long bytes, long ms, string cid)
                => Emit(ZalladorTag.Net, ZalladorSeverity.Info, "net.ok", $"← {status} {method} {SafeUrl(url)}", cid, F(("method", method), ("status", status), ("bytes", bytes), ("host", SafeHost(url))), ms);
            /// <summary>
            /// A null error code is shown as "(no code)" in the message, but the errorCode field
            /// stays null.
            /// </summary>
            public static void RequestFail(string method, string url, int status, string errorCode, string requestId, long ms, string cid)
                => Emit(ZalladorTag.Net,
                        ZalladorSeverity.Warning,
                        "net.fail", $"← {status} {method} {SafeUrl(url)} —— {(errorCode ?? "(no code)")}", cid,
                        F(("method", method), ("status", status), ("errorCode", errorCode), ("upstreamRequestId", requestId), ("host", SafeHost(url))), ms);
            /// <summary>
            /// Used where no status exists, so it carries a reason instead and logs at Error.
            /// </summary>
            public static void RequestError(string method, string url, string reason, long ms, string cid)
                => Emit(ZalladorTag.Net, ZalladorSeverity.Error, "net.error", $"✗ {method} {SafeUrl(url)} —— {reason}", cid, F(("method", method), ("reason", reason), ("host", SafeHost(url))), ms);
            /// <summary>
            /// No duration is passed, so the configured timeout is recorded only as the timeoutMs
            /// field.
            /// </summary>
            public static void Timeout(string method, string url, int timeoutMs, string cid)
                => Emit(ZalladorTag.Net, ZalladorSeverity.Warning, "net.timeout", $"⏱ {method} {SafeUrl(url)} 超时（{timeoutMs}ms）", cid, F(("method", method), ("timeoutMs", timeoutMs), ("host", SafeHost(url))));
            /// <summary>
            /// Reachability chooses Info and "net.reach.ok", or Warning and "net.reach.fail". The
            /// status is kept in both cases.
            /// </summary>
            public static void Reachability(bool reachable, int status, long ms, string cid = null)
                => Emit(ZalladorTag.Net, reachable ? ZalladorSeverity.Info : ZalladorSeverity.Warning,
                        reachable ? "net.reach.ok" : "net.reach.fail",
                        reachable ? "上游可达" : $"上游不可达（状态 {status}）", cid, F(("status", status)), ms);
            /// <summary>
            /// Records the content type and size of the audio response. No host field is added
            /// here.
            /// </summary>
            public static void AudioResponse(string url, string contentType, long bytes, string cid)
                => Emit(ZalladorTag.Net, ZalladorSeverity.Debug, "net.audio", "♪ 音频响应 " + SafeUrl(url), cid, F(("contentType", contentType), ("bytes", bytes)));
        }

        /// <summary>
        /// Story-harvest events, keyed by story ID and channel.
        /// </summary>
        public static class Harvest
        {
            public static void Debug(string m, string cid = null) => Emit(ZalladorTag.Harvest, ZalladorSeverity.Debug, "harvest.debug", m, cid);
            public static void Info(string m, string cid = null) => Emit(ZalladorTag.Harvest, ZalladorSeverity.Info, "harvest.info", m, cid);
            public static void Warning(string m, string cid = null) => Emit(ZalladorTag.Harvest, ZalladorSeverity.Warning, "harvest.warn", m, cid);
            public static void Error(string m, string cid = null) => Emit(ZalladorTag.Harvest, ZalladorSeverity.Error, "harvest.error", m, cid);
            public static void Start(string channel, string storyId, string cid)
                => Emit(ZalladorTag.Harvest, ZalladorSeverity.Info, "harvest.start", $"落地开始 ▸ {storyId}（通道 {channel}）", cid, F(("channel", channel), ("storyId", storyId)));
            /// <summary>
            /// Word count, byte count and audio presence are stored as fields. The elapsed time
            /// becomes the event duration.
            /// </summary>
            public static void Done(string channel, string storyId, int wordCount, long bytes, bool hasAudio, long ms, string cid)
                => Emit(ZalladorTag.Harvest, ZalladorSeverity.Info, "harvest.ok", "落地完成 ▸ " + storyId, cid,
                        F(("channel", channel), ("storyId", storyId), ("words", wordCount), ("bytes", bytes), ("audio", hasAudio)), ms);
            /// <summary>
            /// Gate and reason appear both in the message and as separate fields.
            /// </summary>
            public static void Rejected(string storyId, string gate, string reason, string cid)
                => Emit(ZalladorTag.Harvest, ZalladorSeverity.Warning, "harvest.reject", $"落地被拒 ▸ {storyId} —— {gate}: {reason}", cid,
                        F(("storyId", storyId), ("gate", gate), ("reason", reason)));
            /// <summary>
            /// Records the channel change as from and to fields along with the reason.
            /// </summary>
            public static void Fallback(string fromChannel, string toChannel, string reason, string cid)
                => Emit(ZalladorTag.Harvest, ZalladorSeverity.Info, "harvest.fallback", $"通道降级 ▸ {fromChannel} → {toChannel}（{reason}）", cid,
                        F(("from", fromChannel), ("to", toChannel), ("reason", reason)));
        }

        /// <summary>
        /// Spatial-index events. None of the load and rebuild calls take a correlation ID.
        /// </summary>
        public static class Geo
        {
            public static void Debug(string m, string cid = null) => Emit(ZalladorTag.Geo, ZalladorSeverity.Debug, "geo.debug", m, cid);
            public static void Info(string m, string cid = null) => Emit(ZalladorTag.Geo, ZalladorSeverity.Info, "geo.info", m, cid);
            public static void Warning(string m, string cid = null) => Emit(ZalladorTag.Geo, ZalladorSeverity.Warning, "geo.warn", m, cid);

            /// <summary>
            /// Cell, indexed and unlocated counts go into the message and into the fields.
            /// </summary>
            public static void Loaded(int cells, int indexed, int unlocated, long ms)
                => Emit(ZalladorTag.Geo, ZalladorSeverity.Info, "geo.load", $"空间索引载入 ▸ {cells} 格 / {indexed} 篇（未定位 {unlocated}）",
                        fields: F(("cells", cells), ("indexed", indexed), ("unlocated", unlocated)), durationMs: ms);
            /// <summary>
            /// Logged at Warning, unlike a normal load, and includes the reason for the rebuild.
            /// </summary>
            public static void Rebuilt(int cells, int indexed, string reason, long ms)
                => Emit(ZalladorTag.Geo, ZalladorSeverity.Warning, "geo.rebuild", $"空间索引重建 ▸ {cells} 格 / {indexed} 篇（因 {reason}）",
                        fields: F(("cells", cells), ("indexed", indexed), ("reason", reason)), durationMs: ms);
            /// <summary>
            /// The message rounds coordinates to four decimals, while the fields keep full
            /// precision together with the scan statistics.
            /// </summary>
            public static void Query(double lat, double lng, double radiusKm, int ring, int cellsScanned, int candidates, int hits, long ms, string cid = null)
                => Emit(ZalladorTag.Geo, ZalladorSeverity.Debug, "geo.query",
                        $"邻近查询 ▸ ({lat:F4},{lng:F4}) r={radiusKm}km → {hits} 命中", cid,
                        F(("lat", lat), ("lng", lng), ("radiusKm", radiusKm), ("ring", ring),
                          ("cells", cellsScanned), ("candidates", candidates), ("hits", hits)), durationMs: ms);
            /// <summary>
            /// Has no correlation ID, since it is emitted per skipped index entry.
            /// </summary>
            public static void EntrySkipped(string storyId, string reason)
                => Emit(ZalladorTag.Geo, ZalladorSeverity.Warning, "geo.entry.skip", "索引条目跳过 ▸ " + storyId + " —— " + reason, null,
                        F(("storyId", storyId), ("reason", reason)));
        }

        /// <summary>
        /// Playback events.
        /// </summary>
        public static class Player
        {
            public static void Debug(string m, string cid = null) => Emit(ZalladorTag.Player, ZalladorSeverity.Debug, "player.debug", m, cid);
            public static void Info(string m, string cid = null) => Emit(ZalladorTag.Player, ZalladorSeverity.Info, "player.info", m, cid);
            public static void Warning(string m, string cid = null) => Emit(ZalladorTag.Player, ZalladorSeverity.Warning, "player.warn", m, cid);
            /// <summary>
            /// The story ID is recorded only as a field, not in the message.
            /// </summary>
            public static void Phase(string from, string to, string storyId, string cid)
                => Emit(ZalladorTag.Player, ZalladorSeverity.Info, "player.phase", "播放相位 " + from + " → " + to, cid,
                        F(("from", from), ("to", to), ("storyId", storyId)));
            /// <summary>
            /// A no-op command still logs at Info. The only difference is a marker in the message
            /// and the noop field.
            /// </summary>
            public static void Command(string command, string storyId, bool noop, string cid)
                => Emit(ZalladorTag.Player, ZalladorSeverity.Info, "player.cmd", "播放指令 ▸ " + command + (noop ? "（幂等空转）" : ""), cid,
                        F(("command", command), ("storyId", storyId), ("noop", noop)));
            /// <summary>
            /// Logged at Warning with the command and reason as fields.
            /// </summary>
            public static void RemoteFailed(string command, string reason, string cid)
                => Emit(ZalladorTag.Player, ZalladorSeverity.Warning, "player.remote.fail", "遥控失败 ▸ " + command + " —— " + reason, cid,
                        F(("command", command), ("reason", reason)));
            /// <summary>
            /// Logged at Debug with no correlation ID. Position, duration and paused state are
            /// carried as fields.
            /// </summary>
            public static void Sync(long positionMs, long durationMs, bool paused)
                => Emit(ZalladorTag.Player, ZalladorSeverity.Debug, "player.sync", $"同步 ▸ {positionMs}/{durationMs}ms",
                        fields: F(("pos", positionMs), ("dur", durationMs), ("paused", paused)));
        }

        /// <summary>
        /// None of the configuration events take a correlation ID.
        /// </summary>
        public static class Config
        {
            public static void Debug(string m) => Emit(ZalladorTag.Config, ZalladorSeverity.Debug, "config.debug", m);
            public static void Info(string m) => Emit(ZalladorTag.Config, ZalladorSeverity.Info, "config.info", m);
            public static void Warning(string m) => Emit(ZalladorTag.Config, ZalladorSeverity.Warning, "config.warn", m);
            public static void Error(string m) => Emit(ZalladorTag.Config, ZalladorSeverity.Error, "config.error", m);
            /// <summary>
            /// As in Core, the exception reaches the host log both through Emit and through
            /// Logger.Exception, but no type field is added.
            /// </summary>
            public static void Exception(Exception ex, string ctx = "")
            {
                Emit(ZalladorTag.Config, ZalladorSeverity.Error, "config.exception", $"{ctx}: {ex.GetType().Name}: {ex.Message}");
                Logger.Exception(ex, $"[ZallaDor][Config] {ctx}");
            }
            /// <summary>
            /// Only "what" becomes a field. The detail text appears in the message alone.
            /// </summary>
            public static void Repaired(string what, string detail)
                => Emit(ZalladorTag.Config, ZalladorSeverity.Warning, "config.repair", "配置自愈 ▸ " + what + "：" + detail, fields: F(("what", what)));
            /// <summary>
            /// A match logs at Info with "config.spec.ok". Otherwise it logs at Warning with
            /// "config.spec.drift", showing a null upstream version as "?" in the message.
            /// </summary>
            public static void SpecCheck(string localVersion, string upstreamVersion, bool match)
                => Emit(ZalladorTag.Config, match ? ZalladorSeverity.Info : ZalladorSeverity.Warning,
                        match ? "config.spec.ok" : "config.spec.drift",
                        match ? "参数体系一致 ▸ " + localVersion : "参数体系可能已漂移 ▸ 本地 " + localVersion + " / 上游 " + (upstreamVersion ?? "?"),
                        fields: F(("local", localVersion), ("upstream", upstreamVersion)));
        }

        /// <summary>
        /// CLI command events, keyed by command ID.
        /// </summary>
        public static class Cli
        {
            public static void Invoked(string commandId, string source, string cid)
                => Emit(ZalladorTag.Cli, ZalladorSeverity.Info, "cli.invoke", $"CLI ▸ {commandId}（来源 {source}）", cid, F(("command", commandId), ("source", source)));
            /// <summary>
            /// The numeric code appears in the message only on failure, but it is always kept as a
            /// field.
            /// </summary>
            public static void Result(string commandId, int code, bool ok, long ms, string cid)
                => Emit(ZalladorTag.Cli, ok ? ZalladorSeverity.Info : ZalladorSeverity.Warning, ok ? "cli.ok" : "cli.fail",
                        "CLI ▸ " + commandId + " → " + (ok ? "ok" : $"error[{code}]"), cid,
                        F(("command", commandId), ("code", code)), ms);
            /// <summary>
            /// Logged at Warning, with the code and reason recorded as fields.
            /// </summary>
            public static void Rejected(string commandId, int code, string reason, string cid)
                => Emit(ZalladorTag.Cli, ZalladorSeverity.Warning, "cli.reject", "CLI 预门拦截 ▸ " + commandId + " —— " + reason, cid,
                        F(("command", commandId), ("code", code), ("reason", reason)));
        }

        /// <summary>
        /// Self-test events.
        /// </summary>
        public static class SelfTest
        {
            /// <summary>
            /// A failed case logs at Error with "selftest.fail", and a passing one at Info with
            /// "selftest.pass".
            /// </summary>
            public static void Case(string id, bool passed, string detail, long ms)
                => Emit(ZalladorTag.SelfTest, passed ? ZalladorSeverity.Info : ZalladorSeverity.Error,
                        passed ? "selftest.pass" : "selftest.fail",
                        $"{(passed ? "✓" : "✗")} {id} —— {detail}", fields: F(("id", id), ("passed", passed)), durationMs: ms);
            /// <summary>
            /// Any mismatch between passed and total, in either direction, gives Warning.
            /// </summary>
            public static void Summary(int passed, int total, long ms)
                => Emit(ZalladorTag.SelfTest, passed == total ? ZalladorSeverity.Info : ZalladorSeverity.Warning, "selftest.summary",
                        $"自检完成 ▸ {passed}/{total} 通过", fields: F(("passed", passed), ("total", total)), durationMs: ms);
        }

        /// <summary>
        /// UI events. Exception and Toast take no correlation ID.
        /// </summary>
        public static class Ui
        {
            public static void Debug(string m, string cid = null) => Emit(ZalladorTag.Ui, ZalladorSeverity.Debug, "ui.debug", m, cid);
            public static void Info(string m, string cid = null) => Emit(ZalladorTag.Ui, ZalladorSeverity.Info, "ui.info", m, cid);
            /// <summary>
            /// Same double host-log pattern as the other Exception helpers.
            /// </summary>
            public static void Exception(Exception ex, string ctx = "")
            {
                Emit(ZalladorTag.Ui, ZalladorSeverity.Error, "ui.exception", $"{ctx}: {ex.GetType().Name}: {ex.Message}");
                Logger.Exception(ex, $"[ZallaDor][UI] {ctx}");
            }
            /// <summary>
            /// Always logged at Info. The caller's severity string is kept only as a field and does
            /// not change the log level.
            /// </summary>
            public static void Toast(string message, string severity)
                => Emit(ZalladorTag.Ui, ZalladorSeverity.Info, "ui.toast", "提示 ▸ " + message, fields: F(("severity", severity)));
        }
    }
}
