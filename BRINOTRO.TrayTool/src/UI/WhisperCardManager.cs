/*
 * Keeps at most one notification card on screen through a single lazily created instance. Cards
 * arrive either from AppState property-change notifications, after Initialize subscribes to them,
 * or from the static Show and ShowFromAnyThread methods. Every path ends in ShowInternal on the
 * dispatcher thread, which closes the current card under _cardLock and then creates, fills and
 * shows a new one. _currentCard is cleared when a card is replaced or when a card closes by itself
 * and raises Closed. Shutdown unsubscribes, sets a flag that queued dispatcher work checks before
 * showing anything, and closes the current card.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// WhisperCard 管理器。
    ///
    /// 职责：
    /// - 单例模式管理悬浮气泡的创建与销毁
    /// - 监听 AppState.WhisperCardTrigger（INotifyPropertyChanged）
    /// - 最多同时显示 1 个气泡（新气泡自动关闭旧的）
    /// - 异常一律 try/catch + Logger.Warning
    /// - UI 操作一律 Dispatcher.InvokeAsync
    /// </summary>
    public sealed class WhisperCardManager
    {
        // ----------------------------------------------------------------
        // 单例（Lazy + 线程安全）
        // ----------------------------------------------------------------

        private static readonly Lazy<WhisperCardManager> _lazy =
            new Lazy<WhisperCardManager>(() => new WhisperCardManager());

        /// <summary>
        /// Lazy&lt;T&gt; with its default mode creates the instance once, even under concurrent
        /// first access.
        /// </summary>
        public static WhisperCardManager Instance => _lazy.Value;

        // ----------------------------------------------------------------
        // Fields & Properties
        // ----------------------------------------------------------------

        /// <summary>当前显示的气泡窗口（null = 无气泡）</summary>
        private WhisperCard? _currentCard;

        /// <summary>保护气泡创建/关闭的锁</summary>
        private readonly object _cardLock = new();

        /// <summary>是否已调用过 Initialize</summary>
        private bool _initialized;

        /// <summary>是否已调用过 Shutdown</summary>
        private bool _isShuttingDown;

        // ----------------------------------------------------------------
        // Constructor
        // ----------------------------------------------------------------

        private WhisperCardManager() { }

        // ----------------------------------------------------------------
        // Public API
        // ----------------------------------------------------------------

        /// <summary>
        /// 初始化管理器：订阅 AppState.WhisperCardTrigger 变更。
        /// 应用启动时（UI 就绪后）调用一次。
        /// </summary>
        public void Initialize()
        {
            // A second call returns early, so the handler is subscribed once and duplicate
            // notifications are not produced.
            if (_initialized) return;
            _initialized = true;
            _isShuttingDown = false;

            AppState.Instance.PropertyChanged += OnAppStatePropertyChanged;

            Logger.Info("[WhisperCardManager] 已初始化，监听 AppState.WhisperCardTrigger",
                nameof(Initialize));
        }

        /// <summary>
        /// 关闭气泡管理器（应用退出时调用）。
        /// 取消订阅 AppState 事件，关闭当前气泡。
        /// </summary>
        public void Shutdown()
        {
            // The flag is set before unsubscribing so a notification already in flight, or a show
            // already queued on the Dispatcher, sees it and skips creating a card.
            _isShuttingDown = true;

            AppState.Instance.PropertyChanged -= OnAppStatePropertyChanged;

            // This closes the card immediately, without the fade-out animation, because it calls
            // Close directly.
            DismissCurrent();

            Logger.Info("[WhisperCardManager] 已关闭", nameof(Shutdown));
        }

        // ----------------------------------------------------------------
        // Event Handlers
        // ----------------------------------------------------------------

        /// <summary>
        /// AppState.PropertyChanged 处理：检测 WhisperCardTrigger 变化。
        ///
        /// 消费完触发后立即复位为 None，防止重复触发。
        /// </summary>
        private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes to any other AppState property are ignored.
            if (e.PropertyName != nameof(AppState.WhisperCardTrigger))
                return;

            if (_isShuttingDown) return;

            // A None value also arrives when this handler resets the trigger. If that reset raises
            // the event again, this check ends the nested call.
            var trigger = AppState.Instance.WhisperCardTrigger;
            if (trigger == WhisperCardTrigger.None)
                return;

            // The payload is captured in a local before the trigger is reset. The queued lambda
            // therefore shows this payload even if AppState changes before the Dispatcher runs it.
            var payload = AppState.Instance.WhisperCardPayload;
            if (payload == null)
            {
                Logger.Warning(
                    $"[WhisperCardManager] 触发 trigger={trigger} 但 Payload 为空，忽略",
                    nameof(OnAppStatePropertyChanged));
                // 仍然复位（防止 payload=null + trigger≠None 卡住）
                AppState.Instance.WhisperCardTrigger = WhisperCardTrigger.None;
                // The trigger has already been reset, so the same empty trigger is not retried.
                return;
            }

            Logger.Info(
                $"[WhisperCardManager] 触发气泡: trigger={trigger} title={payload.Title}",
                nameof(OnAppStatePropertyChanged));

            // 消费完触发后立即复位，防重复触发
            AppState.Instance.WhisperCardTrigger = WhisperCardTrigger.None;

            // UI 操作必须在 Dispatcher 线程
            var app = Application.Current;
            // The trigger was reset before this check, so a trigger that arrives during
            // application shutdown is consumed and dropped.
            if (app == null || app.Dispatcher == null)
            {
                Logger.Warning("[WhisperCardManager] Application.Current 或 Dispatcher 为空，跳过气泡显示（可能正在关闭）",
                    nameof(OnAppStatePropertyChanged));
                return;
            }
            // The handler may run on whichever thread changed AppState, and InvokeAsync queues the
            // window work to the UI thread without blocking that thread.
            app.Dispatcher.InvokeAsync(() =>
            {
                // Checked again at execution time because Shutdown may have run after this item
                // was queued.
                if (_isShuttingDown) return;
                ShowInternal(payload);
            });
        }

        // ----------------------------------------------------------------
        // Public Show (供调用方直接展示，不依赖 AppState 触发)
        // ----------------------------------------------------------------

        /// <summary>
        /// 直接展示气泡（供调用方使用）。
        /// 须在 UI 线程调用；其他线程请使用 ShowFromAnyThread。
        /// </summary>
        public static void Show(WhisperCardPayload payload)
        {
            if (payload == null)
            {
                Logger.Warning("[WhisperCardManager] Show: payload 为空，忽略", nameof(Show));
                return;
            }

            Logger.Debug($"[WhisperCardManager] Show: title={payload.Title}", nameof(Show));
            // No Dispatcher hop happens here, so calling this from a non-UI thread would create
            // the window on that thread.
            Instance.ShowInternal(payload);
        }

        /// <summary>
        /// 供外部调用方（如 MainWindow）通过 Dispatcher 从任意线程安全显示气泡。
        /// </summary>
        public static void ShowFromAnyThread(WhisperCardPayload payload)
        {
            if (payload == null)
            {
                Logger.Warning("[WhisperCardManager] ShowFromAnyThread: payload 为空，忽略",
                    nameof(ShowFromAnyThread));
                return;
            }

            var app = Application.Current;
            if (app?.Dispatcher == null)
            {
                Logger.Warning("[WhisperCardManager] ShowFromAnyThread: Application 未就绪，跳过",
                    nameof(ShowFromAnyThread));
                return;
            }

            // Unlike the AppState path, only the shutdown flag is checked here; no trigger state
            // is involved.
            app.Dispatcher.InvokeAsync(() =>
            {
                if (!Instance._isShuttingDown)
                    Instance.ShowInternal(payload);
            });
        }

        // ----------------------------------------------------------------
        // Private Methods
        // ----------------------------------------------------------------

        /// <summary>
        /// 内部展示逻辑（必须在 Dispatcher 线程调用）。
        /// 关闭已有气泡，创建新气泡。
        /// </summary>
        private void ShowInternal(WhisperCardPayload payload)
        {
            // Closing the old card and setting the new one happen under one lock, so
            // DismissCurrent or OnCardClosed cannot run in between. Monitor locks are re-entrant,
            // so a Closed event raised on this thread during Close does not deadlock.
            lock (_cardLock)
            {
                // 关闭当前已有气泡（新气泡替换）
                DismissCurrentLocked();

                try
                {
                    Logger.Info($"[WhisperCardManager] 创建并展示气泡: {payload.Title}", nameof(ShowInternal));

                    var card = new WhisperCard();
                    card.SetPayload(payload);
                    card.Closed += OnCardClosed;
                    // The reference is stored before Show so the card counts as current even if it
                    // closes during Show.
                    _currentCard = card;
                    card.Show();
                }
                catch (Exception ex)
                {
                    Logger.Warning($"[WhisperCardManager] 创建气泡失败: {ex.Message}", nameof(ShowInternal));
                    // Nulling here drops any card that was created but failed, so the next Show
                    // does not try to close it.
                    _currentCard = null;
                }
            }
        }

        /// <summary>
        /// 关闭当前气泡（线程安全：持锁读取并清空 _currentCard 后关闭）。
        /// </summary>
        private void DismissCurrent()
        {
            lock (_cardLock)
            {
                DismissCurrentLocked();
            }
        }

        /// <summary>
        /// 关闭当前气泡 — 仅在持有 _cardLock 时调用（内部使用）。
        /// 读取并清空 _currentCard，防止重入时重复关闭。
        /// </summary>
        private void DismissCurrentLocked()
        {
            // Must be called with _cardLock held. Taking and nulling the reference first means a
            // second call finds null and returns.
            var card = _currentCard;
            if (card == null) return;

            Logger.Debug("[WhisperCardManager] 关闭当前气泡（新气泡替换）", nameof(DismissCurrentLocked));

            // 先清空引用，防止 card.Close() 期间发生重入
            _currentCard = null;

            try
            {
                // Unsubscribing before Close stops OnCardClosed from running for a card the
                // manager is discarding on purpose.
                card.Closed -= OnCardClosed;
                card.Close();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[WhisperCardManager] 关闭旧气泡失败（已忽略）: {ex.Message}",
                    nameof(DismissCurrentLocked));
            }
        }

        /// <summary>
        /// 气泡自然消失回调：清理引用。
        /// 引用相同时才清空（防止旧卡片关闭时误清当前卡片）。
        /// </summary>
        private void OnCardClosed(object? sender, EventArgs e)
        {
            lock (_cardLock)
            {
                // Closed comes from a card's own fade-out, raised by PlayDismissAnimation. If that
                // card was already replaced, _currentCard points at the newer card and must be
                // kept.
                if (!ReferenceEquals(sender, _currentCard))
                    return;

                Logger.Debug("[WhisperCardManager] 气泡已关闭，清理引用", nameof(OnCardClosed));
                _currentCard = null;
            }
        }
    }
}
