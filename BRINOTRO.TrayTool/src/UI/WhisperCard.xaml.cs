/*
 * Shows a short-lived notification window in the bottom-right of the work area. SetPayload fills
 * the title, description and up to two action buttons and stores their callbacks before the window
 * is shown. The Loaded handler then positions the window, plays the fade and slide entrance and
 * starts a 10-second timer. The timer, the close button and both action buttons all end in
 * PlayDismissAnimation, where the _isDismissing flag lets only the first caller start the
 * fade-out. The window closes itself once that fade completes, and OnClosed cancels and releases
 * the timer's token source.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// WhisperCard 悬浮气泡窗口。
    ///
    /// - 无 DropShadowEffect
    /// - 入场：EaseOut 0.2s fade + translateX (+20→0)
    /// - 退场：EaseIn 0.15s fade
    /// - 位置：右下角（OC 图标上方）
    /// - 10s 自动消失 + 用户点 X 主动关闭
    ///
    /// 对接 Core.WhisperCardPayload
    /// </summary>
    public sealed partial class WhisperCard : Window
    {
        /// <summary>自动消失延迟（毫秒）</summary>
        private const int AutoDismissMs = 10_000;
        // 10s 自动消失：用户有足够时间阅读长内容

        /// <summary>入场动画时长（毫秒）</summary>
        private const int AppearDurationMs = 200;
        // 200ms 入场：轻快弹出感，符合 Spatial Motion 设计语言

        /// <summary>退场动画时长（毫秒）</summary>
        private const int DismissDurationMs = 150;
        // 150ms 退场：略快于入场，给用户感知"已收起"的明确信号

        /// <summary>距屏幕右下角边距（像素）</summary>
        private const int ScreenMargin = 16;

        /// <summary>
        /// Created in StartAutoDismissTimer, cancelled by the button handlers and cancelled,
        /// disposed and nulled in OnClosed; null before Loaded and after closing.
        /// </summary>
        private CancellationTokenSource? _autoDismissCts;

        /// <summary>Primary 操作回调（由 SetPayload 设置）</summary>
        private Action? _onPrimaryCallback;

        /// <summary>Secondary 操作回调（由 SetPayload 设置）</summary>
        private Action? _onSecondaryCallback;

        /// <summary>是否已触发消失动画（防重入）</summary>
        private bool _isDismissing;

        public WhisperCard()
        {
            InitializeComponent();

            // 定位：Loaded 时计算右下角位置
            Loaded += OnLoaded;
        }

        /// <summary>
        /// 设置 payload 内容并绑定按钮回调。
        /// 由 WhisperCardManager 在 Show() 前调用。
        /// </summary>
        public void SetPayload(WhisperCardPayload payload)
        {
            Logger.Debug($"[WhisperCard] SetPayload: title={payload.Title}", nameof(SetPayload));

            // The null checks let SetPayload run even if the named XAML elements were not created;
            // a missing element is skipped silently.
            if (CardTitle != null)      CardTitle.Text       = payload.Title;
            if (CardDescription != null) CardDescription.Text = payload.Description;

            if (PrimaryBtn != null)
            {
                PrimaryBtn.Content    = payload.PrimaryAction;
                // A null or empty action label collapses the button, so a payload with no actions
                // shows only the close button.
                PrimaryBtn.Visibility = string.IsNullOrEmpty(payload.PrimaryAction)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            if (SecondaryBtn != null)
            {
                SecondaryBtn.Content    = payload.SecondaryAction;
                SecondaryBtn.Visibility = string.IsNullOrEmpty(payload.SecondaryAction)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // Callbacks may be null; the click handlers invoke them with ?. and still dismiss the
            // card.
            _onPrimaryCallback   = payload.OnPrimary;
            _onSecondaryCallback = payload.OnSecondary;
        }

        /// <summary>Loaded 时计算位置 + 播放入场动画 + 启动自动消失计时器</summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Positioning runs here rather than in the constructor so ActualHeight may already
            // hold a laid-out value. The timer starts only after the entrance animation begins.
            PositionNearOc();
            PlayAppearAnimation();
            StartAutoDismissTimer();
        }

        /// <summary>
        /// 计算右下角定位（OC 图标上方）。
        /// 使用 SystemParameters.WorkArea 避免遮挡任务栏。
        /// </summary>
        public void PositionNearOc()
        {
            Rect workArea = SystemParameters.WorkArea;
            // The 24 covers the 12 px left and right margins. Example: Width 320 gives 344, and
            // with WorkArea.Right 1920 this makes Left = 1920 - 344 - 16 = 1560.
            var windowWidth  = Width + 24;   // Width + Margin.Left(12) + Margin.Right(12)
            // Before layout ActualHeight is 0, so 160 is used. With WorkArea.Bottom 1040 that
            // gives Top = 1040 - 160 - 64 = 816.
            var windowHeight = ActualHeight > 0 ? ActualHeight + 24 : 160;

            Left = workArea.Right - windowWidth - ScreenMargin;
            Top  = workArea.Bottom - windowHeight - 64;  // 64px 为 OC 图标预留高度

            Logger.Debug($"[WhisperCard] 定位: Left={Left:F0} Top={Top:F0}", nameof(PositionNearOc));
        }

        /// <summary>
        /// 播放入场动画（EaseOut：0.2s）。
        /// PowerEase 用 EasingMode.EaseOut 实现减速效果。
        /// </summary>
        private void PlayAppearAnimation()
        {
            if (AnimContainer == null) return;

            Logger.Debug("[WhisperCard] 播放出现动画", nameof(PlayAppearAnimation));

            var ease = new PowerEase { Power = 2, EasingMode = EasingMode.EaseOut };

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(AppearDurationMs))
            {
                EasingFunction = ease
            };
            // Despite the variable name this moves along X: the card starts 20 px to the right and
            // eases left into place while it fades in.
            var slideUp = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(AppearDurationMs))
            {
                EasingFunction = ease
            };

            AnimContainer!.BeginAnimation(OpacityProperty, fadeIn);
            SlideTransform?.BeginAnimation(TranslateTransform.XProperty, slideUp);
        }

        /// <summary>
        /// 播放消失动画（EaseIn：0.15s），结束后 Close() 窗口。
        /// </summary>
        private void PlayDismissAnimation()
        {
            // The flag is set before the animation starts, so a timer firing after a button click,
            // or a double click, does nothing. It is never reset, because the window closes at the
            // end.
            if (_isDismissing || AnimContainer == null) return;
            _isDismissing = true;

            Logger.Debug("[WhisperCard] 播放消失动画", nameof(PlayDismissAnimation));

            var ease = new PowerEase { Power = 2, EasingMode = EasingMode.EaseIn };

            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(DismissDurationMs))
            {
                EasingFunction = ease
            };
            // Close is deferred to the animation's Completed event so the fade is visible. Close
            // then raises Closed, which the manager uses to clear its reference.
            fadeOut.Completed += (_, _) =>
            {
                Logger.Debug("[WhisperCard] 消失动画完成，关闭窗口", nameof(PlayDismissAnimation));
                Close();
            };

            AnimContainer!.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// 启动 10s 自动消失计时器。
        /// CancellationTokenSource 持有引用，用户主动关闭时取消计时器。
        /// </summary>
        private void StartAutoDismissTimer()
        {
            _autoDismissCts = new CancellationTokenSource();
            var token = _autoDismissCts.Token;

            // The continuation runs on a thread-pool thread. If the token is cancelled first, the
            // delay task ends as cancelled and no dismissal is queued.
            Task.Delay(AutoDismissMs, token).ContinueWith(t =>
            {
                // The token is checked again because a cancel can arrive after the delay has
                // already finished.
                if (t.IsCompletedSuccessfully && !token.IsCancellationRequested)
                {
                    // Window members may only be touched on the UI thread, so the dismissal is
                    // marshalled back through the Dispatcher.
                    Dispatcher.InvokeAsync(PlayDismissAnimation);
                }
            }, TaskScheduler.Default);
        }

        // ---- Event Handlers ----

        private void OnCloseBtnClick(object sender, RoutedEventArgs e)
        {
            Logger.Debug("[WhisperCard] 用户点击关闭（X）", nameof(OnCloseBtnClick));
            CancelAutoDismiss();
            PlayDismissAnimation();
        }

        private void OnPrimaryBtnClick(object sender, RoutedEventArgs e)
        {
            Logger.Info($"[WhisperCard] 用户点击主操作: {PrimaryBtn?.Content}", nameof(OnPrimaryBtnClick));
            CancelAutoDismiss();
            // The timer is cancelled before the callback so a slow callback cannot race the
            // auto-dismiss. Callback exceptions are logged and swallowed so the card still closes.
            try { _onPrimaryCallback?.Invoke(); }
            catch (Exception ex) { Logger.Warning($"[WhisperCard] 主操作回调异常: {ex.Message}", nameof(OnPrimaryBtnClick)); }
            PlayDismissAnimation();
        }

        private void OnSecondaryBtnClick(object sender, RoutedEventArgs e)
        {
            Logger.Info($"[WhisperCard] 用户点击次操作: {SecondaryBtn?.Content}", nameof(OnSecondaryBtnClick));
            CancelAutoDismiss();
            try { _onSecondaryCallback?.Invoke(); }
            catch (Exception ex) { Logger.Warning($"[WhisperCard] 次操作回调异常: {ex.Message}", nameof(OnSecondaryBtnClick)); }
            PlayDismissAnimation();
        }

        private void CancelAutoDismiss()
        {
            // ObjectDisposedException is caught for a click that arrives after OnClosed has
            // disposed the source.
            try { _autoDismissCts?.Cancel(); }
            catch (ObjectDisposedException) { /* 已释放，忽略 */ }
        }

        protected override void OnClosed(EventArgs e)
        {
            // 取消+释放 CancellationTokenSource（防资源泄漏）
            var cts = _autoDismissCts;
            // The field is cleared before Cancel and Dispose so later CancelAutoDismiss calls see
            // null instead of a disposed source.
            _autoDismissCts = null;
            try { cts?.Cancel(); } catch (ObjectDisposedException) { /* 已取消/已释放，忽略 */ }
            cts?.Dispose();

            Logger.Debug("[WhisperCard] 窗口已关闭，资源已释放", nameof(OnClosed));
            base.OnClosed(e);
        }
    }
}
