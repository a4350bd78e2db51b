/*
 * Code-behind for the plugin center window, kept to a single instance through the static _instance
 * field and ShowWindow. On load it sizes the window to the work area, subscribes to changes in the
 * PluginRegistry entries, and builds the card list; a language change runs RefreshStrings, which
 * relabels the controls and rebuilds the list. RebuildCardList clears both panels, splits registry
 * entries into non-Planned and Planned groups, sorts each, adds one PluginCard per entry, and
 * derives the empty state, status bar and toolbar label from the counts. OnClosed removes the
 * handlers added in the constructor and OnLoaded and clears _instance, so the next ShowWindow
 * builds a new window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRINOTRO.TrayTool.Plugins;
using BRINOTRO.TrayTool.UI.Library;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI.PluginCenter
{
    /// <summary>
    /// 插件中心主窗口
    ///
    ///   - 品牌头
    ///   - 工具栏按钮组（打开插件库 / TT 精灵 / 模板中心）
    ///   - 搜索框
    ///   - 分组头："插件" + "规划中" 两组
    ///   - 自定义最小化 / 关闭按钮
    /// </summary>
    public partial class PluginCenterWindow : Window
    {
        /// <summary>
        /// The one window to reuse; ShowWindow sets it and OnClosed sets it back to null.
        /// </summary>
        private static PluginCenterWindow? _instance;

        public static void ShowWindow()
        {
            // A window that exists but is not loaded is not reused: it is closed and replaced by a
            // new one.
            if (_instance == null || !_instance.IsLoaded)
            {
                // The null-conditional call skips Close on the first open, when no window exists
                // yet.
                _instance?.Close();
                _instance = new PluginCenterWindow();
                _instance.Show();
            }
            else
            {
                // A live window is reused: it is brought to the front, restored from minimized or
                // maximized, and shown again if hidden.
                _instance.Activate();
                _instance.WindowState = WindowState.Normal;
                if (!_instance.IsVisible) _instance.Show();
            }
        }

        /// <summary>
        /// Private, so new windows are made only through ShowWindow.
        /// </summary>
        private PluginCenterWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += OnClosed;
            KeyDown += OnKeyDown;
            // The localization manager is a long-lived singleton, so OnClosed must remove this
            // handler or the closed window would keep receiving language changes.
            I18n.LocalizationManager.Instance.LanguageChanged += RefreshStrings;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Logger.Debug("[PluginCenter] 窗口已加载", "OnLoaded");

            // The version label is a fixed literal, not read from the assembly.
            VersionText.Text = "v2.1.5.0  [Full + CubitBar]";
            ApplyPreferredSize();

            // 事件驱动：随时响应 Registry 变更（含热插拔）
            PluginRegistry.Instance.Entries.CollectionChanged += OnEntriesChanged;

            // 初始化时刷新一次数据
            RebuildCardList();
        }

        private void ApplyPreferredSize()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                // Height fills the work area less 16 px but never goes below MinHeight; a work
                // area 1040 high gives 1024.
                double h = Math.Max(MinHeight, wa.Height - 16);
                // Width is the work-area width less 16, raised to MinWidth and then capped at
                // 1020; a 1920-wide work area gives min(1020, 1904) = 1020.
                double w = Math.Min(1020, Math.Max(MinWidth, wa.Width - 16));
                Height = h;
                Width = w;
                // Centers inside the work area, offset by its Left and Top so the window stays off
                // a taskbar docked at the top or left.
                Left = wa.Left + (wa.Width - w) / 2;
                Top = wa.Top + (wa.Height - h) / 2;
                Logger.Debug($"[PluginCenter] 应用默认尺寸 {w:F0}×{h:F0}（工作区 {wa.Width:F0}×{wa.Height:F0}）", "ApplyPreferredSize");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[PluginCenter] 默认尺寸应用失败，使用 XAML 默认值: {ex.Message}", "ApplyPreferredSize");
            }
        }

        /// <summary>
        /// Each toolbar handler catches and logs its own exception, so a window that fails to open
        /// does not take down the click event.
        /// </summary>
        private void OpenLibraryBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Info("[PluginCenter] 打开插件库", "OpenLibraryBtn_Click");
                Library.PluginLibraryWindow.ShowWindow();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[PluginCenter] 打开插件库失败", "OpenLibraryBtn_Click");
            }
        }

        private void OpenSpriteBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Info("[PluginCenter] 打开 TT 精灵", "OpenSpriteBtn_Click");
                Sprite.SpriteWindow.ShowWindow();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[PluginCenter] 打开 TT 精灵失败", "OpenSpriteBtn_Click");
            }
        }

        private void OpenWorkflowCenterBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Info("[PluginCenter] 打开模板中心", "OpenWorkflowCenterBtn_Click");
                WorkflowCenter.WorkflowCenterWindow.ShowWindow();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[PluginCenter] 打开模板中心失败", "OpenWorkflowCenterBtn_Click");
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            Logger.Debug("[PluginCenter] 窗口关闭，清理事件订阅", "OnClosed");
            Loaded -= OnLoaded;
            Closed -= OnClosed;
            KeyDown -= OnKeyDown;
            I18n.LocalizationManager.Instance.LanguageChanged -= RefreshStrings;
            PluginRegistry.Instance.Entries.CollectionChanged -= OnEntriesChanged;
            // Once cleared, the next ShowWindow creates a fresh window rather than activating this
            // closed one.
            _instance = null;
        }

        /// <summary>刷新所有需要动态本地化的文字（语言切换时调用）。</summary>
        private void RefreshStrings()
        {
            // Each named element is null-checked before use; without the root window nothing is
            // updated and no rebuild happens.
            if (RootWindow == null) return;
            RootWindow.Title = I18n.L10n.T("plugincenter.window.title");
            if (BrandText != null) BrandText.Text = I18n.L10n.T("plugincenter.window.brand");
            if (LibraryBtnLabel != null) LibraryBtnLabel.Text = I18n.L10n.T("menu.library");
            if (SpriteBtnLabel != null) SpriteBtnLabel.Text = I18n.L10n.T("menu.sprite");
            if (WorkflowBtnLabel != null) WorkflowBtnLabel.Text = I18n.L10n.T("menu.workflowcenter");
            if (SearchPlaceholder != null) SearchPlaceholder.Text = I18n.L10n.T("plugincenter.window.search_placeholder");
            if (EmptyTitle != null) EmptyTitle.Text = I18n.L10n.T("plugincenter.window.empty_title");
            if (EmptyHint != null) EmptyHint.Text = I18n.L10n.T("plugincenter.window.empty_hint");
            if (InstalledGroupHeader != null) InstalledGroupHeader.Text = I18n.L10n.T("plugincenter.window.group.installed");
            if (PlannedGroupHeader != null) PlannedGroupHeader.Text = I18n.L10n.T("plugincenter.window.group.planned");
            RebuildCardList();  // 重建卡片（statusbar 文本 + group header 刷新）
        }

        /// <summary>
        /// Any change, whether add, remove or reset, rebuilds the whole list; the event arguments
        /// are not inspected.
        /// </summary>
        private void OnEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RebuildCardList();
        }

        private void RebuildCardList()
        {
            // Each rebuild starts empty, so old cards are dropped and new ones are created for
            // every entry.
            InstalledCardsPanel.Children.Clear();
            PlannedCardsPanel.Children.Clear();

            // Both groups come from this single GetAll result.
            var all = PluginRegistry.Instance.GetAll();

            // 分组：installed（非 planned）+ planned
            var installed = all
                .Where(e => e.Status != PluginStatus.Planned)
                .ToList();

            // The two filters are complements, so each entry lands in exactly one group.
            var planned = all
                .Where(e => e.Status == PluginStatus.Planned)
                .ToList();

            // 排序：已安装按「active 优先，其次按名称」
            var sortedInstalled = installed
                .OrderByDescending(e => e.Status == PluginStatus.Active)
                .ThenBy(e => e.Descriptor.DisplayName)
                .ToList();

            // 渲染 installed 分组
            InstalledGroupHeader.Visibility = sortedInstalled.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Cards are added in sorted order: false sorts before true, so descending on the
            // Active test puts active entries first, then the rest by DisplayName.
            foreach (var entry in sortedInstalled)
            {
                var card = new PluginCard();
                card.BindEntry(entry);
                InstalledCardsPanel.Children.Add(card);
            }

            // 渲染 planned 分组
            var sortedPlanned = planned.OrderBy(e => e.Descriptor.DisplayName).ToList();

            // A Collapsed header takes no layout space when its group is empty.
            PlannedGroupHeader.Visibility = sortedPlanned.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            foreach (var entry in sortedPlanned)
            {
                var card = new PluginCard();
                card.BindEntry(entry);
                PlannedCardsPanel.Children.Add(card);
            }

            // 空态
            bool anyCards = sortedInstalled.Count > 0 || sortedPlanned.Count > 0;
            // The empty state shows only when both groups have no cards.
            EmptyState.Visibility = anyCards ? Visibility.Collapsed : Visibility.Visible;

            // 状态栏
            int activeCount = sortedInstalled.Count(e => e.Status == PluginStatus.Active);
            // Error and active counts cover only the installed group; planned entries are never
            // counted.
            int errorCount = sortedInstalled.Count(e => e.Status == PluginStatus.Error);

            // An error takes priority: with 3 active and 1 error the with_error format gets 3 and
            // 1; with no errors but active entries it shows the active count; otherwise it shows
            // the total installed.
            StatusBarText.Text = errorCount > 0
                ? string.Format(I18n.L10n.T("plugincenter.statusbar.with_error"), activeCount, errorCount)
                : activeCount > 0
                    ? string.Format(I18n.L10n.T("plugincenter.statusbar.active"), activeCount)
                    : string.Format(I18n.L10n.T("plugincenter.statusbar.installed"), sortedInstalled.Count);

            // 工具栏 group label
            int bsExcluded = sortedInstalled.Count(e => e.Status == PluginStatus.BuildExcluded);
            // Everything except BuildExcluded counts here, including Error; with 5 installed and 2
            // excluded the label gets 3, plus the excluded text for 2 after a spaced plus sign,
            // and with none excluded that second argument is empty.
            int activeOrOthers = sortedInstalled.Count - bsExcluded;
            // With no installed entries the label falls back to the installed group heading text.
            ToolbarGroupLabel.Text = sortedInstalled.Count > 0
                ? string.Format(I18n.L10n.T("plugincenter.toolbar.group"),
                    activeOrOthers,
                    bsExcluded > 0 ? "  +  " + string.Format(I18n.L10n.T("plugincenter.toolbar.excluded"), bsExcluded) : "")
                : I18n.L10n.T("plugincenter.window.group.installed");

            Logger.Debug(
                $"[PluginCenter] 卡片列表已重建  installed={sortedInstalled.Count}  " +
                $"planned={sortedPlanned.Count}  active={activeCount}  error={errorCount}",
                "RebuildCardList");
        }

        /// <summary>拖拽顶部栏移动窗口</summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, so it is called only while the
            // button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>最小化到任务栏</summary>
        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>关闭窗口（自定义右上角按钮）</summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closed, so the button, Escape and the system close all go through the
            // same OnClosed cleanup.
            Close();
        }

        /// <summary>键盘快捷键：Escape 关闭窗口</summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape is handled; all other keys pass through untouched.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
