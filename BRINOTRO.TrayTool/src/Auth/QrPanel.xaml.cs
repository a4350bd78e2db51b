/*
 * Runs a QR login inside a WPF control. StartSession cancels any earlier run and starts
 * CreateAndPollAsync on a background task. That task collects the device fingerprint, asks
 * AuthService for a session, renders the returned content as a QR image, starts a one-second
 * countdown and polls the session status every two seconds. A "confirmed" status fetches and
 * stores the license and raises OnConfirmed on the UI thread; "expired", "rejected", an error or
 * the countdown reaching zero ends in the Expired state, whose refresh button calls StartSession
 * again. The polling loop and the timer thread read _state, while every change to it and to the
 * controls goes through the Dispatcher.
 */
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QRCoder;
using BRINOTRO.TrayTool.Utils;
using Timer = System.Timers.Timer;

namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// QR 登录面板：WhatsApp Web 风格，60 秒倒计时 + 按钮刷新。
/// </summary>
public partial class QrPanel : UserControl
{
    /// <summary>
    /// Sets the length of the countdown and of one full turn of the arc; with a two-second
    /// PollInterval, one session gets about thirty status polls.
    /// </summary>
    private const int QrTtlSeconds = 60; // 60 秒

    /// <summary>
    /// Raised on the UI thread after the license has been saved, when one was returned, and after
    /// the switch to Confirmed has been posted.
    /// </summary>
    public event Action? OnConfirmed;

    /// <summary>
    /// Read by the polling loop and the countdown handler to decide whether to keep going; it
    /// changes only inside SetQrState, which runs on the UI thread.
    /// </summary>
    private QrState      _state        = QrState.Loading;
    private string?      _sessionToken;
    private Timer?       _countdownTimer;
    /// <summary>
    /// Cancelled by StopPolling and by the countdown expiring; cancellation wakes the polling delay
    /// with OperationCanceledException, which ends the loop quietly.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private int          _secondsLeft  = QrTtlSeconds;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    public QrPanel()
    {
        InitializeComponent();
    }

    /// <summary>开始会话：请求 session → 显示 QR → 启动轮询。</summary>
    public void StartSession()
    {
        // Stopping first means a refresh never leaves two polling loops or two timers running.
        StopPolling();
        _pollCts = new CancellationTokenSource();
        SetQrState(QrState.Loading);
        // The work runs off the UI thread, and CreateAndPollAsync catches its own exceptions, so
        // the discarded task is never awaited.
        _ = Task.Run(() => CreateAndPollAsync(_pollCts.Token));
    }

    public void StopPolling()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        StopCountdown();
    }

    // ── 核心流程 ────────────────────────────────────────────────

    private async Task CreateAndPollAsync(CancellationToken ct)
    {
        try
        {
            // 1. 收集设备指纹
            var fp = await DeviceFingerprint.CollectAsync();

            // 2. 创建会话
            var createResp = await AuthService.Instance.CreateQrSessionAsync(fp.FpHmac, ct);

            // Without a session, the panel shows a placeholder QR for the public website and
            // stops. No countdown or polling runs, so it stays Pending until StartSession is
            // called again.
            if (createResp == null)
            {
                // 服务不可用 → 显示官网 QR 兜底
                await Dispatcher.InvokeAsync(() =>
                {
                    try { RenderQr("https://brinotro.com"); }
                    catch (Exception ex) { Utils.Logger.Warning($"[QrPanel] 占位 QR 渲染失败: {ex.Message}", nameof(CreateAndPollAsync)); }
                });
                SetQrStateOnDispatcher(QrState.Pending);
                SetPollingText("服务未就绪，显示官网二维码 — 扫码访问 brinotro.com");
                return;
            }

            _sessionToken = createResp.SessionToken;

            // 3. 显示 QR 码
            await Dispatcher.InvokeAsync(() =>
            {
                try { RenderQr(createResp.QrContent); }
                catch (Exception ex) { Utils.Logger.Warning($"[QrPanel] QR 渲染失败: {ex.Message}", nameof(CreateAndPollAsync)); }
            });

            // 4. 重置倒计时（不自动刷新）
            StartCountdown();
            // This call is awaited, unlike SetQrStateOnDispatcher, so _state is already Pending
            // when the loop condition is first checked.
            await Dispatcher.InvokeAsync(() => SetQrState(QrState.Pending));

            // 5. 轮询状态
            while (!ct.IsCancellationRequested && _state is QrState.Pending or QrState.Scanned)
            {
                await Task.Delay(PollInterval, ct);

                var statusResp = await AuthService.Instance.PollQrStatusAsync(_sessionToken!, ct);
                // A null status counts as a transient miss, and the loop polls again after the
                // next delay.
                if (statusResp == null) continue;

                switch (statusResp.Status)
                {
                    case "pending":
                        break; // 继续等
                    case "scanned":
                        // Avoids re-posting the same state on every poll while the phone has
                        // scanned but not yet confirmed.
                        if (_state != QrState.Scanned)
                            SetQrStateOnDispatcher(QrState.Scanned);
                        break;
                    case "confirmed":
                        await HandleConfirmedAsync(ct);
                        return;
                    case "expired":
                    case "rejected":
                        SetQrStateOnDispatcher(QrState.Expired);
                        return;
                }
            }
        }
        catch (OperationCanceledException) { /* 正常退出 */ }
        catch (Exception ex)
        {
            Utils.Logger.Exception(ex, $"[QrPanel] CreateAndPollAsync 异常", nameof(CreateAndPollAsync));
            SetQrStateOnDispatcher(QrState.Expired);
            SetPollingText($"发生错误：{ex.Message}");
        }
    }

    private async Task HandleConfirmedAsync(CancellationToken ct)
    {
        // Without a session there is nothing to fetch, so no state change happens and no event is
        // raised.
        if (_sessionToken == null) return;

        var tokenResp = await AuthService.Instance.FetchConfirmedTokenAsync(_sessionToken, ct);
        // When no license token comes back, nothing is stored, but the panel still switches to
        // Confirmed and raises OnConfirmed.
        if (tokenResp?.LicenseToken != null)
        {
            var fp = await DeviceFingerprint.CollectAsync();
            // A missing edition falls back to "promo", and a missing character id becomes an empty
            // string before saving.
            var edition = tokenResp.Edition ?? "promo";
            // 立即保存 License + CharacterId（供 WhatsAppController 判断 pro）
            Auth.LicenseStore.Save(new Auth.LicenseEntry(
                tokenResp.LicenseToken, edition, tokenResp.CharacterId ?? "", fp.FpHmac,
                DateTime.UtcNow
            ));
            // 异步写 account.json，不阻塞 UI
            _ = Task.Run(() => Auth.AuthService.Instance.InitializeAsync(CancellationToken.None));
        }

        // The timer stops before Confirmed is shown, so no further tick counts down over the
        // confirmed panel.
        StopCountdown();
        SetQrStateOnDispatcher(QrState.Confirmed);

        await Dispatcher.InvokeAsync(() => OnConfirmed?.Invoke());
    }

    // ── QR 渲染 ────────────────────────────────────────────────

    private void RenderQr(string content)
    {
        using var gen    = new QRCodeGenerator();
        // Uses error correction level M, rendered at 8 pixels per module with the standard quiet
        // border.
        using var data   = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        using var pngQr  = new PngByteQRCode(data);
        var pngBytes     = pngQr.GetGraphic(8, drawQuietZones: true);

        using var ms     = new System.IO.MemoryStream(pngBytes);
        var bmp          = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns; Freeze then makes the bitmap immutable.
        bmp.CacheOption  = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();

        QrImage.Source   = bmp;
    }

    // ── 倒计时（60 秒，到期显示刷新按钮）────────────────────

    private void StartCountdown()
    {
        _secondsLeft = QrTtlSeconds;
        // System.Timers.Timer fires on a thread-pool thread, which is why OnCountdownTick hands
        // all UI work to the Dispatcher.
        _countdownTimer = new Timer(1000);
        _countdownTimer.Elapsed += OnCountdownTick;
        _countdownTimer.AutoReset = true;
        _countdownTimer.Start();
    }

    private void StopCountdown()
    {
        _countdownTimer?.Stop();
        _countdownTimer?.Dispose();
        _countdownTimer = null;
    }

    private void OnCountdownTick(object? sender, ElapsedEventArgs e)
    {
        // The count is decremented on the timer thread and copied into secs, so the posted UI work
        // shows this tick's value and not a later one.
        _secondsLeft--;
        var secs = _secondsLeft;
        Dispatcher.InvokeAsync(() =>
        {
            CountdownText.Text = secs.ToString();
            DrawArc(secs);
            // At zero, only a session still waiting for a scan or confirmation is expired and has
            // its polling cancelled; a confirmed or already expired panel is left as it is.
            if (secs <= 0)
            {
                StopCountdown();
                // 倒计时结束：显示过期状态 + 刷新按钮（不重新请求）
                if (_state is QrState.Pending or QrState.Scanned)
                {
                    SetQrState(QrState.Expired);
                    _pollCts?.Cancel();
                }
            }
        });
    }

    /// <summary>WhatsApp 风格：随时间递减的金色圆弧，60 秒满一圈。</summary>
    private void DrawArc(int secondsLeft)
    {
        // 60 秒走完一圈（从 12 点方向顺时针递减），总秒数 = QrTtlSeconds
        double progress = Math.Max(0, secondsLeft) / (double)QrTtlSeconds;
        // For example, 45 seconds left gives progress 0.75, so the angle is 270 degrees.
        double angle    = progress * 360;

        // An arc whose end point equals its start draws nothing, so the full circle ends a hair
        // short of the top point instead.
        if (angle >= 359.9)
        {
            // 完整圆
            CountdownArc.Data = System.Windows.Media.Geometry.Parse(
                FormattableString.Invariant($"M {105},{3} A {102},{102} 0 1 1 {104.999},{3} Z"));
            return;
        }

        // Subtracting 90 degrees measures from 12 o'clock on a circle of radius 102 centred at
        // (105, 105). For 270 degrees, rad is 180 degrees, giving the end point (3, 105) on the
        // left, and large is 1 because the arc spans more than half the circle. At zero seconds
        // the end point equals the start and the arc vanishes.
        double rad = (angle - 90) * Math.PI / 180.0;
        double cx = 105 + 102 * Math.Cos(rad);
        double cy = 105 + 102 * Math.Sin(rad);
        int large = angle > 180 ? 1 : 0;

        // Invariant formatting keeps a dot as the decimal separator, so Geometry.Parse reads the
        // numbers under any culture; sweep flag 1 draws clockwise from the top.
        CountdownArc.Data = System.Windows.Media.Geometry.Parse(
            FormattableString.Invariant($"M {105},{3} A {102},{102} 0 {large} 1 {cx:F2},{cy:F2}"));
    }

    // ── UI 状态切换 ─────────────────────────────────────────────

    private enum QrState { Loading, Pending, Scanned, Confirmed, Expired }

    private void SetQrStateOnDispatcher(QrState state)
    {
        // Posts without waiting, so callers on background threads see the new _state only after
        // the UI thread has run it.
        Dispatcher.InvokeAsync(() => SetQrState(state));
    }

    private void SetQrState(QrState state)
    {
        _state = state;
        // Every optional element is hidden and the hint text reset to gray first, so each case
        // below only turns on what its state needs.
        StatusOverlay.Visibility = Visibility.Collapsed;
        ScannedBanner.Visibility = Visibility.Collapsed;
        RefreshBtn.Visibility    = Visibility.Collapsed;
        PollingText.Foreground   = new SolidColorBrush(
            Color.FromRgb(0x5a, 0x5a, 0x72)); // gray-3

        switch (state)
        {
            case QrState.Loading:
                StatusOverlay.Visibility = Visibility.Visible;
                StatusIcon.Text  = "⏳";
                StatusLabel.Text = "加载中…";
                PollingText.Text = "正在生成二维码…";
                break;
            case QrState.Pending:
                PollingText.Text = "等待扫码中…";
                break;
            case QrState.Scanned:
                ScannedBanner.Visibility = Visibility.Visible;
                PollingText.Text = "已扫码，等待手机端确认…";
                break;
            case QrState.Confirmed:
                StatusOverlay.Visibility = Visibility.Visible;
                StatusIcon.Text  = "✔";
                StatusLabel.Text = "绑定成功！";
                StatusLabel.Foreground = new SolidColorBrush(
                    Color.FromRgb(0x4a, 0xde, 0x80)); // success green
                PollingText.Text = "登录成功，即将关闭…";
                PollingText.Foreground = new SolidColorBrush(
                    Color.FromRgb(0x4a, 0xde, 0x80));
                break;
            case QrState.Expired:
                StatusOverlay.Visibility = Visibility.Visible;
                StatusIcon.Text  = "⌛";
                StatusLabel.Text = "二维码已过期";
                RefreshBtn.Visibility    = Visibility.Visible;
                PollingText.Text = "会话已超时，请重新生成";
                break;
        }
    }

    private void SetPollingText(string msg)
    {
        // Posted after the state change, so the custom message replaces the default text that
        // SetQrState writes.
        Dispatcher.InvokeAsync(() => PollingText.Text = msg);
    }

    private void OnRefresh(object sender, System.Windows.RoutedEventArgs e)
    {
        // The refresh is counted before a new session replaces the expired one.
        BRINOTRO.TrayTool.Core.AppState.Instance.IncrementQrRefreshCount();
        StartSession();
    }
}
