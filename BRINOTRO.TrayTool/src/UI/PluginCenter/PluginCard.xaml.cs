/*
 * A WPF card control that shows one PluginEntry and starts its activation and deactivation.
 * BindEntry subscribes to the entry's PropertyChanged. Each change is moved onto the UI
 * dispatcher: a StatusSummary change takes a light path, and any other property triggers
 * RefreshAll, which rebuilds texts, colours, opacity and button visibility from the entry's Status
 * and descriptor. The toggle and buttons run ActivatePluginAsync or DeactivatePluginAsync, which
 * write Status and LastError back to the entry. The language subscription made in the constructor
 * is removed again in the Unloaded handler.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Plugins;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI.PluginCenter
{
    /// <summary>单张插件卡片：含插件信息、状态徽章和操作按钮。</summary>
    public partial class PluginCard : UserControl
    {
        /// <summary>
        /// Null before BindEntry and after UnbindEntry; both refresh methods and the lifecycle
        /// handlers return early while it is null.
        /// </summary>
        private PluginEntry? _entry;
        /// <summary>
        /// True only while this code sets EnableToggle.IsChecked itself, so the Checked and
        /// Unchecked handlers skip that change instead of activating or deactivating the plugin.
        /// </summary>
        private bool _suppressToggle;
        /// <summary>
        /// Records whether QuickActionsPanel already holds buttons for the current entry, so later
        /// refreshes only update IsEnabled instead of rebuilding the buttons; UnbindEntry resets
        /// it.
        /// </summary>
        private bool _quickActionsBuilt;

        public PluginCard()
        {
            InitializeComponent();
            Unloaded += OnUnloaded;
            BRINOTRO.TrayTool.I18n.LocalizationManager.Instance.LanguageChanged += OnLanguageChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            UnbindEntry();
            BRINOTRO.TrayTool.I18n.LocalizationManager.Instance.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            // Invoke blocks the thread raising LanguageChanged until RefreshAll has re-read every
            // localized string on the UI thread.
            Dispatcher.Invoke(RefreshAll);
        }

        /// <summary>绑定 PluginEntry，建立数据订阅并立即刷新显示。</summary>
        public void BindEntry(PluginEntry entry)
        {
            if (entry == null) return;
            // Rebinding the same instance is ignored, which keeps the handler from being
            // subscribed twice.
            if (ReferenceEquals(_entry, entry)) return;

            // The previous entry is detached first so its property changes no longer redraw this
            // card.
            UnbindEntry();
            _entry = entry;
            _entry.PropertyChanged += OnEntryPropertyChanged;
            RefreshAll();
            AutomationProperties.SetName(this, $"{entry.Descriptor.DisplayName} 插件卡片");
        }

        private void UnbindEntry()
        {
            if (_entry == null) return;
            _entry.PropertyChanged -= OnEntryPropertyChanged;
            _entry = null;
            // Clearing the panel and the flag makes the next bound entry build its own
            // quick-action buttons.
            _quickActionsBuilt = false;
            QuickActionsPanel.Children.Clear();
            QuickActionsPanel.Visibility = Visibility.Collapsed;
        }

        private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                // A StatusSummary change only needs the subtitle and button states. Off the UI
                // thread it is queued at Background priority, below input and rendering, so
                // frequent summary updates stay cheap.
                if (e.PropertyName == nameof(PluginEntry.StatusSummary))
                {
                    if (!Dispatcher.CheckAccess())
                        Dispatcher.InvokeAsync(RefreshStatusSummaryOnly, DispatcherPriority.Background);
                    else
                        RefreshStatusSummaryOnly();
                    return;
                }
                // Any other property name, including a null or empty one, leads to a full redraw
                // at the dispatcher's default priority.
                if (!Dispatcher.CheckAccess())
                    Dispatcher.InvokeAsync(RefreshAll);
                else
                    RefreshAll();
            }
            catch (Exception ex)
            {
                // Any exception from the dispatch or from a synchronous refresh is logged at debug
                // level, and that refresh is dropped.
                Logger.Debug($"[PluginCard] Dispatcher 不可用，跳过刷新: {ex.Message}");
            }
        }

        /// <summary>仅刷新副标题文本和 QuickActions 按钮可用状态。</summary>
        private void RefreshStatusSummaryOnly()
        {
            if (_entry == null) return;

            var summary = _entry.StatusSummary;
            // A null summary becomes empty text and the subtitle collapses.
            StatusSummaryText.Text = summary ?? string.Empty;
            StatusSummaryText.Visibility = string.IsNullOrEmpty(summary)
                ? Visibility.Collapsed : Visibility.Visible;

            if (_entry.Plugin is IPluginQuickActions qaProvider)
            {
                var actions = qaProvider.GetQuickActions();
                // Buttons are matched to actions by index, bounded by the smaller count. With 5
                // actions and 3 buttons, only indexes 0 to 2 are updated.
                for (int i = 0; i < QuickActionsPanel.Children.Count && i < actions.Count; i++)
                {
                    if (QuickActionsPanel.Children[i] is Button btn)
                        btn.IsEnabled = actions[i].GetIsEnabled();
                }
            }
        }

        // UI 刷新

        private void RefreshAll()
        {
            if (_entry == null) return;

            IPluginDescriptor d = _entry.Descriptor;
            PluginStatus      s = _entry.Status;

            IconGlyphText.Text = d.IconGlyph;
            // An empty or unparsable IconColor falls back to the RGB colour 5B6EF5.
            SetForeground(IconGlyphText, d.IconColor,
                Color.FromRgb(0x5B, 0x6E, 0xF5));

            // 卡片透明度（计划中/构建排除 → 半透明）
            CardBorder.Opacity = s switch
            {
                PluginStatus.Planned       => 0.55,
                PluginStatus.BuildExcluded => 0.72,
                _                          => 1.0,
            };

            // The card fades by status: Planned is drawn at 0.55 opacity, BuildExcluded at 0.72,
            // and every other status at full opacity.
            NameText.Text = d.DisplayName;

            StatusBadgeText.Text = _entry.StatusLabel;
            SetForeground(StatusBadgeText, _entry.StatusBadgeColor, Colors.Gray);

            // Version 1.2 in category Tools with hotkey Ctrl+Alt+K and RequiresFull gives "v1.2  ·
            // Tools  ·  Ctrl+Alt+K  ·  FULL".
            var metaParts = new System.Text.StringBuilder(
                $"v{d.Version}  ·  {d.Category}");
            if (!string.IsNullOrEmpty(d.GlobalHotkey))
                metaParts.Append($"  ·  {d.GlobalHotkey}");
            if (d.RequiresFull)
                metaParts.Append("  ·  FULL");
            MetaText.Text = metaParts.ToString();

            // With no description, BuildExcluded gets its own text and every other status falls
            // back to the planned text.
            DescText.Text = !string.IsNullOrEmpty(d.Description) ? d.Description
                : s == PluginStatus.BuildExcluded
                    ? L10n.T("plugincenter.card.desc.build_excluded")
                    : L10n.T("plugincenter.card.desc.planned");

            // The error line appears only when the status is Error and a message exists.
            if (s == PluginStatus.Error && !string.IsNullOrEmpty(_entry.LastError))
            {
                ErrorSummaryText.Text = $"▼ {_entry.LastError}";
                ErrorSummaryText.Visibility = Visibility.Visible;
            }
            else
            {
                ErrorSummaryText.Visibility = Visibility.Collapsed;
            }

            // 运行时状态副标题
            var summary = _entry.StatusSummary;
            // Unlike RefreshStatusSummaryOnly, an empty summary leaves the old Text in place and
            // only collapses the element.
            if (!string.IsNullOrEmpty(summary))
            {
                StatusSummaryText.Text = summary;
                StatusSummaryText.Visibility = Visibility.Visible;
            }
            else
            {
                StatusSummaryText.Visibility = Visibility.Collapsed;
            }

            // 按钮可见性
            bool hasInstance = _entry.Plugin != null;
            // Every action button below requires a plugin instance, so entries without one show
            // only the Learn button, and only when Planned or BuildExcluded.
            bool isActive    = s == PluginStatus.Active;
            bool isInactive  = s == PluginStatus.Inactive;
            bool isError     = s == PluginStatus.Error;
            bool isPlanned   = s == PluginStatus.Planned;
            bool isExcluded  = s == PluginStatus.BuildExcluded;

            OpenBtn.Visibility = (isActive && hasInstance) ? Visibility.Visible : Visibility.Collapsed;

            // Config also stays reachable in Error when the plugin implements IPluginConfigurable.
            // A configurable plugin that failed can therefore still be reconfigured before a
            // retry.
            var showConfig = hasInstance &&
                (isActive || (isError && _entry.Plugin is IPluginConfigurable));
            ConfigBtn.Visibility = showConfig ? Visibility.Visible : Visibility.Collapsed;

            ActivateBtn.Visibility = (isInactive && hasInstance) ? Visibility.Visible : Visibility.Collapsed;
            RetryBtn.Visibility    = (isError    && hasInstance) ? Visibility.Visible : Visibility.Collapsed;

            // Because this uses ??, an empty OpenWindowLabel is shown as an empty caption; only
            // null gets the localized default.
            OpenBtn.Content = d.OpenWindowLabel ?? L10n.T("plugincenter.card.open");
            // Quick actions exist only for Active plugins; any other status clears them.
            RefreshQuickActions(isActive);

            LearnBtn.Visibility = (isPlanned || isExcluded) ? Visibility.Visible : Visibility.Collapsed;
            LearnBtn.Content    = isExcluded
                ? L10n.T("plugincenter.card.howto")
                : L10n.T("plugincenter.card.learn_more");

            // 启停开关
            bool showToggle = (isActive || isInactive || isError) && hasInstance;
            // The toggle is hidden in transitional states such as Activating and Deactivating, and
            // for Planned and BuildExcluded.
            EnableToggle.Visibility  = showToggle ? Visibility.Visible : Visibility.Collapsed;
            EnableToggle.IsEnabled   = !_entry.IsBusy;
            // IsChecked is set under the suppress flag. An Error entry therefore shows unchecked
            // without starting a deactivation through EnableToggle_Unchecked.
            _suppressToggle          = true;
            EnableToggle.IsChecked   = isActive;
            _suppressToggle          = false;

            // The toggle's automation name describes what toggling would do: disable when active,
            // enable otherwise.
            AutomationProperties.SetName(EnableToggle,
                isActive ? string.Format(L10n.T("plugincenter.card.disable"), d.DisplayName)
                         : string.Format(L10n.T("plugincenter.card.enable"), d.DisplayName));
        }

        // 快速操作

        private void RefreshQuickActions(bool isActive)
        {
            // When the plugin is not Active or offers no quick actions, the panel is cleared once
            // and then left alone.
            if (!isActive || _entry?.Plugin is not IPluginQuickActions qaProvider)
            {
                if (_quickActionsBuilt)
                {
                    QuickActionsPanel.Children.Clear();
                    QuickActionsPanel.Visibility = Visibility.Collapsed;
                    _quickActionsBuilt = false;
                }
                return;
            }

            // Once built, the button set stays fixed until deactivation or rebinding, even if the
            // provider later returns different actions; only the enabled states follow.
            if (_quickActionsBuilt)
            {
                var actions = qaProvider.GetQuickActions();
                for (int i = 0; i < QuickActionsPanel.Children.Count && i < actions.Count; i++)
                {
                    if (QuickActionsPanel.Children[i] is Button btn)
                        btn.IsEnabled = actions[i].GetIsEnabled();
                }
                return;
            }

            var newActions = qaProvider.GetQuickActions();
            QuickActionsPanel.Children.Clear();

            // At most three actions become buttons; further ones are never shown or updated.
            foreach (var action in newActions.Take(3))
            {
                // Each button's click handler captures its own action.
                var captured = action;
                var btn = new Button
                {
                    Content = captured.Icon,
                    ToolTip = new ToolTip { Content = captured.Label },
                    IsEnabled = captured.GetIsEnabled(),
                    Width  = 30,
                    Height = 30,
                    Margin = new Thickness(0, 0, 4, 0),
                };

                // FindResource throws when the key is missing; the button then keeps the default
                // button style.
                try { btn.Style = (Style)FindResource("SecondaryBtn"); }
                catch { /* 样式不可用时使用默认 */ }

                // Action failures are logged as warnings and do not reach the dispatcher's
                // unhandled-exception path.
                btn.Click += (_, _) =>
                {
                    try { captured.Execute(); }
                    catch (Exception ex)
                    {
                        Logger.Warning($"[PluginCard] 快速操作失败「{captured.Label}」: {ex.Message}");
                    }
                };

                AutomationProperties.SetName(btn,
                    $"{_entry?.Descriptor.DisplayName} 快速操作 {captured.Label}");
                QuickActionsPanel.Children.Add(btn);
            }

            QuickActionsPanel.Visibility = Visibility.Visible;
            _quickActionsBuilt = true;
        }

        // 按钮事件

        private void OpenBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only a bound entry with a plugin instance can open a window; failures are logged.
            if (_entry?.Plugin == null) return;
            try
            {
                Logger.Info($"[PluginCenter] 打开插件窗口: {_entry.Descriptor.Id}");
                _entry.Plugin.OpenWindow();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[PluginCenter] OpenWindow 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// ActivateBtn and RetryBtn share one path: the task starts at once, and RunAndCatch only
        /// logs a fault.
        /// </summary>
        private void ActivateBtn_Click(object sender, RoutedEventArgs e)
            => RunAndCatch(ActivatePluginAsync(), "激活");

        private void RetryBtn_Click(object sender, RoutedEventArgs e)
            => RunAndCatch(ActivatePluginAsync(), "重试激活");

        /// <summary>
        /// The dedicated config window is preferred; plugins without one get their main window
        /// instead.
        /// </summary>
        private void ConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_entry?.Plugin == null) return;
            try
            {
                if (_entry.Plugin is IPluginConfigurable cfg)
                    cfg.OpenConfigWindow();
                else
                    _entry.Plugin.OpenWindow();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[PluginCenter] ConfigBtn: {ex.Message}");
            }
        }

        private void LearnBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_entry == null) return;
            // BuildExcluded entries get build instructions; every other status, in practice
            // Planned, gets an info box built from LongDescription.
            if (_entry.Status == PluginStatus.BuildExcluded)
            {
                ShowBuildExcludedDialog();
                return;
            }
            var d = _entry.Descriptor;
            MessageBox.Show(
                string.Format(L10n.T("plugincenter.card.planned.body"), d.DisplayName, d.LongDescription, L10n.T("plugincenter.card.planned.closing")),
                string.Format(L10n.T("plugincenter.card.planned.title"), d.DisplayName),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void ShowBuildExcludedDialog()
        {
            if (_entry == null) return;
            var d = _entry.Descriptor;
            // The message lists three build commands, but OK copies only the Release one; Cancel
            // copies nothing.
            var result = MessageBox.Show(
                string.Format(L10n.T("plugincenter.card.excluded.body"),
                    d.DisplayName,
                    L10n.T("plugincenter.card.excluded.status"),
                    L10n.T("plugincenter.card.excluded.separator"),
                    d.Description,
                    string.Format(L10n.T("plugincenter.card.excluded.debug"), "dotnet build"),
                    string.Format(L10n.T("plugincenter.card.excluded.release"), "dotnet build -c Release -p:CubitBar=true"),
                    string.Format(L10n.T("plugincenter.card.excluded.full"), "dotnet build -p:BrinotroFull=true -p:CubitBar=true"),
                    L10n.T("plugincenter.card.excluded.copy_hint")),
                string.Format(L10n.T("plugincenter.card.excluded.title"), d.DisplayName),
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.OK)
            {
                try
                {
                    // Clipboard access throws if another process holds the clipboard; the failure
                    // is only logged.
                    Clipboard.SetText("dotnet build -c Release -p:CubitBar=true");
                    Logger.Info("[PluginCenter] 构建命令已复制到剪贴板: dotnet build -c Release -p:CubitBar=true");
                }
                catch (Exception ex)
                {
                    Logger.Warning($"[PluginCenter] 复制到剪贴板失败: {ex.Message}");
                }
            }
        }

        private void EnableToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Programmatic IsChecked changes made under the suppress flag end here without any
            // action.
            if (_suppressToggle) return;
            RunAndCatch(ActivatePluginAsync(), "开关激活");
        }

        private void EnableToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressToggle) return;
            RunAndCatch(DeactivatePluginAsync(), "开关停用");
        }

        // 插件生命周期操作

        private async System.Threading.Tasks.Task ActivatePluginAsync()
        {
            // Returns while the entry reports IsBusy, so repeated clicks during an operation do
            // nothing.
            if (_entry?.Plugin == null) return;
            if (_entry.IsBusy) return;

            // An already active plugin just has its window opened, and any failure is ignored.
            if (_entry.Status == PluginStatus.Active)
            {
                try { _entry.Plugin.OpenWindow(); } catch { /* 打开窗口失败静默忽略 */ }
                return;
            }

            Logger.Info($"[PluginCenter] 激活插件: {_entry.Descriptor.Id}");
            // LastError is cleared before the await so a retry does not keep showing the old
            // error.
            _entry.Status    = PluginStatus.Activating;
            _entry.LastError = null;
            // Local copies keep the result tied to this entry even if the card is rebound or
            // unbound during the await.
            var entry  = _entry;
            var plugin = _entry.Plugin;

            try
            {
                await plugin.ActivateAsync();
                // The result overwrites Status only if it is still Activating, so a status set
                // elsewhere during the await is kept. Otherwise IsActivated picks Active or
                // Inactive.
                if (entry.Status == PluginStatus.Activating)
                    entry.Status = plugin.IsActivated
                        ? PluginStatus.Active : PluginStatus.Inactive;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[PluginCenter] 激活失败: {entry.Descriptor.Id}  {ex.Message}");
                // A thrown activation becomes Error with its message, which RefreshAll shows under
                // the card.
                entry.Status    = PluginStatus.Error;
                entry.LastError = ex.Message;
            }
        }

        private async System.Threading.Tasks.Task DeactivatePluginAsync()
        {
            if (_entry?.Plugin == null) return;
            // Only an Active plugin can be deactivated; other states return silently.
            if (_entry.Status != PluginStatus.Active) return;

            var displayName = _entry.Descriptor.DisplayName;
            var result = MessageBox.Show(
                string.Format(L10n.T("plugincenter.card.deactivate.confirm"), displayName),
                L10n.T("plugincenter.card.deactivate.title"),
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            // On Cancel the toggle is already unchecked by the click, so it is re-checked under
            // the suppress flag without starting another activation.
            if (result != MessageBoxResult.OK)
            {
                _suppressToggle        = true;
                EnableToggle.IsChecked = true;
                _suppressToggle        = false;
                return;
            }

            Logger.Info($"[PluginCenter] 停用插件: {_entry.Descriptor.Id}");
            _entry.Status = PluginStatus.Deactivating;
            var entry  = _entry;
            var plugin = _entry.Plugin;

            try
            {
                await plugin.DeactivateAsync();
                // As in activation, a status changed elsewhere during the await is not
                // overwritten.
                if (entry.Status == PluginStatus.Deactivating)
                    entry.Status = PluginStatus.Inactive;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[PluginCenter] 停用失败: {entry.Descriptor.Id}  {ex.Message}");
                entry.Status    = PluginStatus.Error;
                entry.LastError = ex.Message;
            }
        }

        // 辅助

        private static void RunAndCatch(System.Threading.Tasks.Task task, string context)
        {
            // The continuation runs only on fault and on the thread pool. It logs the innermost
            // exception message, so the fault does not go unobserved.
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    Logger.Warning($"[PluginCard] {context} 异步操作异常: {t.Exception?.GetBaseException().Message}");
            }, System.Threading.CancellationToken.None,
               TaskContinuationOptions.OnlyOnFaulted,
               TaskScheduler.Default);
        }

        private static void SetForeground(TextBlock tb, string hexColor, Color fallback)
        {
            // An empty colour uses the fallback directly. Otherwise ColorConverter accepts forms
            // such as "#RRGGBB", "#AARRGGBB" or a named colour, and any parse failure also falls
            // back. A new brush is created on every call.
            if (string.IsNullOrEmpty(hexColor))
            {
                tb.Foreground = new SolidColorBrush(fallback);
                return;
            }
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(hexColor);
                tb.Foreground = new SolidColorBrush(color);
            }
            catch
            {
                tb.Foreground = new SolidColorBrush(fallback);
            }
        }
    }
}
