/*
 * Archives web content into vector memory through a lazily created singleton. Producers call
 * Enqueue to put requests on a bounded channel, and one background consumer, started by
 * Initialize, processes them. ArchiveNowAsync runs the same ProcessRequestAsync path directly and
 * returns its result. Processing either uses the supplied text or fetches and extracts the page,
 * then picks a session id, tier and chunk sizes, splits the text into overlapping sentence-based
 * chunks and saves each one. Successful queued requests are counted, and every fifth one emits a
 * chat notification. DisposeAsync completes the queue, cancels the consumer and waits up to five
 * seconds for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>
/// 内容归档器（Fire-and-forget）
/// ─────────────────────────────────────────────────────────────
/// 通过 Channel 实现生产者-消费者解耦：
///   生产者：定时任务 / 用户手动保存 / 远程命令 / 表单结果
///   消费者：后台 Task，持续写入向量库（不阻塞主线程）
///
/// 背压配置：
///   队列满（50条）时丢弃最老消息（防止 OOM）
///   每批写入 5 条后触发一次聊天区通知
///
/// 会话标识：
///   未指定 sessionId 时使用文章 URL 的 MD5 hash
/// </summary>
public sealed class ContentArchiver : IAsyncDisposable
{
    // ── 单例 ─────────────────────────────────────────────────────

    private static readonly Lazy<ContentArchiver> _lazy = new(() => new ContentArchiver());

    public static ContentArchiver Instance => _lazy.Value;

    /// <summary>
    /// Reports whether Instance has been read yet, without creating the archiver as a side effect.
    /// </summary>
    public static bool IsInstanceCreated => _lazy.IsValueCreated;

    // ── 队列 ─────────────────────────────────────────────────────

    private const int QueueCapacity = 50;
    /// <summary>
    /// Number of successful queued archives between two chat notifications; direct ArchiveNowAsync
    /// calls are not counted.
    /// </summary>
    private const int BatchNotifySize = 5;

    /// <summary>
    /// Holds at most 50 pending requests; a write to a full queue evicts the oldest pending request
    /// instead of waiting or failing.
    /// </summary>
    private readonly Channel<ArchiveRequest> _queue =
        Channel.CreateBounded<ArchiveRequest>(new BoundedChannelOptions(QueueCapacity)
        {
            FullMode        = BoundedChannelFullMode.DropOldest,
            SingleWriter    = false,   // 多个写入方，必须 false
            SingleReader    = true,    // 但只有一个消费者 Task
        });

    /// <summary>
    /// Its token is given to the consumer loop and to every queued ProcessRequestAsync call, so
    /// cancelling it in DisposeAsync stops both.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private Task?                   _consumerTask;
    /// <summary>
    /// Successes since the last notification, updated with Interlocked and reset to zero when it
    /// reaches BatchNotifySize.
    /// </summary>
    private int                     _batchCount;
    private bool                    _started;
    private bool                    _disposed;

    // ── 构造 ─────────────────────────────────────────────────────

    private ContentArchiver() { }

    // ── 生命周期 ─────────────────────────────────────────────────

    /// <summary>
    /// 启动后台消费者 Task（应用主窗口启动后调用一次）
    /// 通过 ContentArchiver.Initialize() 显式触发，而非靠 Instance getter 懒启动。
    /// </summary>
    public void Initialize()
    {
        // A second call returns here without starting another consumer, so the channel keeps the
        // single reader it was configured for.
        if (_started) return;
        _started = true;

        // Runs the loop on the thread pool so callers of Initialize are never blocked by
        // archiving.
        _consumerTask = Task.Run(() => ConsumeLoopAsync(_cts.Token));

        Logger.Info("[ContentArchiver] 后台归档队列已启动");
    }

    /// <summary>
    /// 将归档请求写入队列（非阻塞，满时丢弃最老消息）
    /// </summary>
    public void Enqueue(ArchiveRequest request)
    {
        // Requests arriving after disposal, and null requests, are dropped without a log entry.
        if (_disposed || request == null) return;

        // With DropOldest, TryWrite succeeds on a full queue by evicting the oldest item, so a
        // false result here comes from a completed writer.
        if (!_queue.Writer.TryWrite(request))
        {
            Logger.Warning($"[ContentArchiver] 队列写入失败（已满或已关闭）");
        }
    }

    /// <summary>
    /// 直接执行归档（阻塞式，用于需要等待结果的场景）
    /// </summary>
    public async Task<ArchiveResult> ArchiveNowAsync(
        ArchiveRequest request,
        CancellationToken ct = default)
    {
        // A null request yields a failed result with an empty session id rather than an exception;
        // this path bypasses the queue and the batch counter.
        if (request == null) return new ArchiveResult(false, 0, string.Empty, "request 为 null");
        return await ProcessRequestAsync(request, ct).ConfigureAwait(false);
    }

    // ── 消费者循环 ───────────────────────────────────────────────

    private async Task ConsumeLoopAsync(CancellationToken ct)
    {
        Logger.Info("[ContentArchiver] 消费者循环已启动");

        try
        {
            // The enumeration ends once the writer is completed and the queue has drained, or
            // throws OperationCanceledException when the token is cancelled.
            await foreach (var request in _queue.Reader.ReadAllAsync(ct))
            {
                try
                {
                    var result = await ProcessRequestAsync(request, ct).ConfigureAwait(false);
                    if (result.Success)
                    {
                        // Example: after the fifth success the count is 5, so it is reset to 0 and
                        // a notification reporting 5 is emitted; failed results never advance the
                        // count.
                        var count = Interlocked.Increment(ref _batchCount);
                        if (count >= BatchNotifySize)
                        {
                            Interlocked.Exchange(ref _batchCount, 0);
                            FlushBatchNotify(count);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that it ends the loop through the outer catch
                    // instead of being logged as a single failed request.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception affects only this request; the loop goes on to the next
                    // one.
                    Logger.Warning($"[ContentArchiver] 处理请求异常: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 正常停止
        }

        Logger.Info("[ContentArchiver] 消费者循环已结束");
    }

    // ── 处理单个请求 ─────────────────────────────────────────────

    private async Task<ArchiveResult> ProcessRequestAsync(
        ArchiveRequest req,
        CancellationToken ct)
    {
        // ① 决定内容来源
        string content;
        string title;

        // Whitespace-only Content counts as absent, which makes the request fetch SourceUrl
        // instead.
        if (!string.IsNullOrWhiteSpace(req.Content))
        {
            // 已有提取好的内容
            content = req.Content;
            // Without a given title, the first line that is 5 to 79 characters long after trimming
            // is used.
            title = req.Title ?? ExtractTitleFromText(content);
        }
        else
        {
            // 需要先抓取
            var fetchResult = await WebApiAdapter.FetchPageAsync(req.SourceUrl, ct).ConfigureAwait(false);
            if (!fetchResult.Success)
            {
                Logger.Warning($"[ContentArchiver] 抓取失败 ({req.SourceUrl}): {fetchResult.Error}");
                // A failed fetch returns before a session id is built, so the result carries an
                // empty session id.
                return new ArchiveResult(false, 0, string.Empty, fetchResult.Error);
            }

            content = WebApiAdapter.ExtractMainText(fetchResult.Content, 8000);
            title   = req.Title ?? WebApiAdapter.ExtractTitle(fetchResult.Content);
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            return new ArchiveResult(false, 0, string.Empty, "内容为空，无法归档");
        }

        // Requests without a session id for the same URL, in any letter case, share one session
        // id.
        var sessionId = string.IsNullOrWhiteSpace(req.SessionId)
            ? BuildSessionId(req.SourceUrl)
            : req.SessionId;

        // ② 决定存储层级
        var tier = DetermineTier(req);

        // ③ 智能分块策略选择（场景1：语言类型识别 / 场景5：财务信息粒度调整）
        var (chunkSize, chunkOverlap) = SelectChunkStrategy(content);
        var chunks = ChunkText(content, chunkSize, chunkOverlap);
        // An empty list means the trimmed text was shorter than MinChunkLength or every piece was
        // discarded as too short.
        if (chunks.Count == 0)
        {
            // 诊断：输出为什么分块为空（很可能是短正文被丢弃）
            Logger.Warning(
                $"[ContentArchiver] 分块为空: contentLen={content.Length} " +
                $"chunkSize={chunkSize} minChunkLen={MinChunkLength}  " +
                $"内容前50字: {content.Substring(0, Math.Min(50, content.Length))}");
            return new ArchiveResult(false, 0, sessionId, $"分块结果为空（内容长度={content.Length}）");
        }

        Logger.Info($"[ContentArchiver] 归档开始: {sessionId} " +
                    $"来源={req.Source} 层级={tier} 块数={chunks.Count}");

        // ④ 批量写入向量库
        var memory     = VectorMemoryService.Instance;
        var written    = 0;
        var chunkIdx   = 0;

        foreach (var chunk in chunks)
        {
            // Cancellation stops the remaining chunks, yet the method still returns success with
            // the partial written count.
            if (ct.IsCancellationRequested) break;

            // 第一块附加文章元信息
            var chunkContent = chunkIdx == 0
                ? $"【标题】{title}\n【来源】{req.SourceUrl}\n\n{chunk}"
                : $"【续 {chunkIdx + 1}】{req.SourceUrl}\n\n{chunk}";

            // Example: an important request gets 5, three or more hit keywords give 4, one or two
            // give 3, and a null or empty list gives 2, because a null Count compares as false.
            var importance = req.IsImportant ? 5
                : req.HitKeywords?.Count > 2 ? 4
                : req.HitKeywords?.Count > 0 ? 3
                : 2;

            var category = DetermineCategory(req);

            try
            {
                // A failed save is logged and skipped, so one bad chunk does not abort the rest of
                // the article.
                await memory.SaveAsync(sessionId, chunkContent, tier, importance, category, ct)
                            .ConfigureAwait(false);
                written++;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[ContentArchiver] 块 {chunkIdx} 写入失败: {ex.Message}");
            }

            chunkIdx++;
        }

        Logger.Info($"[ContentArchiver] 归档完成: {sessionId} 写入 {written}/{chunks.Count} 块");

        // Success only means chunks were produced; written can be lower than chunks.Count after
        // save errors or cancellation.
        return new ArchiveResult(true, written, sessionId, string.Empty);
    }

    // ── 智能分块策略选择 ─────────────────────────────────────────

    /// <summary>
    /// 根据内容类型自动选择分块参数
    /// 场景1（KnowledgeBase）：代码/技术文档、英文文档用 600/80
    /// 场景5（FinancialInfo）：价格/折扣信息用 200/30 捕捉细节
    /// </summary>
    private static (int chunkSize, int chunkOverlap) SelectChunkStrategy(string content)
    {
        // 代码/技术文档：英文单词密集 或 含代码标记
        if (CountEnglishWords(content) > content.Length * 0.15f ||
            content.Contains("```") || content.Contains("void ") || content.Contains("function ") || content.Contains("def "))
        {
            // Example: 1000 characters containing 200 words of three or more letters gives 200 >
            // 150, so 600/80 is used. This check runs first, so an English page with prices also
            // gets 600/80.
            return (600, 80);
        }

        // 价格/折扣密集（场景5：电商/金融内容）
        if (System.Text.RegularExpressions.Regex.IsMatch(content, @"[¥$￥]\s*\d+|价格|售价|原价|折扣|优惠"))
        {
            // Matches a currency sign followed by digits, or one of the listed Chinese price and
            // discount words.
            return (200, 30);
        }

        // Default of 500 characters per chunk with 50 characters of overlap.
        return (MaxCharsPerChunk, ChunkOverlapDefault);
    }

    // ── 分块算法 ─────────────────────────────────────────────────

    private const int MaxCharsPerChunk = 500;
    private const int ChunkOverlapDefault = 50;
    /// <summary>
    /// Caps the result at 20 chunks; any text after the twentieth is never stored.
    /// </summary>
    private const int MaxChunkCount = 20;
    private const int MinChunkLength = 5;

    /// <summary>
    /// Packs whole sentences into a buffer until the next sentence would push it past chunkSize,
    /// then emits the buffer and starts the next one with its last overlap characters. Example with
    /// 500/50: a 480-character buffer plus a 40-character sentence makes 520, so 480 characters are
    /// emitted and the next buffer starts with 50 carried characters plus the sentence, 90 in all.
    /// </summary>
    internal static List<string> ChunkText(string text, int chunkSize, int overlap)
    {
        var chunks = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return chunks;

        var normalized = text.Trim();
        if (normalized.Length <= chunkSize)
        {
            // 短内容整体作为一个 chunk 保留（不足 MinChunkLength 时丢弃）
            if (normalized.Length >= MinChunkLength) chunks.Add(normalized);
            return chunks;
        }

        // 按句子边界切割
        var sentences = SplitSentences(normalized);
        var current   = new StringBuilder();

        foreach (var s in sentences)
        {
            // The Length > 0 test means a single sentence longer than chunkSize is still appended
            // whole, which yields a chunk larger than chunkSize.
            if (current.Length + s.Length > chunkSize && current.Length > 0)
            {
                var chunk = current.ToString().Trim();
                if (chunk.Length >= MinChunkLength)
                    chunks.Add(chunk);

                // Stopping at the cap also skips the tail flush below, because that flush also
                // requires fewer than MaxChunkCount chunks.
                if (chunks.Count >= MaxChunkCount) break;

                // 保留重叠部分
                var overlapText  = current.ToString();
                current.Clear();

                // The untrimmed tail of the previous buffer is carried, so the overlap can begin
                // mid-word or with whitespace.
                if (overlapText.Length > overlap)
                    current.Append(overlapText[^overlap..]);
                else
                    current.Append(overlapText);
            }

            current.Append(s);
        }

        if (current.Length > 0 && chunks.Count < MaxChunkCount)
        {
            var lastChunk = current.ToString().Trim();
            if (lastChunk.Length >= MinChunkLength)
                chunks.Add(lastChunk);
        }

        // 兜底：如果切割后仍为空（边界情况），按字符截断
        if (chunks.Count == 0 && normalized.Length >= MinChunkLength)
        {
            // Fixed windows advance by chunkSize minus overlap; with 500/50 they start at 0, 450,
            // 900, and so on.
            for (int i = 0; i < normalized.Length && chunks.Count < MaxChunkCount; i += chunkSize - overlap)
            {
                var end   = Math.Min(i + chunkSize, normalized.Length);
                var chunk = normalized[i..end].Trim();
                if (chunk.Length >= MinChunkLength) chunks.Add(chunk);
                if (end >= normalized.Length) break;
            }
        }

        return chunks;
    }

    /// <summary>
    /// Splits after Chinese sentence marks or a newline, and after . ! ? only when no digit
    /// precedes the mark and whitespace or the end follows it, so "3.5" stays whole. Lookbehinds
    /// keep each mark on its own sentence, and blank pieces are removed.
    /// </summary>
    private static List<string> SplitSentences(string text)
        => Regex.Split(text, @"(?<=[。！？\n])|(?<=(?<!\d)[.!?](?=\s|$))")
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

    // ── 层级与分类决策 ───────────────────────────────────────────

    private static MemoryTier DetermineTier(ArchiveRequest req)
    {
        // Importance overrides the source; for a cron task, any hit keyword raises the tier from
        // Short to Mid.
        if (req.IsImportant) return MemoryTier.Long;

        return req.Source switch
        {
            // 场景二：价格监控 → 命中关键词为中期，否则短期
            ArchiveSource.CronTask      when req.HitKeywords?.Count > 0 => MemoryTier.Mid,
            ArchiveSource.CronTask                                         => MemoryTier.Short,
            ArchiveSource.UserManual                                       => MemoryTier.Mid,
            ArchiveSource.RemoteCommand                                    => MemoryTier.Mid,
            ArchiveSource.FormResult                                       => MemoryTier.Short,
            _                                                              => MemoryTier.Short,
        };
    }

    /// <summary>
    /// Maps each source to a fixed category label; unknown sources fall back to web_general.
    /// </summary>
    private static string DetermineCategory(ArchiveRequest req) => req.Source switch
    {
        ArchiveSource.CronTask      => "web_monitor",
        ArchiveSource.UserManual    => "web_manual",
        ArchiveSource.RemoteCommand => "web_remote",
        ArchiveSource.FormResult    => "web_form",
        _                           => "web_general",
    };

    // ── 聊天区批量通知 ───────────────────────────────────────────

    private static void FlushBatchNotify(int count)
    {
        // Count is the value that reached the threshold, normally BatchNotifySize.
        AgentEventEmitter.Instance.Emit(
            "web_archive_batch",
            new { count, message = $"帮你存了 {count} 条内容。" });
    }

    // ── 工具方法 ─────────────────────────────────────────────────

    private static string BuildSessionId(string url)
    {
        // The URL is lowercased before hashing, which is why case variants of one URL share a
        // session.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(url.ToLowerInvariant()));
        // Keeps the first 16 hex characters, 8 of the 16 hash bytes, so ids look like web_
        // followed by 16 lowercase hex digits.
        return "web_" + Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    private static string ExtractTitleFromText(string text)
    {
        var lines = text.Split('\n');
        foreach (var l in lines)
        {
            var trimmed = l.Trim();
            // Lines under 5 characters, or of 80 or more, are skipped; if no line qualifies, the
            // fixed placeholder below is returned.
            if (trimmed.Length >= 5 && trimmed.Length < 80)
                return trimmed;
        }
        return "无标题";
    }

    private static int CountEnglishWords(string text)
        => Regex.Matches(text, @"\b[A-Za-z]{3,}\b").Count;

    // ── 释放 ─────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        // Completing the writer first makes later writes fail and lets ReadAllAsync end; the
        // cancel that follows cuts short in-flight work, so requests still queued are not
        // guaranteed to be archived.
        _queue.Writer.TryComplete();
        _cts.Cancel();

        if (_consumerTask is not null)
        {
            // A timeout or an exception from the consumer is swallowed, so disposal always runs to
            // the end.
            try { await _consumerTask.WaitAsync(TimeSpan.FromSeconds(5)); }
            catch { /* 超时 or 取消 */ }
        }

        _cts.Dispose();
        Logger.Info("[ContentArchiver] 已释放");
    }
}
