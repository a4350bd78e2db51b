/*
 * Runs a queue of file downloads one at a time on a single background task, writing each to a
 * ".part" file beside its target and renaming it only after the size and optional SHA256 checks
 * pass. The enqueue methods add items under _sync and start the worker if none is running. The
 * worker takes the first Queued item, records it as active and passes it to DownloadCoreAsync,
 * which resumes from an existing .part with an HTTP Range request when the server answers 206.
 * Pause and Cancel set flags on the item and cancel the active token source, and the worker's
 * catch then picks Paused or Canceled from CancelRequested.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BRINOTRO.LocMind.Core;

/// <summary>
/// 下载引擎：单链队列，HTTP Range 续传、SHA256 校验、速度/ETA、暂停/继续。
/// </summary>
public sealed class DownloadManager : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Lock guarding _items and the _worker handoff between EnsureWorker and the worker loop.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<DownloadItem> _items = new();
    private readonly Func<string> _tokenProvider;
    private readonly Func<string> _hfEndpointProvider;
    /// <summary>
    /// The single queue-processing task, or null when none runs, so EnsureWorker knows whether to
    /// start one.
    /// </summary>
    private Task? _worker;
    /// <summary>
    /// _activeCts and _active identify the item currently inside DownloadCoreAsync, letting Pause
    /// and Cancel stop it by cancelling its token.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    private DownloadItem? _active;
    /// <summary>
    /// Stopwatch timestamp of the last progress event, used by NotifyProgress to limit events to
    /// about five per second.
    /// </summary>
    private long _lastNotifyTicks;

    public DownloadManager(Func<string> hfEndpointProvider, string? proxy, Func<string?> tokenProvider)
    {
        _hfEndpointProvider     = hfEndpointProvider;
        _tokenProvider          = tokenProvider!;
        // There is no overall timeout, so a long transfer ends only through the per-item
        // cancellation token.
        _http = SafeHttp.CreateClient(proxy, Timeout.InfiniteTimeSpan);
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("BRINOTRO-LocalMind", "1.0"));
    }

    /// <summary>事件可能在后台线程触发，订阅方必须自行切回 UI 线程。</summary>
    public event EventHandler<DownloadItem>? ItemAdded;
    public event EventHandler<DownloadItem>? ItemChanged;
    /// <summary>
    /// Raised after the final ItemChanged, only for an item that reached Completed.
    /// </summary>
    public event EventHandler<DownloadItem>? ItemCompleted;

    /// <summary>
    /// Returns a list copied under the lock, so callers can enumerate it while the worker works;
    /// the items are still the same live objects.
    /// </summary>
    public IReadOnlyList<DownloadItem> Snapshot()
    {
        lock (_sync) return _items.ToList();
    }

    /// <summary>
    /// True while any item is waiting, downloading or verifying; Paused and Failed items do not
    /// count.
    /// </summary>
    public bool HasActiveWork
    {
        get { lock (_sync) return _items.Any(i => i.Status is DownloadStatus.Queued
                                                 or DownloadStatus.Downloading
                                                 or DownloadStatus.Verifying); }
    }

    public DownloadItem EnqueueModel(HfGgufFile file, string modelsRoot, string? displayName = null)
    {
        // Only the sanitized file name is joined to modelsRoot; the enqueue throws before queuing
        // if the target exists or LocMindPaths.IsUnder rejects it.
        string target = Path.Combine(modelsRoot, LocMindPaths.SafeFileName(file.FileName));
        if (File.Exists(target))
            throw new InvalidOperationException("模型文件已存在，请在模型库中直接使用");
        if (!LocMindPaths.IsUnder(target, modelsRoot))
            throw new InvalidOperationException("模型目标路径非法");

        var item = new DownloadItem
        {
            Kind          = DownloadKind.Model,
            DisplayName   = displayName ?? file.DisplayName,
            Url           = file.DownloadUrl,
            TargetPath    = target,
            ExpectedBytes = file.SizeBytes,
            Sha256        = file.Sha256,
            Repo          = file.Repo,
            License       = file.License,
            FileName      = file.FileName,
        };
        Add(item);
        return item;
    }

    /// <summary>
    /// Unlike EnqueueModel, this does no existence or root check on targetPath; expectedBytes of 0
    /// disables the disk-space and size checks, and a null sha256 skips hashing.
    /// </summary>
    public DownloadItem EnqueueUrl(string url, string targetPath, string displayName,
                                   long expectedBytes = 0, string? sha256 = null, DownloadKind kind = DownloadKind.Other)
    {
        var item = new DownloadItem
        {
            Kind = kind, DisplayName = displayName, Url = url, TargetPath = targetPath,
            ExpectedBytes = expectedBytes, Sha256 = sha256,
        };
        Add(item);
        return item;
    }

    /// <summary>
    /// The item is added under the lock, but ItemAdded is raised outside it, and then the worker is
    /// started if needed.
    /// </summary>
    private void Add(DownloadItem item)
    {
        lock (_sync) _items.Add(item);
        ItemAdded?.Invoke(this, item);
        EnsureWorker();
    }

    /// <summary>
    /// Starts ProcessQueueAsync unless a running worker exists, replacing a completed task left in
    /// _worker; checking and assigning under _sync keeps two callers from starting two workers.
    /// </summary>
    private void EnsureWorker()
    {
        lock (_sync)
        {
            if (_worker is { } w)
            {
                if (w.IsCompleted) _worker = null;
                else return;
            }
            _worker = Task.Run(ProcessQueueAsync);
        }
    }

    /// <summary>
    /// Handles one item per pass; when no Queued item remains it clears _worker and exits inside
    /// the lock, so a later EnsureWorker starts a fresh loop.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        while (true)
        {
            DownloadItem? item;
            lock (_sync)
            {
                // Takes the first match in list order, so a resumed item earlier in the list runs
                // before later queued ones.
                item = _items.FirstOrDefault(i => i.Status == DownloadStatus.Queued);
                if (item is null) { _worker = null; break; }
                _active = item;
            }

            // Flags are reset before starting, so a Pause or Cancel left from an earlier run does
            // not affect this one.
            item.CancelRequested = false;
            item.PauseRequested  = false;
            item.Status          = DownloadStatus.Downloading;
            item.Error           = null;

            using var cts = new CancellationTokenSource();
            _activeCts = cts;
            try
            {
                await DownloadCoreAsync(item, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means either a cancel or a pause; with CancelRequested the partial
                // file is deleted, otherwise the .part stays so Resume can continue from its
                // length.
                if (item.CancelRequested)
                {
                    TryDelete(PartPath(item));
                    item.Status = DownloadStatus.Canceled;
                }
                else
                {
                    item.Status = DownloadStatus.Paused;
                }
            }
            catch (Exception ex)
            {
                // Any other exception marks the item Failed with a readable message and keeps the
                // .part.
                item.Error  = Humanize(ex);
                item.Status = DownloadStatus.Failed;
                LmLog.Warn($"下载失败 {item.DisplayName}", ex);
            }
            finally
            {
                _activeCts = null;
                _active    = null;
                // One ItemChanged is raised at the end whatever the outcome.
                ItemChanged?.Invoke(this, item);
                if (item.Status == DownloadStatus.Completed) ItemCompleted?.Invoke(this, item);
            }
        }
    }

    /// <summary>
    /// Validates the URL and target, checks disk space, then either verifies an already complete
    /// .part or streams the response into it while hashing, and finishes through
    /// VerifyAndFinishAsync.
    /// </summary>
    private async Task DownloadCoreAsync(DownloadItem item, CancellationToken ct)
    {
        if (!SafeHttp.IsAllowedDownloadUrl(item.Url, _hfEndpointProvider(), out string urlError))
            throw new InvalidOperationException(urlError!);

        string? dir = Path.GetDirectoryName(item.TargetPath);
        if (string.IsNullOrEmpty(dir))
            throw new InvalidOperationException("目标路径无效");
        Directory.CreateDirectory(dir);

        if (item.ExpectedBytes > 0)
        {
            long free = LocMindPaths.GetFreeBytes(dir);
            // Requires 10% plus 200 MiB of headroom over the expected size, e.g. a 4 GiB file
            // needs about 4.6 GiB free; a reported free size of 0 or less skips the check.
            if (free > 0 && free < item.ExpectedBytes * 1.10 + 200L * 1024 * 1024)
                throw new IOException("磁盘剩余空间不足，请清理后重试");
        }

        string part = PartPath(item);
        // The .part length is the resume offset; with no .part the download starts at 0.
        long resumeFrom = File.Exists(part) ? new FileInfo(part).Length : 0;

        // 续传位置已经等于期望大小：不再发 Range 请求（HF 会返回 416），直接做完整性校验
        if (item.ExpectedBytes > 0 && resumeFrom == item.ExpectedBytes)
        {
            // No bytes are streamed in this path, so the whole .part is hashed from disk.
            using var fullHash = item.Sha256 is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            if (fullHash is not null)
                await HashPartAsync(fullHash, part, resumeFrom, ct).ConfigureAwait(false);
            await VerifyAndFinishAsync(item, part, fullHash, ct).ConfigureAwait(false);
            return;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, item.Url);
        // Open-ended range from the resume offset, e.g. bytes=1048576- for a 1 MiB .part.
        if (resumeFrom > 0) req.Headers.Range = new RangeHeaderValue(resumeFrom, null);
        AddAuthIfNeeded(req, item.Url);

        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // A 416 is treated as a restart case only when the expected size is known; otherwise it
        // falls through to the generic status error.
        if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable
            && item.ExpectedBytes > 0)
        {
            // 续传位置越界：.part 超过预期/文件已变，丢弃重下
            TryDelete(part);
            throw new IOException("服务器无法续传，请重新开始下载");
        }
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(ExplainStatus(resp.StatusCode), null, resp.StatusCode);

        // Appends only when the server honoured the range with 206; a 200 reply carries the full
        // file, so resumeFrom drops to 0 and FileMode.Create overwrites the .part.
        bool append = resp.StatusCode == System.Net.HttpStatusCode.PartialContent && resumeFrom > 0;
        if (!append) resumeFrom = 0;

        long contentLength = resp.Content.Headers.ContentLength ?? 0;
        // Without an expected size, the total is the remaining content length plus the resumed
        // prefix; a missing Content-Length leaves only the prefix.
        item.TotalBytes        = item.ExpectedBytes > 0 ? item.ExpectedBytes : contentLength + resumeFrom;
        item.BytesDownloaded   = resumeFrom;

        using var hash = item.Sha256 is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // On resume the existing prefix is hashed first, so the final digest covers the whole file
        // and not just the new bytes.
        if (hash is not null && resumeFrom > 0)
            await HashPartAsync(hash, part, resumeFrom, ct).ConfigureAwait(false);

        await using (var fs = new FileStream(part,
                         append ? FileMode.Append : FileMode.Create, FileAccess.Write,
                         FileShare.Read, 128 * 1024,
                         FileOptions.SequentialScan | FileOptions.Asynchronous))
        await using (var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        {
            var buffer = new byte[128 * 1024];
            long speedT0 = Stopwatch.GetTimestamp();
            long speedBytes0 = item.BytesDownloaded;
            // Exponential moving average of throughput, 0 until the first sample.
            double smoothed = 0;

            while (true)
            {
                int read = await input.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read <= 0) break;
                await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                hash?.AppendData(buffer, 0, read);
                item.BytesDownloaded += read;

                long now = Stopwatch.GetTimestamp();
                double elapsed = (now - speedT0) / (double)Stopwatch.Frequency;
                // Speed is sampled at most every 0.4 s, e.g. 8 MB in 0.5 s gives 16 MB/s, and with
                // a previous 10 MB/s the average becomes 10*0.65 + 16*0.35 = 12.1 MB/s.
                if (elapsed >= 0.4)
                {
                    double rate = (item.BytesDownloaded - speedBytes0) / elapsed;
                    smoothed = smoothed <= 0 ? rate : smoothed * 0.65 + rate * 0.35;
                    item.SpeedBytesPerSec = smoothed;
                    double remain = item.TotalBytes - item.BytesDownloaded;
                    // ETA is 0 when the speed is at or below 1 byte/s, which avoids a huge or
                    // infinite value.
                    item.EtaSeconds = smoothed > 1 ? remain / smoothed : 0;
                    speedT0      = now;
                    speedBytes0  = item.BytesDownloaded;
                    NotifyProgress(item);
                }
            }
            // Flushed inside the using, so the file is complete on disk before the length check
            // and rename.
            await fs.FlushAsync(ct).ConfigureAwait(false);
        }

        item.Status = DownloadStatus.Verifying;
        await VerifyAndFinishAsync(item, part, hash, ct).ConfigureAwait(false);
    }

    // 续传时把已下载部分喂进哈希：.part 的前 length 字节
    // (on resume, or for a .part already complete before its check).
    private static async Task HashPartAsync(IncrementalHash hash, string part, long length, CancellationToken ct)
    {
        await using var prefix = new FileStream(part, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buf = new byte[128 * 1024];
        long left = length;
        // Feeds at most length bytes in 128 KiB chunks and stops early at end of file.
        while (left > 0)
        {
            int n = await prefix.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), ct).ConfigureAwait(false);
            if (n <= 0) break;
            hash.AppendData(buf, 0, n);
            left -= n;
        }
    }

    /// <summary>
    /// When an expected size is known, the actual size must lie within 1% of it, e.g. for 1,000,000
    /// bytes, 989,999 is too small and 1,010,001 too large. A hash mismatch deletes the .part so
    /// the next attempt starts fresh, while a size failure keeps it.
    /// </summary>
    private async Task VerifyAndFinishAsync(DownloadItem item, string part,
                                            IncrementalHash? hash, CancellationToken ct)
    {
        if (!File.Exists(part)) throw new IOException("下载文件不存在");
        long actual = new FileInfo(part).Length;

        if (item.ExpectedBytes > 0 && actual < item.ExpectedBytes * 0.99)
            throw new IOException($"文件大小不完整（{ModelMetrics.FormatBytes(actual)} / " +
                                  $"{ModelMetrics.FormatBytes(item.ExpectedBytes)}）");
        if (item.ExpectedBytes > 0 && actual > item.ExpectedBytes * 1.01)
            throw new IOException("文件大小异常，可能下载到了错误页面");

        // Skipped when no hash was built or the expected digest is blank; the hex comparison
        // ignores letter case.
        if (hash is not null && !string.IsNullOrWhiteSpace(item.Sha256))
        {
            string got = Convert.ToHexString(hash.GetHashAndReset());
            if (!got.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(part);
                throw new InvalidDataException("SHA256 校验失败，文件可能被篡改或下载不完整");
            }
        }

        // An existing file at the target is deleted first so that File.Move does not fail on it.
        if (File.Exists(item.TargetPath)) File.Delete(item.TargetPath);
        File.Move(part, item.TargetPath);

        // Counters are set to the actual size, so a file within the 1% tolerance shows as exactly
        // complete.
        item.BytesDownloaded  = actual;
        item.TotalBytes       = actual;
        item.SpeedBytesPerSec = 0;
        item.EtaSeconds       = 0;
        item.Status           = DownloadStatus.Completed;
        LmLog.Info($"下载完成: {item.DisplayName} → {item.TargetPath}");
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Skips the event if the last one was under 200 ms ago (Frequency / 5 ticks); the timestamp is
    /// shared across all items.
    /// </summary>
    private void NotifyProgress(DownloadItem item)
    {
        long now = Stopwatch.GetTimestamp();
        long last = Interlocked.Read(ref _lastNotifyTicks);
        if (now - last < Stopwatch.Frequency / 5) return;
        Interlocked.Exchange(ref _lastNotifyTicks, now);
        ItemChanged?.Invoke(this, item);
    }

    /// <summary>
    /// The bearer token is attached only when the URL host equals the normalized HF endpoint host,
    /// compared without case; a blank token or any parse failure sends the request without it.
    /// </summary>
    private void AddAuthIfNeeded(HttpRequestMessage req, string url)
    {
        string token = _tokenProvider();
        if (string.IsNullOrWhiteSpace(token)) return;
        // HF token 只发给配置的 HF 端点（含镜像），绝不外泄到任意 URL
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
        if (!Uri.TryCreate(SafeHttp.NormalizeEndpoint(_hfEndpointProvider()), UriKind.Absolute, out var hf)) return;
        if (!u.Host.Equals(hf.Host, StringComparison.OrdinalIgnoreCase)) return;
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
    }

    /// <summary>
    /// A non-active item simply becomes Paused; the active one is stopped through its token, and
    /// the worker sets Paused because CancelRequested is false.
    /// </summary>
    public void Pause(DownloadItem item)
    {
        if (!item.CanPause) return;
        item.PauseRequested = true;
        if (ReferenceEquals(_active, item)) _activeCts?.Cancel();
        else item.Status = DownloadStatus.Paused;
    }

    /// <summary>
    /// Requeues the item and starts a worker if none is running; the .part left on disk becomes the
    /// resume offset.
    /// </summary>
    public void Resume(DownloadItem item)
    {
        if (!item.CanResume) return;
        item.PauseRequested  = false;
        item.CancelRequested = false;
        item.Error           = null;
        item.Status          = DownloadStatus.Queued;
        EnsureWorker();
    }

    /// <summary>
    /// For the active item the worker deletes the .part after cancellation; for any other item it
    /// is deleted here.
    /// </summary>
    public void Cancel(DownloadItem item)
    {
        if (!item.CanCancel) return;
        item.CancelRequested = true;
        if (ReferenceEquals(_active, item)) _activeCts?.Cancel();
        else
        {
            TryDelete(PartPath(item));
            item.Status = DownloadStatus.Canceled;
        }
    }

    /// <summary>
    /// Partial files are deleted for Paused and Failed items, whose .part would otherwise be kept
    /// for resuming.
    /// </summary>
    public void Remove(DownloadItem item)
    {
        lock (_sync) _items.Remove(item);
        if (item.Status is DownloadStatus.Paused or DownloadStatus.Failed)
            TryDelete(PartPath(item));
    }

    /// <summary>
    /// Only Completed and Canceled entries are dropped, so Failed and Paused items stay listed.
    /// </summary>
    public void ClearFinished()
    {
        lock (_sync)
            _items.RemoveAll(i => i.Status is DownloadStatus.Completed or DownloadStatus.Canceled);
    }

    private static string PartPath(DownloadItem item) => item.TargetPath + ".part";

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* 忽略 */ }
    }

    private static string ExplainStatus(System.Net.HttpStatusCode code) => code switch
    {
        System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
            => "下载被拒绝（可能需要 HF Token 或接受模型许可）",
        System.Net.HttpStatusCode.NotFound
            => "文件不存在（仓库可能已更新）",
        System.Net.HttpStatusCode.TooManyRequests
            => "请求过于频繁，请稍后重试",
        _ => $"下载失败（HTTP {(int)code}）",
    };

    /// <summary>
    /// HTTP errors carrying a status already hold ExplainStatus text and pass through unchanged,
    /// while network and IO errors get a prefix.
    /// </summary>
    private static string Humanize(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: not null } r => r.Message,
        HttpRequestException r => "网络错误：" + r.Message,
        IOException io => "写入失败：" + io.Message,
        UnauthorizedAccessException => "没有写入权限，请更换模型目录",
        InvalidDataException => ex.Message,
        InvalidOperationException io => io.Message,
        _ => ex.Message,
    };

    public void Dispose()
    {
        try { _activeCts?.Cancel(); } catch { /* 忽略 */ }
        _http.Dispose();
    }
}
