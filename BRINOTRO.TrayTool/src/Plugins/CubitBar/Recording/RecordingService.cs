/*
 * Records the content of a bound WebView2, either into an always-on ring buffer of recent JPEG
 * frames or straight to disk as an MJPEG AVI or a JPEG/PNG frame sequence. A DispatcherTimer
 * drives OnCaptureTick. Each tick asks CDP Page.captureScreenshot for a frame, falls back to
 * CapturePreviewAsync, and passes the bytes to the ring buffer or the direct writer. AttachWebView
 * must run before StartRingBuffer or StartDirectRecording, and the two modes exclude each other
 * because starting one stops the other. Frame size is learned from decoded captures and kept in
 * LastCapturedWidth/Height, which both saving paths need before they can write. Saving and
 * stopping hand the frame list or writer to Task.Run, so disk work runs off the calling thread.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Recording;

/// <summary>
/// 应用内窗口录制核心服务（单例）。
///
/// 录制原理：
///   通过 CDP Page.captureScreenshot 从 WebView2 进程内部截图，
///   不依赖外部屏幕截图 API；
///   超时或失败时自动降级到 CapturePreviewAsync。
/// </summary>
internal sealed class RecordingService : IDisposable
{
    #region 单例

    /// <summary>
    /// Created on first access of Instance; Dispose clears it, so the next access builds a fresh
    /// service that reloads settings from RecordingSettingsStore.
    /// </summary>
    private static RecordingService? _instance;
    public static RecordingService Instance => _instance ??= new RecordingService();

    #endregion

    #region 内部状态

    /// <summary>
    /// Replaced only through the Settings setter and read again on every tick, so Format and
    /// JpegQuality changes apply to the next captured frame.
    /// </summary>
    private RecordingSettings _settings;
    /// <summary>
    /// Null until AttachWebView; every capture path and both Start methods return early while it is
    /// null.
    /// </summary>
    private CoreWebView2? _webView;
    /// <summary>
    /// At most one timer is alive: StartCaptureTimer stops the previous one first, and
    /// StopCaptureTimer nulls this field.
    /// </summary>
    private DispatcherTimer? _captureTimer;

    /// <summary>
    /// 环形缓冲区：保存最近 N 分钟的 JPEG 帧。
    /// </summary>
    private readonly CircularFrameBuffer _ringBuffer = new();

    /// <summary>直接写入视频文件（StartDirectRecording 时启用）。</summary>
    private MjpegAviWriter? _directWriter;
    /// <summary>
    /// Target path of an AVI direct recording, kept apart from _directWriter because the writer is
    /// only created once the first frame's size is known.
    /// </summary>
    private string? _directFilePath;

    /// <summary>直接录制开始时间（用于计算当前录制时长）。</summary>
    private DateTime _directRecordStartTime;

    /// <summary>当前是否正在截帧（防止 DispatcherTimer 嵌套调用）。</summary>
    private bool _isCapturingFrame;

    /// <summary>序列帧文件夹路径（JpegSequence / PngSequence 直接录制模式时赋值）。</summary>
    private string? _seqFolder;
    /// <summary>
    /// Number of sequence frames written so far; it names the next file and feeds the size estimate
    /// in OnCaptureTick.
    /// </summary>
    private int _seqFrameCount;

    /// <summary>CDP 截帧是否可用（自动检测）。</summary>
    private bool _cdpCaptureSupported = true;

    /// <summary>是否已销毁。</summary>
    private bool _disposed;

    /// <summary>
    /// SaveRingBufferAsync 是否正在执行（防重入）。
    /// </summary>
    private bool _isSavingRingBuffer;

    /// <summary>
    /// 当前会话环形缓冲的帧尺寸（宽, 高）。
    /// 在 OnCaptureTick 中随截帧分辨率更新。SaveRingBufferAsync 使用此值构造写入器。
    /// 0, 0 = 尚未捕获任何帧。
    /// </summary>
    private (int W, int H) _ringBufferDimensions;
    /// <summary>
    /// Reset by both Start methods, so SaveDiagnosticFrame writes only the first successful frame
    /// of each session.
    /// </summary>
    private bool _diagPngSaved;

    #endregion

    #region 公开属性

    /// <summary>当前录制配置（按需更新，支持设置切换）。</summary>
    public RecordingSettings Settings
    {
        get => _settings;
        set
        {
            // The settings are repaired before ApplySettingsToTimer reads Fps to retune a running
            // timer.
            _settings = value;
            _settings.ValidateAndRepair();
            ApplySettingsToTimer();
        }
    }

    /// <summary>环形缓冲是否正在运行。</summary>
    public bool IsRingBufferActive { get; private set; }

    /// <summary>直接录制是否正在进行。</summary>
    public bool IsDirectRecording { get; private set; }

    /// <summary>当前是否正在捕获（BufferMode 或 DirectMode）。</summary>
    public bool IsCapturing => IsRingBufferActive || IsDirectRecording;

    /// <summary>直接录制时为已录时长；否则为缓冲区覆盖秒数。</summary>
    public TimeSpan CurrentDuration => IsDirectRecording
        ? DateTime.UtcNow - _directRecordStartTime
        : TimeSpan.FromSeconds(_ringBuffer.BufferedSeconds);

    /// <summary>
    /// 当前已确认的录制宽度（像素）。
    /// 来自成功解析的 WebView2 截帧。
    /// </summary>
    public int LastCapturedWidth { get; private set; }
    /// <summary>当前已确认的录制高度（像素）。同 <see cref="LastCapturedWidth"/>。</summary>
    public int LastCapturedHeight { get; private set; }

    /// <summary>当前状态变化事件。</summary>
    public event EventHandler? StateChanged;

    /// <summary>录制完成（保存）事件，附带文件路径。</summary>
    public event EventHandler<RecordingSavedEventArgs>? RecordingSaved;

    /// <summary>录制错误事件，附带错误描述。</summary>
    public event EventHandler<string>? RecordingError;

    #endregion

    #region 构造 / 初始化

    private RecordingService()
    {
        // Settings are loaded from RecordingSettingsStore once at construction; SaveSettings is
        // the matching write-back.
        _settings = RecordingSettingsStore.Load();
    }

    /// <summary>
    /// 将录制服务绑定到 WebView2。用于截取 WebView2 画面。
    /// 需在 WebView2 初始化完成后调用。
    /// </summary>
    public void AttachWebView(CoreWebView2 webView)
    {
        _webView = webView;
        CubitBarLogger.Recording.Debug("RecordingService: WebView2 已绑定");

        // AutoStartOnGameLoad 已内置于 AttachWebView：
        // 游戏页面 WebView2 绑定后自动启动环形缓冲，无需额外的 WebMessageReceived 钩子。
        if (_settings.AutoStartOnGameLoad && !IsCapturing)
        {
            // Auto-start only applies when nothing is being captured, so re-attaching during a
            // direct recording does not switch it to buffer mode.
            StartRingBuffer();
        }
    }

    /// <summary>
    /// 解绑 WebView2（窗口关闭/切换时调用）。
    /// </summary>
    public void DetachWebView()
    {
        if (IsDirectRecording)
        {
            // Fire-and-forget. StopDirectRecordingAsync clears IsDirectRecording and stops the
            // timer before its first await, so the state below is already updated while the AVI
            // finalizes in the background.
            _ = StopDirectRecordingAsync();
        }

        if (IsRingBufferActive)
        {
            // Stops the buffer without saving; its frames stay in _ringBuffer until the next
            // StartRingBuffer clears them.
            IsRingBufferActive = false;
            StopCaptureTimer();
            NotifyStateChanged();
        }

        // Called again unconditionally so the timer is gone even when neither mode flag was set.
        StopCaptureTimer();
        _webView = null;

        CubitBarLogger.Recording.Debug("RecordingService: WebView2 已解绑");
    }

    #endregion

    #region 环形缓冲（常开模式）

    /// <summary>
    /// 启动环形缓冲（常开模式）。建议在游戏页面加载完成后调用。
    /// </summary>
    public void StartRingBuffer()
    {
        // Repeated calls are harmless: a disposed service or an already active buffer returns
        // without touching any state.
        if (_disposed || IsRingBufferActive) return;
        if (_webView is null)
        {
            CubitBarLogger.Recording.Warning("StartRingBuffer: WebView2 未绑定，忽略");
            return;
        }

        // Drops any direct recording without finalizing it: the AVI writer is disposed without
        // Complete, and no RecordingSaved is raised.
        StopDirectCapture();

        IsRingBufferActive = true;
        // Each session starts from an empty buffer, an unknown frame size and a fresh CDP attempt,
        // so a fallback chosen in an earlier session is not carried over.
        _ringBuffer.Clear();
        _ringBufferDimensions = default;
        _diagPngSaved = false;
        _cdpCaptureSupported = true;
        LastCapturedWidth = 0;
        LastCapturedHeight = 0;
        StartCaptureTimer();

        CubitBarLogger.Recording.Info(
            $"环形缓冲已启动: {_settings.Fps}fps / {_settings.RingBufferMinutes}min 窗口 / {_settings.Format}");
        NotifyStateChanged();
    }

    /// <summary>
    /// 停止环形缓冲（不保存文件）。
    /// </summary>
    public void StopRingBuffer()
    {
        if (!IsRingBufferActive) return;

        // Buffer contents are kept, so SaveRingBufferAsync can still write them after the buffer
        // is stopped.
        IsRingBufferActive = false;
        StopCaptureTimer();

        CubitBarLogger.Recording.Info(
            $"环形缓冲已停止，当前缓冲: {_ringBuffer}");
        NotifyStateChanged();
    }

    /// <summary>
    /// 将当前环形缓冲中的 <c>N分钟</c> 数据保存为视频文件。可在录制进行中调用。
    /// 写入期间录制继续进行——先快照缓冲序列，再写入文件。
    /// </summary>
    /// <param name="filePath">可选的输出路径（null 则用配置生成）。</param>
    /// <returns>保存后的文件路径；失败或空缓冲返回 null。</returns>
    public async Task<string?> SaveRingBufferAsync(string? filePath = null)
    {
        if (_disposed) return null;
        // Re-entry guard. The flag is set after the synchronous checks below and cleared in
        // finally, so a second call made while a write is awaiting returns null.
        if (_isSavingRingBuffer)
        {
            CubitBarLogger.Recording.Warning("SaveRingBuffer: 上一次保存仍在进行中，忽略");
            return null;
        }

        // The frame list is taken up front; the write below iterates only this snapshot, while the
        // timer keeps feeding _ringBuffer.
        var frames = _ringBuffer.Snapshot();
        if (frames.Count == 0)
        {
            CubitBarLogger.Recording.Warning("SaveRingBuffer: 缓冲区为空，跳过");
            return null;
        }

        // A folder failure is reported through RecordingError as well as the log, and no file is
        // attempted.
        if (!_settings.EnsureSaveFolderExists())
        {
            var err = "无法创建保存目录: " + _settings.SaveFolder;
            CubitBarLogger.Recording.Error(err);
            RecordingError?.Invoke(this, err);
            return null;
        }

        // 优先使用 OnCaptureTick 记录的环形缓冲帧尺寸；
        // 尚未记录时（_ringBufferDimensions = (0,0)）fallback 到 LastCaptured。
        int w, h;
        // Prefers the size stored by OnCaptureTick and falls back to LastCaptured values. When
        // both are zero, no writer is built. For example, a buffer that recorded 1920×1080 still
        // saves at that size after a later StartDirectRecording has reset LastCaptured to 0.
        if (_ringBufferDimensions.W > 0)
        {
            w = _ringBufferDimensions.W;
            h = _ringBufferDimensions.H;
        }
        else
        {
            w = LastCapturedWidth;
            h = LastCapturedHeight;
        }
        if (w == 0 || h == 0)
        {
            var err = "帧尺寸未知（尚未成功捕获任何帧），无法写入文件";
            CubitBarLogger.Recording.Error(err);
            RecordingError?.Invoke(this, err);
            return null;
        }

        var fps = _settings.Fps;
        // Cast to long before multiplying: 2048 MB would overflow an int but gives 2,147,483,648
        // bytes here, and 500 MB gives 524,288,000.
        var maxSize = (long)_settings.MaxFileSizeMb * 1024 * 1024;
        _isSavingRingBuffer = true;

        try
        {
            var format = _settings.Format;

            // Sequence formats are saved as JPEG files because ring-buffer frames always come from
            // CaptureJpegAsync; the filePath argument is not used in this branch.
            if (format == RecordingFormat.JpegSequence || format == RecordingFormat.PngSequence)
            {
                // 序列图模式：缓冲区帧写入 JPEG 序列文件夹
                if (format == RecordingFormat.PngSequence)
                    CubitBarLogger.Recording.Info(
                        "环形缓冲保存：PNG序列仅支持直接录制模式，本次以 JPEG 序列保存");
                var seqPath = _settings.GenerateSequenceFolderPath();
                CubitBarLogger.Recording.Info(
                    $"开始写入环形缓冲（JPEG序列） → {seqPath} ({frames.Count} 帧, {w}×{h})");

                var saved = await Task.Run(() =>
                {
                    Directory.CreateDirectory(seqPath);
                    long totalSize = 0;
                    int frameIdx = 0;
                    foreach (var (_, jpegBytes) in frames)
                    {
                        // The limit is checked before each write, so the frame that would cross it
                        // is skipped and the loop ends. With a 100 MB cap (104,857,600 bytes) and
                        // 300,000-byte frames, 349 frames (104,700,000 bytes) are written, and the
                        // 350th would exceed the cap.
                        if (totalSize + jpegBytes.Length > maxSize)
                        {
                            CubitBarLogger.Recording.Warning(
                                $"文件大小已达上限 {_settings.MaxFileSizeMb}MB，截断写入");
                            break;
                        }
                        // The pre-incremented index makes names start at frame_000001.jpg,
                        // zero-padded to six digits so they sort in capture order.
                        var framePath = Path.Combine(seqPath, $"frame_{++frameIdx:D06}.jpg");
                        File.WriteAllBytes(framePath, jpegBytes);
                        totalSize += jpegBytes.Length;
                    }
                    return seqPath;
                });

                CubitBarLogger.Recording.Info("环形缓冲已保存 → " + saved);
                RecordingSaved?.Invoke(this, new RecordingSavedEventArgs(saved, isDirect: false));
                return saved;
            }

            // MJPEG AVI 模式（默认）
            if (filePath is null)
                filePath = _settings.GenerateFilePath();

            CubitBarLogger.Recording.Info(
                $"开始写入环形缓冲（MJPEG AVI） → {filePath} ({frames.Count} 帧, {w}×{h})");

            var result = await Task.Run(() =>
            {
                // The using disposes the writer on every exit, including the IOException thrown
                // below.
                using var writer = new MjpegAviWriter(filePath!, fps);
                long totalSize = 0;
                foreach (var (_, jpegBytes) in frames)
                {
                    // IsBroken is the writer's disk-error signal; the loop stops at the first
                    // broken write.
                    if (writer.IsBroken)
                        break;
                    if (totalSize + jpegBytes.Length > maxSize)
                    {
                        CubitBarLogger.Recording.Warning(
                            $"文件大小已达上限 {_settings.MaxFileSizeMb}MB，截断写入");
                        break;
                    }
                    writer.WriteFrame(w, h, jpegBytes);
                    totalSize += jpegBytes.Length;
                }
                // A broken writer becomes an IOException, so the catch below reports it through
                // RecordingError instead of announcing a partial file as saved.
                if (writer.IsBroken)
                    throw new IOException("环形缓冲写入期间发生磁盘错误（磁盘可能已满）");
                writer.Complete();
                return writer.FilePath;
            });

            CubitBarLogger.Recording.Info("环形缓冲已保存 → " + result);
            RecordingSaved?.Invoke(this, new RecordingSavedEventArgs(result, isDirect: false));
            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including one from the thread-pool work, raises RecordingError and
            // returns null; the finally always releases the re-entry flag.
            CubitBarLogger.Recording.Exception(ex, "SaveRingBufferAsync 写入失败");
            var msg = "保存失败: " + ex.Message;
            RecordingError?.Invoke(this, msg);
            return null;
        }
        finally
        {
            _isSavingRingBuffer = false;
        }
    }

    #endregion

    #region 直接录制模式

    /// <summary>
    /// 开始直接录制（写视频文件或序列图）。
    /// 直接录制启动时会停止环形缓冲。
    /// </summary>
    /// <param name="filePath">输出文件路径（null = 自动生成）。</param>
    public void StartDirectRecording(string? filePath = null)
    {
        if (_disposed || IsDirectRecording) return;
        if (_webView is null)
        {
            CubitBarLogger.Recording.Warning("StartDirectRecording: WebView2 未绑定，忽略");
            return;
        }

        // Buffer mode and direct mode exclude each other; the buffer is stopped here, but its
        // frames are kept.
        StopRingBuffer();

        // Frame size is re-learned from this recording's first frame, and CDP gets a fresh try
        // even if an earlier session fell back.
        _directRecordStartTime = DateTime.UtcNow;
        _diagPngSaved = false;
        _cdpCaptureSupported = true;
        LastCapturedWidth = 0;
        LastCapturedHeight = 0;

        // Sequence formats write each frame as its own file from OnCaptureTick, so only the folder
        // is prepared here.
        if (_settings.Format == RecordingFormat.JpegSequence ||
            _settings.Format == RecordingFormat.PngSequence)
        {
            // 序列图直接录制模式（JPEG 或 PNG）
            _seqFolder = _settings.GenerateSequenceFolderPath();
            _seqFrameCount = 0;
            try
            {
                Directory.CreateDirectory(_seqFolder);
                CubitBarLogger.Recording.Info(
                    $"直接录制已启动（{_settings.Format}）: → {_seqFolder}");
            }
            catch (Exception ex)
            {
                CubitBarLogger.Recording.Error("无法创建序列文件夹 " + _seqFolder + ": " + ex.Message);
                RecordingError?.Invoke(this, "无法创建序列文件夹: " + ex.Message);
                // On failure IsDirectRecording stays false and the timer is not started. The ring
                // buffer, already stopped above, is not restarted. The folder is forgotten, so a
                // later AVI recording is not stopped as a sequence.
                _seqFolder = null;
                return;
            }
        }
        else
        {
            // An explicit filePath only applies to AVI; sequence folders are always generated from
            // settings.
            _directFilePath = filePath ?? _settings.GenerateFilePath();
            _directWriter = null; // 延迟到第一帧到达时（需要实际分辨率）。

            _settings.EnsureSaveFolderExists();
            CubitBarLogger.Recording.Info("直接录制已启动（MJPEG AVI）: → " + _directFilePath);
        }

        // Set only after setup succeeded, so the folder failure path above leaves the service
        // idle.
        IsDirectRecording = true;
        StartCaptureTimer();
        NotifyStateChanged();
    }

    /// <summary>
    /// 停止直接录制，保存视频文件。
    /// </summary>
    /// <returns>保存后的文件路径；失败返回 null。</returns>
    public async Task<string?> StopDirectRecordingAsync()
    {
        // Without an active direct recording this returns null and raises no events.
        if (!IsDirectRecording) return null;

        // State and timer are cleared before any await, so no later tick can write into the writer
        // or folder being finalized.
        IsDirectRecording = false;
        StopCaptureTimer();

        string? savedPath = null;
        // A non-null _seqFolder marks a sequence recording. Its fields are cleared before the
        // event fires, so a new recording can start at once.
        if (_seqFolder is not null)
        {
            // 序列图模式无需额外 finalize — 文件已逐帧写入
            var folder = _seqFolder;
            var count  = _seqFrameCount;
            _seqFolder = null;
            _seqFrameCount = 0;
            if (folder is not null)
            {
                savedPath = folder;
                CubitBarLogger.Recording.Info(
                    $"直接录制（{_settings.Format}）已完成 → {folder} ({count} 帧)");
                RecordingSaved?.Invoke(this, new RecordingSavedEventArgs(folder, isDirect: true));
            }
        }
        else
        {
            // Writer and path are detached from the fields before awaiting, so a new
            // StartDirectRecording can fill them while Complete runs.
            var writer = _directWriter;
            _directWriter = null;
            var path   = _directFilePath;
            _directFilePath = null;

            // If no sized frame ever arrived, the writer was never created: nothing is written and
            // null is returned, though StateChanged still fires.
            if (writer is not null)
            {
                try
                {
                    // Complete and Dispose run on the thread pool; an exception from either lands
                    // in the catch and raises RecordingError.
                    savedPath = await Task.Run(() =>
                    {
                        writer.Complete();
                        writer.Dispose();
                        return path!;
                    });

                    if (savedPath is not null)
                    {
                        CubitBarLogger.Recording.Info("直接录制（MJPEG AVI）已保存 → " + savedPath);
                        RecordingSaved?.Invoke(this, new RecordingSavedEventArgs(savedPath, isDirect: true));
                    }
                }
                catch (Exception ex)
                {
                    CubitBarLogger.Recording.Exception(ex, "StopDirectRecordingAsync 写入失败");
                    RecordingError?.Invoke(this, "录制文件保存失败: " + ex.Message);
                }
            }
        }

        NotifyStateChanged();
        return savedPath;
    }

    #endregion

    #region 帧捕获核心（CDP Page.captureScreenshot）

    /// <summary>
    /// DispatcherTimer 定时触发的帧截取回调。
    /// 使用 CDP Page.captureScreenshot。
    /// </summary>
    private async void OnCaptureTick(object? sender, EventArgs e)
    {
        // async void timer handler. _isCapturingFrame makes ticks that arrive while an earlier
        // capture is still awaiting skip instead of overlapping it.
        if (_disposed || _isCapturingFrame || _webView is null) return;
        if (!IsCapturing) return;

        _isCapturingFrame = true;
        try
        {
            // Lossless PNG is only requested for a PNG-sequence direct recording; in that case
            // jpegData actually holds PNG bytes.
            var wantPng = _settings.Format == RecordingFormat.PngSequence
                          && IsDirectRecording
                          && !IsRingBufferActive;
            var jpegData = wantPng
                ? await CapturePngAsync()
                : await CaptureJpegAsync();

            // Dispose may have run during the await, so the tick stops before touching any
            // buffers.
            if (_disposed) return;
            // A failed or empty capture skips this tick, and no frame is stored.
            if (jpegData is null or { Length: 0 }) return;

            if (IsRingBufferActive)
            {
                // 首次截帧时记录初始分辨率。
                if (_ringBufferDimensions.W == 0)
                {
                    // If the first capture's size is still unknown, this stores (0,0), and a later
                    // tick tries again.
                    _ringBufferDimensions = (LastCapturedWidth, LastCapturedHeight);
                }
                else if (LastCapturedWidth > 0) // CapturedWidth 仅在截帧成功时更新
                {
                    // 分辨率变化时记录警告并覆盖为新尺寸（缓冲区内已有帧保留）。
                    if (LastCapturedWidth != _ringBufferDimensions.W ||
                        LastCapturedHeight != _ringBufferDimensions.H)
                    {
                        // On the CDP path LastCaptured values are parsed only while they are zero,
                        // so this change is seen for frames converted by CaptureViaPreviewAsync,
                        // which sets the size on every frame.
                        CubitBarLogger.Recording.Warning(
                            $"录制分辨率变化: {_ringBufferDimensions.W}×{_ringBufferDimensions.H} "
                            + $"→ {LastCapturedWidth}×{LastCapturedHeight}"
                            + "（环形缓冲中存在混合分辨率帧）");
                        _ringBufferDimensions = (LastCapturedWidth, LastCapturedHeight);
                    }
                }

                // The window length is passed with every frame, so a RingBufferMinutes change
                // reaches the next AddFrame call.
                _ringBuffer.AddFrame(DateTime.UtcNow, jpegData, _settings.RingBufferMinutes);
            }

            if (IsDirectRecording)
            {
                var w = LastCapturedWidth;
                var h = LastCapturedHeight;
                // Frames captured before the size is known are dropped from direct recording,
                // because the writer needs width and height.
                if (w <= 0 || h <= 0) return; // 首帧尚未解码
                var maxSize = (long)_settings.MaxFileSizeMb * 1024 * 1024;

                if (_settings.Format == RecordingFormat.PngSequence ||
                    _settings.Format == RecordingFormat.JpegSequence)
                {
                    // Size is estimated as frames written times the current frame's length and
                    // checked before writing. With a 100 MB cap and 204,800-byte frames,
                    // 512×204,800 equals the cap exactly, so frame 513 is written and the next
                    // tick stops.
                    if (_seqFolder is not null)
                    {
                        // 序列图直接录制 — 每帧独立文件
                        if ((long)_seqFrameCount * jpegData.Length > maxSize)
                        {
                            CubitBarLogger.Recording.Warning(
                                $"{_settings.Format}估算已达上限 {_settings.MaxFileSizeMb}MB，自动停止");
                            // Fire-and-forget stop; it clears IsDirectRecording before awaiting,
                            // so the next tick writes nothing.
                            _ = StopDirectRecordingAsync();
                            return;
                        }
                        // The extension follows wantPng, so it matches the bytes captured on this
                        // tick.
                        var ext = wantPng ? "png" : "jpg";
                        var framePath = Path.Combine(_seqFolder,
                            $"frame_{_seqFrameCount + 1:D06}.{ext}");
                        try
                        {
                            File.WriteAllBytes(framePath, jpegData);
                            // The counter advances only after a successful write, so a failed
                            // write leaves no gap in the numbering.
                            _seqFrameCount++;
                        }
                        catch (IOException ex)
                        {
                            // Only IOException stops the recording here; other exceptions reach
                            // the outer catch, and capture continues on the next tick.
                            CubitBarLogger.Recording.Error(
                                $"{_settings.Format}写入失败: {ex.Message}");
                            RecordingError?.Invoke(this, "磁盘写入失败，录制已自动停止");
                            _ = StopDirectRecordingAsync();
                        }
                    }
                }
                else
                {
                    // AVI 直接录制 — 首帧到达时创建写入器。
                    if (_directWriter is null && _directFilePath is not null)
                    {
                        // Created lazily on the first sized frame with the unclamped
                        // _settings.Fps; WriteFrame still receives w and h for every frame.
                        _directWriter = new MjpegAviWriter(_directFilePath, _settings.Fps);
                        CubitBarLogger.Recording.Debug(
                            $"直接写入器已创建: {w}×{h} @ {_settings.Fps}fps");
                    }

                    _directWriter?.WriteFrame(w, h, jpegData);

                    // 磁盘写入错误检测：写入失败时停止录制而非静默丢帧
                    if (_directWriter?.IsBroken == true)
                    {
                        CubitBarLogger.Recording.Error("直接录制写入失败（磁盘错误），自动停止录制");
                        RecordingError?.Invoke(this, "磁盘写入失败（磁盘可能已满），录制已自动停止");
                        _ = StopDirectRecordingAsync();
                        return;
                    }

                    // The size is compared after the write, so the file can end up to one frame
                    // above MaxFileSizeMb.
                    if (_directWriter?.FileSizeBytes > maxSize)
                    {
                        CubitBarLogger.Recording.Warning(
                            $"录制文件已达上限 {_settings.MaxFileSizeMb}MB，自动停止");
                        _ = StopDirectRecordingAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged as warnings; the timer keeps running and the next tick tries
            // again.
            CubitBarLogger.Recording.Warning("帧捕获异常: " + ex.Message);
        }
        finally
        {
            _isCapturingFrame = false;
        }
    }

    /// <summary>
    /// CDP Page.captureScreenshot（JPEG），失败时降级到 CapturePreviewAsync。
    /// </summary>
    private async Task<byte[]?> CaptureJpegAsync()
    {
        if (_webView is null) return null;

        // CDP is skipped in ScreenshotApi mode or once disabled for the session. A null CDP result
        // falls back to CapturePreviewAsync for this frame only, unless OnCdpFailure turned CDP
        // off.
        if (_settings.CaptureMode != CaptureMode.ScreenshotApi && _cdpCaptureSupported)
        {
            var result = await TryCdpCaptureAsync(png: false);
            if (result is not null) return result;
        }

        return await CaptureViaPreviewAsync();
    }

    /// <summary>
    /// CDP Page.captureScreenshot（PNG — 无损）。
    /// </summary>
    private async Task<byte[]?> CapturePngAsync()
    {
        if (_webView is null) return null;

        if (_settings.CaptureMode != CaptureMode.ScreenshotApi && _cdpCaptureSupported)
        {
            var result = await TryCdpCaptureAsync(png: true);
            if (result is not null) return result;
        }

        // The fallback passes the PNG bytes through without re-encoding.
        return await CaptureRawPngAsync();
    }

    /// <summary>
    /// 尝试原生 CDP Page.captureScreenshot。
    ///
    /// 通过 "DevTools 协议" 从 WebView2 内部截图——不依赖屏幕捕获 API，
    /// 直接捕获 CoreWebView2 渲染的内容。
    /// </summary>
    private async Task<byte[]?> TryCdpCaptureAsync(bool png)
    {
        try
        {
            // CDP 超时需留有余量：首次截图（页面刚加载时）可能比后续请求更慢。
            const int cdpTimeoutMs = 4000;
            // JpegQuality is sent only with JPEG requests; PNG requests carry just the format.
            var cdpParams = png
                ? "{\"format\":\"png\"}"
                : $"{{\"format\":\"jpeg\",\"quality\":{_settings.JpegQuality}}}";
            // WaitAsync stops waiting after 4 s by throwing TimeoutException; it does not cancel
            // the CDP call itself.
            var responseJson = await _webView!.CallDevToolsProtocolMethodAsync(
                "Page.captureScreenshot",
                cdpParams
            ).WaitAsync(TimeSpan.FromMilliseconds(cdpTimeoutMs));

            // The CDP reply is JSON whose data field holds the image as base64. A missing or empty
            // field yields null without disabling CDP.
            using var doc = JsonDocument.Parse(responseJson);
            if (!doc.RootElement.TryGetProperty("data", out var dataElem))
                return null;

            var base64 = dataElem.GetString();
            if (string.IsNullOrEmpty(base64)) return null;

            var bytes = Convert.FromBase64String(base64);
            // Very short replies are rejected before the header checks index into the array.
            if (bytes.Length < 4)
                return null;

            // JPEG 格式验证（FF D8 = JPEG 文件头）
            if (!png && (bytes[0] != 0xFF || bytes[1] != 0xD8))
            {
                return null;
            }
            // A PNG reply must start with the first two bytes of the PNG signature; a mismatch
            // returns null without disabling CDP.
            if (png && (bytes[0] != 0x89 || bytes[1] != 0x50))
            {
                return null;
            }

            // Size is parsed only while it is unknown, so later frames skip the header read.
            if (LastCapturedWidth == 0)
                UpdateDimensionsFromCapture(bytes, png);

            if (!_diagPngSaved)
            {
                _diagPngSaved = true;
                SaveDiagnosticFrame(bytes, png);
            }

            return bytes;
        }
        catch (TimeoutException)
        {
            // A timeout counts as a CDP failure, and in Auto mode that disables CDP for the rest
            // of the session.
            OnCdpFailure("CDP截图超时");
            return null;
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            // Cancellation or a disposed WebView2 returns null without marking CDP unsupported.
            return null;
        }
        catch (Exception ex)
        {
            OnCdpFailure("CDP截图异常: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// CDP 截帧失败的统一 fallback 处理。
    /// Auto 模式下设置 <c>_cdpCaptureSupported = false</c> 并记录警告；
    /// 调用方回退到 <see cref="CaptureViaPreviewAsync"/>。
    /// </summary>
    private void OnCdpFailure(string reason)
    {
        // Only Auto mode gives up on CDP; in other modes every later tick tries CDP again before
        // falling back.
        if (_settings.CaptureMode == CaptureMode.Auto)
        {
            _cdpCaptureSupported = false;
            CubitBarLogger.Recording.Warning($"{reason} → 已自动切换到 CapturePreviewAsync（本会话不再重试 CDP）");
        }
        else
        {
            CubitBarLogger.Recording.Warning(reason);
        }
    }

    /// <summary>
    /// CapturePreviewAsync 降级方案（JPEG）。比 CDP 慢，但多数情况可用。
    /// </summary>
    private async Task<byte[]?> CaptureViaPreviewAsync()
    {
        if (_webView is null) return null;
        try
        {
            // The preview is captured as PNG and then converted by ConvertPngToJpeg, so the ring
            // buffer and AVI writer get JPEG just as on the CDP path.
            using var pngStream = new MemoryStream();

            // 5 秒超时保护：CapturePreviewAsync 可能在 Chromium 合成管线
            // 极慢时长时间挂起，导致录制卡死。
            await _webView.CapturePreviewAsync(
                CoreWebView2CapturePreviewImageFormat.Png,
                pngStream
            ).WaitAsync(TimeSpan.FromMilliseconds(RecordingConstants.CaptureTimeoutMs));

            // An empty stream counts as a failed frame.
            if (pngStream.Length == 0)
                return null;

            // Rewinds after the capture has written to the stream so the decoder starts reading at
            // the first byte.
            pngStream.Position = 0;
            return ConvertPngToJpeg(pngStream);
        }
        catch (TimeoutException)
        {
            CubitBarLogger.Recording.Warning("CapturePreviewAsync 超时");
            return null;
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            return null;
        }
        catch (Exception ex)
        {
            CubitBarLogger.Recording.Warning("CapturePreviewAsync 异常: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 原始 PNG 捕获（无损直通）。等效于 CDP Page.captureScreenshot(png) 的降级实现。
    /// 优先使用 CDP，本方法仅作降级备用。
    /// </summary>
    private async Task<byte[]?> CaptureRawPngAsync()
    {
        if (_webView is null) return null;
        try
        {
            using var pngStream = new MemoryStream();
            await _webView.CapturePreviewAsync(
                CoreWebView2CapturePreviewImageFormat.Png,
                pngStream
            ).WaitAsync(TimeSpan.FromMilliseconds(RecordingConstants.CaptureTimeoutMs));
            if (pngStream.Length == 0) return null;

            // ToArray copies the whole buffer regardless of Position, so no rewind is needed here.
            var pngBytes = pngStream.ToArray();
            if (LastCapturedWidth == 0)
                UpdateDimensionsFromCapture(pngBytes, isPng: true);
            if (!_diagPngSaved)
            {
                _diagPngSaved = true;
                SaveDiagnosticFrame(pngBytes, isPng: true);
            }
            return pngBytes;
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or ObjectDisposedException)
        {
            // Timeouts are swallowed without a log entry here, unlike in CaptureViaPreviewAsync.
            return null;
        }
        catch (Exception ex)
        {
            CubitBarLogger.Recording.Warning("CaptureRawPng 异常: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 从截帧字节（JPEG 或 PNG）中提取尺寸写入 LastCapturedWidth/Height。
    /// PNG 读取文件头 IHDR 块（字节偏移 16-19 = 宽度, 20-23 = 高度），避免全量解码；
    /// JPEG 走 WPF BitmapDecoder。
    /// </summary>
    private void UpdateDimensionsFromCapture(byte[] data, bool isPng)
    {
        try
        {
            // Reads width and height straight from the IHDR header without decoding pixels: bytes
            // 00 00 07 80 give 1920, and 00 00 04 38 give 1080.
            if (isPng && data.Length >= 24)
            {
                // PNG: IHDR 块位于偏移 16 处，宽度 [16-19]，高度 [20-23]（大端序）
                var rw = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                var rh = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                // Zero values leave the fields untouched, so the caller tries again on a later
                // frame.
                if (rw > 0 && rh > 0) { LastCapturedWidth = rw; LastCapturedHeight = rh; }
            }
            else
            {
                // Only the first frame's pixel size is read; a decode error is caught below and
                // leaves the previous values in place.
                using var ms = new MemoryStream(data);
                var dec = new System.Windows.Media.Imaging.JpegBitmapDecoder(
                    ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                LastCapturedWidth  = dec.Frames[0].PixelWidth;
                LastCapturedHeight = dec.Frames[0].PixelHeight;
            }
            CubitBarLogger.Recording.Debug(
                $"截帧分辨率: {LastCapturedWidth}×{LastCapturedHeight} (CDP={_cdpCaptureSupported && _settings.CaptureMode != CaptureMode.ScreenshotApi})");
        }
        catch (Exception ex)
        {
            // The failure is only logged. LastCaptured stays zero, so the next capture parses
            // again.
            CubitBarLogger.Recording.Warning("帧尺寸解析失败（下帧重试）: " + ex.Message);
        }
    }

    /// <summary>
    /// 将 PNG 流转换为 JPEG 字节数组。
    /// </summary>
    private byte[]? ConvertPngToJpeg(MemoryStream pngStream)
    {
        try
        {
            // OnLoad decodes fully during construction, so the bitmap no longer depends on
            // pngStream, which the caller disposes on return.
            var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
                pngStream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

            if (decoder.Frames.Count == 0)
            {
                CubitBarLogger.Recording.Warning("PNG解码: 帧数为 0（PNG 数据无效）");
                return null;
            }

            // 转换为 Bgr24，确保 JpegBitmapEncoder 接受正确格式。
            var frame = decoder.Frames[0];
            // Unlike the CDP path, this path sets the size on every frame.
            LastCapturedWidth  = frame.PixelWidth;
            LastCapturedHeight = frame.PixelHeight;
            // Converting to Bgr24 drops any alpha channel before JPEG encoding.
            var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                frame,
                System.Windows.Media.PixelFormats.Bgr24,
                null, 0);
            // Freezing makes the converted bitmap read-only, which also lets WPF use it outside
            // the thread that created it.
            if (converted.CanFreeze)
                converted.Freeze();

            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
            // Uses the same JpegQuality as the CDP JPEG request.
            encoder.QualityLevel = _settings.JpegQuality;
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(converted));

            using var outStream = new MemoryStream();
            encoder.Save(outStream);
            var result = outStream.ToArray();

            // 验证 JPEG 输出是否有效
            if (result.Length < 4)
            {
                CubitBarLogger.Recording.Warning(
                    $"JPEG 编码产生空数据（{result.Length}字节）");
                return null;
            }
            // Output without the JPEG start marker is rejected rather than stored.
            if (result[0] != 0xFF || result[1] != 0xD8)
            {
                CubitBarLogger.Recording.Warning(
                    $"JPEG 头无效: {result[0]:X2} {result[1]:X2}（期望 FF D8）");
                return null;
            }

            // 首次成功编码时保存诊断文件
            if (!_diagPngSaved)
            {
                // Shares _diagPngSaved with the CDP and raw-PNG paths, so one diagnostic file is
                // written per session, whichever path produced the first frame.
                _diagPngSaved = true;
                SaveDiagnosticFrame(result, isPng: false);
            }

            return result; // 返回原始 JPEG 字节（非 Base64 编码）
        }
        catch (Exception ex)
        {
            CubitBarLogger.Recording.Warning("PNG→JPEG 转换失败: "
                + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 将首帧诊断信息保存到当前保存目录，便于确认截帧是否为正确的游戏画面。
    /// 仅在成功获取第一帧后触发一次（<c>_diagPngSaved</c> 标志保证）。
    /// </summary>
    private void SaveDiagnosticFrame(byte[] data, bool isPng)
    {
        try
        {
            var ext  = isPng ? "png" : "jpg";
            // Fixed file name in SaveFolder, so each session overwrites the previous diagnostic
            // frame of the same extension.
            var path = Path.Combine(_settings.SaveFolder, $"diag_first_frame.{ext}");
            // Creates SaveFolder if needed; any failure is logged and never interrupts recording.
            Directory.CreateDirectory(_settings.SaveFolder);
            File.WriteAllBytes(path, data);
            var tag = _settings.CaptureMode == CaptureMode.ScreenshotApi
                ? "CapturePreviewApi" : "CDP";
            CubitBarLogger.Recording.Info(
                $"首帧诊断文件已保存 [{tag}]: {path}  ({LastCapturedWidth}×{LastCapturedHeight}, {data.Length / 1024} KB)");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Recording.Warning("诊断文件保存失败（不影响录制）: " + ex.Message);
        }
    }

    #endregion

    #region 定时器管理

    private void StartCaptureTimer()
    {
        StopCaptureTimer();
        // Fps is clamped to 5–30 for the timer only: 60 fps gives 33.3 ms and 1 fps gives 200 ms,
        // while the AVI writers receive the unclamped _settings.Fps.
        var fps = Math.Clamp(_settings.Fps, 5, 30);

        // Background priority runs ticks on the dispatcher only after higher-priority work such as
        // input and rendering.
        _captureTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / fps)
        };
        _captureTimer.Tick += OnCaptureTick;
        _captureTimer.Start();
    }

    private void StopCaptureTimer()
    {
        if (_captureTimer is not null)
        {
            _captureTimer.Stop();
            _captureTimer.Tick -= OnCaptureTick;
            _captureTimer = null;
            // Resetting here lets a restarted timer capture at once, even if a tick from the old
            // timer is still awaiting.
            _isCapturingFrame = false; // 重置防重入标记
        }
    }

    private void ApplySettingsToTimer()
    {
        if (_captureTimer is not null)
        {
            // Only retunes a running timer; a stopped one picks up the new Fps in
            // StartCaptureTimer.
            var fps = Math.Clamp(_settings.Fps, 5, 30);
            _captureTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / fps);
        }
    }

    #endregion

    #region 帮助方法

    private void StopDirectCapture()
    {
        // Abandons a direct recording without Complete, RecordingSaved or StateChanged; the timer
        // is left to the caller, which restarts it.
        if (IsDirectRecording)
        {
            IsDirectRecording = false;
            _directWriter?.Dispose();
            _directWriter = null;
            _seqFolder = null;
            _seqFrameCount = 0;
        }
    }

    private void NotifyStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 获取当前环形缓冲状态摘要。供调试/审计工具读取。
    /// </summary>
    public string GetBufferSummary() => _ringBuffer.ToString();

    /// <summary>
    /// 当前环形缓冲区帧数（用于诊断）。
    /// </summary>
    public int BufferFrameCount => _ringBuffer.FrameCount;

    #endregion

    #region 设置发布/持久化

    /// <summary>保存设置到磁盘。</summary>
    public void SaveSettings()
    {
        // Settings are persisted only by this explicit call; the Settings setter does not save.
        RecordingSettingsStore.Save(_settings);
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;

        IsRingBufferActive = false;
        IsDirectRecording = false;
        // _disposed and both mode flags are set before the timer stops, so a tick still awaiting
        // returns after its await and stores nothing.
        StopCaptureTimer();

        // The AVI writer is disposed without Complete, and no events are raised.
        _directWriter?.Dispose();
        _directWriter = null;
        _seqFolder = null;
        _seqFrameCount = 0;

        _ringBuffer.Clear();

        // Clears the singleton so Instance builds a new service; this instance stays inert because
        // both Start methods and SaveRingBufferAsync check _disposed.
        if (_instance == this) _instance = null;
    }

    #endregion
}

/// <summary>
/// 录制保存完成事件参数。
/// </summary>
internal sealed class RecordingSavedEventArgs : EventArgs
{
    /// <summary>
    /// Holds a folder path rather than a file path when the recording was a JPEG or PNG sequence.
    /// </summary>
    public string FilePath { get; }
    /// <summary>
    /// True for a direct recording and false for a ring-buffer save.
    /// </summary>
    public bool IsDirect { get; }

    public RecordingSavedEventArgs(string filePath, bool isDirect)
    {
        FilePath = filePath;
        IsDirect = isDirect;
    }
}
