/*
 * Downloads, stores and reports on offline speech-recognition model files. Each language in a
 * fixed catalog has one model and one tokens file, and one shared set of four keyword-spotting
 * files sits alongside them. Both download paths take the same one-slot semaphore, so only one
 * download runs at a time, and they share one linked cancellation source that CancelDownload
 * triggers. Each file streams into a ".tmp" sibling, which is resumed with an HTTP Range request
 * if it already exists and renamed to its final name only after a complete read, raising
 * OnProgress as bytes arrive. Installation is judged only by which files exist, while
 * manifest.json records the catalog version for the UI list, and every state change goes through
 * SetState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Utils;
using Constants = BRINOTRO.TrayTool.Core.Constants;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 离线语音本地模型管理器
///
/// 功能：
///   1. 按语言管理 ONNX 模型文件
///   2. 下载时回报进度（含断点续传）
///   3. 写入 / 读取模型清单（manifest.json）
///   4. 提供模型路径供识别引擎调用
///
/// 存储位置：Constants.SttModelDir\{language}\
///
/// 模型来源：k2-fsa/sherpa-onnx 官方 GitHub Releases
/// </summary>
public sealed class ModelManager : IDisposable
{
    // ── 单例 ──────────────────────────────────────────────────
    public static readonly ModelManager Instance = new();

    // ── HTTP 客户端（带进度回报）──────────────────────────────
    private static readonly HttpClient _http = CreateHttpClient();

    /// <summary>
    /// Builds the one static client that the singleton reuses for every file request, with a custom
    /// User-Agent header and a long timeout.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var c = new HttpClient();
        c.DefaultRequestHeaders.Add("User-Agent", "BRINOTRO-TrayTool/1.2");
        c.Timeout = TimeSpan.FromMinutes(30); // 大文件下载，超时设长
        return c;
    }

    // ── JSON 序列化选项（manifest 读写）──────────────────────
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    // ──────────────────────────────────────────────────────────────
    //  内置模型索引（k2-fsa/sherpa-onnx 官方 GitHub Releases）
    // ──────────────────────────────────────────────────────────────
    private static readonly Dictionary<string, BuiltinModelEntry> BuiltinCatalog = new()
    {
        ["zh-CN"] = new()
        {
            DisplayName = "中文（普通话）",
            EstimatedMB = 220,
            ModelUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-paraformer-zh-2023-09-14/model.int8.onnx",
            TokensUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-paraformer-zh-2023-09-14/tokens.txt",
            ModelVersion = "2023-09-14",
        },
        ["en-US"] = new()
        {
            DisplayName = "English (US)",
            EstimatedMB = 180,
            ModelUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-paraformer-en-2023-11-14/model.int8.onnx",
            TokensUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-paraformer-en-2023-11-14/tokens.txt",
            ModelVersion = "2023-11-14",
        },
        ["ja-JP"] = new()
        {
            DisplayName = "日本語",
            EstimatedMB = 210,
            ModelUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-paraformer-ja-2024-01-14/model.int8.onnx",
            TokensUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-paraformer-ja-2024-01-14/tokens.txt",
            ModelVersion = "2024-01-14",
        },
    };

    // ── 唤醒词（KWS）模型文件列表 ────────────────────────────────
    //    sherpa-onnx-kws-zipformer-wenetspeech-3.3M-2024-01-01（仅一份，不按语言分目录）
    //    路径：Constants.KwsModelDir
    private static readonly (string fileName, string url)[] KwsFiles =
    {
        ("encoder-epoch-12-avg-2-chunk-16-left-64.int8.onnx",
         "https://github.com/k2-fsa/sherpa-onnx/releases/download/kws-models/sherpa-onnx-kws-zipformer-wenetspeech-3.3M-2024-01-01/encoder-epoch-12-avg-2-chunk-16-left-64.int8.onnx"),
        ("decoder-epoch-12-avg-2-chunk-16-left-64.onnx",
         "https://github.com/k2-fsa/sherpa-onnx/releases/download/kws-models/sherpa-onnx-kws-zipformer-wenetspeech-3.3M-2024-01-01/decoder-epoch-12-avg-2-chunk-16-left-64.onnx"),
        ("joiner-epoch-12-avg-2-chunk-16-left-64.int8.onnx",
         "https://github.com/k2-fsa/sherpa-onnx/releases/download/kws-models/sherpa-onnx-kws-zipformer-wenetspeech-3.3M-2024-01-01/joiner-epoch-12-avg-2-chunk-16-left-64.int8.onnx"),
        ("tokens.txt",
         "https://github.com/k2-fsa/sherpa-onnx/releases/download/kws-models/sherpa-onnx-kws-zipformer-wenetspeech-3.3M-2024-01-01/tokens.txt"),
    };
    /// <summary>
    /// Used only in the log line when a keyword-spotting download starts; the file names and their
    /// sources live in KwsFiles.
    /// </summary>
    private const string KwsModelId = "sherpa-onnx-kws-zipformer-wenetspeech-3.3M-2024-01-01";

    // ── 下载锁（防止并发下载同一文件）────────────────────────
    private readonly SemaphoreSlim _opLock = new(1, 1);
    /// <summary>
    /// Non-null only while a download holds _opLock, and linked to the caller's token so that
    /// either the caller or CancelDownload can stop the transfer.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Makes a second Dispose call return immediately.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private, so Instance is the only object and every caller shares one lock, one state and one
    /// set of events.
    /// </summary>
    private ModelManager() { }

    // ── 事件 ──────────────────────────────────────────────────
    public event EventHandler<ModelDownloadProgress>? OnProgress;
    /// <summary>
    /// Raised on whatever thread calls SetState; after the ConfigureAwait(false) awaits in the
    /// download methods this may be a thread-pool thread, so UI handlers may need to marshal.
    /// </summary>
    public event EventHandler<ModelManagerState>? OnStateChanged;

    // ── 当前状态 ──────────────────────────────────────────────
    public ModelManagerState State { get; private set; }

    // ── 语言-模型信息（供 VC 面板 UI 绑定）────────────────────
    public IReadOnlyList<ModelLanguageInfo> GetLanguageInfoList()
    {
        // One entry per catalog language, installed or not; folders on disk for languages missing
        // from the catalog are never listed.
        var list = new List<ModelLanguageInfo>();
        foreach (var (lang, info) in BuiltinCatalog)
        {
            var dir = GetModelDir(lang);
            list.Add(BuildLanguageInfo(lang, info, dir));
        }
        return list;
    }

    /// <summary>获取某语言模型的存储目录</summary>
    public static string GetModelDir(string language) =>
        Path.Combine(Constants.SttModelDir, language);

    /// <summary>模型是否已安装</summary>
    public bool IsModelInstalled(string language)
    {
        var dir = GetModelDir(language);
        // Installed means both files exist under their fixed names; neither the manifest nor the
        // file sizes are checked.
        return File.Exists(Path.Combine(dir, "model.int8.onnx"))
            && File.Exists(Path.Combine(dir, "tokens.txt"));
    }

    // ──────────────────────────────────────────────────────────────
    //  下载
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 下载或更新某语言模型。
    /// 支持断点续传（继续上次未完成的下载）。
    /// </summary>
    /// <param name="language">语言代码（zh-CN / en-US / ja-JP）</param>
    /// <param name="forceRedownload">强制重新下载（即使文件已存在）</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>是否下载成功</returns>
    public async Task<bool> DownloadModelAsync(
        string language,
        bool forceRedownload = false,
        CancellationToken ct = default)
    {
        // An unknown code is rejected before the lock is taken, so it never waits and never
        // changes State.
        if (!BuiltinCatalog.TryGetValue(language, out var entry))
        {
            Logger.Warning($"[ModelManager] 不支持的语言：{language}");
            return false;
        }

        // Waits behind any other language or keyword download; if ct is cancelled while waiting,
        // the exception leaves the method here because the try has not started.
        await _opLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked inside the lock, so a second caller queued behind a running download of the
            // same language finds the finished files and returns without fetching them again.
            if (!forceRedownload && IsModelInstalled(language))
            {
                Logger.Info($"[ModelManager] {language} 模型已安装，跳过下载");
                SetState(ModelManagerState.Ready);
                return true;
            }

            // The linked source lets both CancelDownload and the caller's own token stop the
            // transfer.
            _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            SetState(ModelManagerState.Downloading);

            var modelDir = GetModelDir(language);
            Directory.CreateDirectory(modelDir);

            Logger.Info($"[ModelManager] 开始下载 {language} 模型（{entry.EstimatedMB}MB 预计）");

            // 下载 tokens.txt（小文件，先下载确保目录就绪）
            var tokensPath = Path.Combine(modelDir, "tokens.txt");
            // Each file is completed and renamed before the next one starts; if the model then
            // fails, tokens.txt stays in place but IsModelInstalled still reports false.
            if (!await DownloadFileAsync(language, entry.TokensUrl, tokensPath, _downloadCts.Token)
                    .ConfigureAwait(false))
            {
                Logger.Warning("[ModelManager] tokens.txt 下载失败");
                SetState(ModelManagerState.Error);
                return false;
            }

            // 下载 model.onnx
            var modelPath = Path.Combine(modelDir, "model.int8.onnx");
            // An exception here leaves the partial bytes in model.int8.onnx.tmp, so the next call
            // resumes from that offset.
            if (!await DownloadFileAsync(language, entry.ModelUrl, modelPath, _downloadCts.Token)
                    .ConfigureAwait(false))
            {
                Logger.Warning("[ModelManager] model.int8.onnx 下载失败");
                SetState(ModelManagerState.Error);
                return false;
            }

            // 写入模型元数据
            WriteManifest(modelDir, language, entry);

            Logger.Info($"[ModelManager] {language} 模型下载完成");
            SetState(ModelManagerState.Ready);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either source returns State to Idle rather than Error, and the
            // partial .tmp file is kept for resuming.
            Logger.Info($"[ModelManager] {language} 模型下载已取消");
            SetState(ModelManagerState.Idle);
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception, such as a failed rename or directory creation, becomes Error
            // and false; nothing propagates to the caller.
            Logger.Warning($"[ModelManager] 下载异常：{ex.Message}");
            SetState(ModelManagerState.Error);
            return false;
        }
        finally
        {
            // Runs on every exit after the lock was acquired, including the already-installed
            // return, and clears the source so CancelDownload is a no-op between downloads.
            _downloadCts?.Dispose();
            _downloadCts = null;
            _opLock.Release();
        }
    }

    /// <summary>取消当前下载</summary>
    public void CancelDownload()
    {
        // Affects only a download currently holding the lock; with none active the call just logs.
        _downloadCts?.Cancel();
        Logger.Info("[ModelManager] 下载取消请求已发送");
    }

    /// <summary>卸载某语言模型（释放磁盘空间）</summary>
    public bool UninstallModel(string language)
    {
        try
        {
            var dir = GetModelDir(language);
            // Deletes the whole language folder, including the manifest and any .tmp partials; a
            // missing folder still counts as success.
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
                Logger.Info($"[ModelManager] {language} 模型已卸载");
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ModelManager] 卸载失败：{ex.Message}");
            return false;
        }
    }

    // ──────────────────────────────────────────────────────────────
    //  KWS 唤醒词模型（独立于 STT 语言模型）
    // ──────────────────────────────────────────────────────────────

    /// <summary>唤醒词 KWS 模型是否已安装（4 个文件全齐）</summary>
    public static bool IsKwsModelInstalled()
    {
        var dir = Constants.KwsModelDir;
        // Checks the shared keyword folder for each file name in KwsFiles; the download sources
        // are ignored here.
        foreach (var (fileName, _) in KwsFiles)
        {
            if (!File.Exists(Path.Combine(dir, fileName))) return false;
        }
        return true;
    }

    /// <summary>
    /// 下载或更新唤醒词 KWS 模型（4 个文件）。
    /// </summary>
    public async Task<bool> DownloadKwsModelAsync(
        bool forceRedownload = false,
        CancellationToken ct = default)
    {
        await _opLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Unlike the language path, the already-installed return leaves State unchanged.
            if (!forceRedownload && IsKwsModelInstalled())
            {
                Logger.Info("[ModelManager] KWS 模型已安装，跳过下载");
                return true;
            }

            _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            SetState(ModelManagerState.Downloading);

            Directory.CreateDirectory(Constants.KwsModelDir);
            Logger.Info($"[ModelManager] 开始下载 KWS 唤醒词模型（{KwsModelId}）");

            // Files are fetched in array order and the first failure stops the loop, leaving
            // earlier files present and later ones absent, so IsKwsModelInstalled stays false.
            foreach (var (fileName, url) in KwsFiles)
            {
                var destPath = Path.Combine(Constants.KwsModelDir, fileName);
                // 进度 language 参数传 "kws" 区分 STT 下载
                if (!await DownloadFileAsync("kws", url, destPath, _downloadCts.Token)
                        .ConfigureAwait(false))
                {
                    Logger.Warning($"[ModelManager] KWS {fileName} 下载失败");
                    SetState(ModelManagerState.Error);
                    return false;
                }
            }

            Logger.Info("[ModelManager] KWS 模型下载完成");
            SetState(ModelManagerState.Ready);
            return true;
        }
        catch (OperationCanceledException)
        {
            Logger.Info("[ModelManager] KWS 模型下载已取消");
            SetState(ModelManagerState.Idle);
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ModelManager] KWS 下载异常：{ex.Message}");
            SetState(ModelManagerState.Error);
            return false;
        }
        finally
        {
            _downloadCts?.Dispose();
            _downloadCts = null;
            _opLock.Release();
        }
    }

    // ──────────────────────────────────────────────────────────────
    //  核心下载（断点续传）
    // ──────────────────────────────────────────────────────────────

    private async Task<bool> DownloadFileAsync(
        string language,
        string url,
        string destPath,
        CancellationToken ct)
    {
        // Partial data goes to a sibling path, e.g. "zh-CN\tokens.txt" becomes
        // "zh-CN\tokens.txt.tmp", so the final path appears only after a full read.
        var tmpPath = destPath + ".tmp";
        var fileName = Path.GetFileName(destPath);

        // 检查是否有上次未完成的临时文件（断点续传）
        long startOffset = 0;
        if (File.Exists(tmpPath))
        {
            // The resume point is the partial file's byte length; a 50 MB temporary file asks for
            // bytes starting at 52428800.
            startOffset = new FileInfo(tmpPath).Length;
            Logger.Debug($"[ModelManager] 断点续传 {fileName} 从 {startOffset / 1024}KB 继续");
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The Range header "bytes=N-" asks for everything from offset N to the end, and is
            // omitted on a fresh download.
            if (startOffset > 0)
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(startOffset, null);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in 64
            // KB reads instead of being buffered whole.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // Any non-2xx status returns false before the temporary file is opened, so an existing
            // partial file stays as it was.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warning($"[ModelManager] HTTP {(int)resp.StatusCode} 下载 {fileName}");
                return false;
            }

            // 服务器未按 Range 返回部分内容时，从头写入临时文件
            if (startOffset > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                startOffset = 0;

            long? totalContent = resp.Content.Headers.ContentLength;
            // For a partial response Content-Length counts only the remaining bytes, so the offset
            // is added back: 50 MB already on disk plus 170 MB remaining reports 220 MB.
            long totalBytes = (totalContent ?? -1) + startOffset; // Range 模式下总大小

            await using var contentStream = await resp.Content.ReadAsStreamAsync(ct)
                .ConfigureAwait(false);
            // Append continues the partial file after a 206 response; Create truncates it when
            // starting fresh or when the server ignored the Range header.
            await using var fileStream = new FileStream(
                tmpPath, startOffset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 65536, useAsync: true);

            var buffer = new byte[65536];
            // Starts from the resume offset, so BytesReceived reports the position in the whole
            // file rather than only this session's bytes.
            long bytesReceived = startOffset;
            var startTime = DateTime.UtcNow;
            double currentSpeed = 0;

            int read;
            while ((read = await contentStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                bytesReceived += read;

                // 计算速度（每次读取后更新）
                var elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
                // Speed divides all bytes, including resumed ones, by this request's elapsed time;
                // 50 MB resumed plus 2 MB received in 1 s reports about 52 MB/s.
                currentSpeed = elapsed > 0 ? bytesReceived / elapsed : 0;

                // Raised synchronously after every read, so the time a handler takes adds directly
                // to the download time.
                OnProgress?.Invoke(this, new ModelDownloadProgress
                {
                    Language = language,
                    FileName = fileName,
                    BytesReceived = bytesReceived,
                    TotalBytes = totalBytes,
                    SpeedBytesPerSec = currentSpeed,
                    IsComplete = false,
                });
            }

            // Flushes before the stream is disposed and the file renamed, so every buffered byte
            // is on disk.
            await fileStream.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the calling method sets State to Idle; the temporary file stays for
            // resuming.
            throw; // 让上层知道被取消
        }
        catch (Exception ex)
        {
            // Network or IO errors in the middle of the stream return false, keeping the bytes
            // already written for the next attempt.
            Logger.Warning($"[ModelManager] 下载 {fileName} 失败：{ex.Message}");
            return false;
        }

        // 临时文件 → 正式文件
        if (File.Exists(destPath))
            File.Delete(destPath);
        // The old target is deleted first because this File.Move overload throws if the
        // destination exists; errors here are outside the try and reach the caller's general
        // catch.
        File.Move(tmpPath, destPath);

        // The completion event reports the final file size for both counts, so progress shows
        // 100%.
        OnProgress?.Invoke(this, new ModelDownloadProgress
        {
            Language = language,
            FileName = fileName,
            BytesReceived = new FileInfo(destPath).Length,
            TotalBytes = new FileInfo(destPath).Length,
            IsComplete = true,
        });

        // Integer division rounds down, so a file under 1 MB logs as 0MB.
        Logger.Info($"[ModelManager] {fileName} 下载完成（{new FileInfo(destPath).Length / 1024 / 1024}MB）");
        return true;
    }

    // ──────────────────────────────────────────────────────────────
    //  模型信息与清单
    // ──────────────────────────────────────────────────────────────

    private void WriteManifest(string modelDir, string language, BuiltinModelEntry entry)
    {
        // A failed write is only logged; the download still succeeds because installation depends
        // on the two model files alone.
        try
        {
            // Records the catalog version and the catalog's estimated size rather than the
            // measured size; InstalledAt is in UTC.
            var manifest = new ModelManifest
            {
                Language = language,
                Version = entry.ModelVersion,
                InstalledAt = DateTime.UtcNow,
                ModelMb = entry.EstimatedMB,
            };
            File.WriteAllText(
                Path.Combine(modelDir, "manifest.json"),
                JsonSerializer.Serialize(manifest, _jsonOpts),
                System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ModelManager] 写入 manifest 失败：{ex.Message}");
        }
    }

    private ModelLanguageInfo BuildLanguageInfo(string lang, BuiltinModelEntry entry, string modelDir)
    {
        // Size and version are read only for installed languages; otherwise they stay 0 and empty.
        bool installed = IsModelInstalled(lang);
        long sizeBytes = 0;
        string version = string.Empty;

        if (installed)
        {
            // 计算已安装文件大小
            string[] files = { "model.int8.onnx", "tokens.txt" };
            // Sums only the two model files; the manifest and any .tmp files are left out.
            foreach (var f in files)
            {
                var fi = new FileInfo(Path.Combine(modelDir, f));
                if (fi.Exists) sizeBytes += fi.Length;
            }

            // 读取 manifest 版本
            var manifestPath = Path.Combine(modelDir, "manifest.json");
            if (File.Exists(manifestPath))
            {
                try
                {
                    // Property names are matched case-insensitively, and unreadable or malformed
                    // JSON leaves the version empty.
                    var mf = JsonSerializer.Deserialize<ModelManifest>(
                        File.ReadAllText(manifestPath), _jsonOpts);
                    version = mf?.Version ?? string.Empty;
                }
                catch { /* manifest 读取失败不影响主逻辑 */ }
            }
        }

        // The long cast comes before the multiplication so the product is computed in 64 bits,
        // e.g. 220 MB becomes 230686720 bytes.
        return new ModelLanguageInfo
        {
            Language = lang,
            DisplayName = entry.DisplayName,
            IsInstalled = installed,
            InstalledVersion = version,
            InstalledSizeBytes = sizeBytes,
            EstimatedDownloadBytes = (long)entry.EstimatedMB * 1024 * 1024,
            ModelDir = modelDir,
        };
    }

    // ── 状态管理 ──────────────────────────────────────────────

    private void SetState(ModelManagerState state)
    {
        // State is updated before the event, so handlers that read State see the new value.
        State = state;
        OnStateChanged?.Invoke(this, state);
    }

    // ── Dispose ───────────────────────────────────────────────

    public void Dispose()
    {
        // After this the lock is disposed, so a later download call throws ObjectDisposedException
        // from WaitAsync.
        if (_disposed) return;
        _disposed = true;
        _downloadCts?.Cancel();
        _downloadCts?.Dispose();
        _opLock.Dispose();
    }

    // ──────────────────────────────────────────────────────────────
    //  内部数据类
    // ──────────────────────────────────────────────────────────────

    private sealed class BuiltinModelEntry
    {
        public string DisplayName { get; init; } = string.Empty;
        /// <summary>
        /// Catalog size in MB, used in the log text, in the manifest's ModelMb and in
        /// EstimatedDownloadBytes.
        /// </summary>
        public int EstimatedMB { get; init; }
        public string ModelUrl { get; init; } = string.Empty;
        public string TokensUrl { get; init; } = string.Empty;
        /// <summary>
        /// Stored in manifest.json as Version and shown as InstalledVersion.
        /// </summary>
        public string ModelVersion { get; init; } = string.Empty;
    }

    /// <summary>
    /// Shape of manifest.json; names are written as declared and read back case-insensitively.
    /// </summary>
    private sealed class ModelManifest
    {
        public string Language { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public DateTime InstalledAt { get; set; }
        public int ModelMb { get; set; }
    }
}
