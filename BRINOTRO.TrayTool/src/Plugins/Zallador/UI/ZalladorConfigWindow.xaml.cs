/*
 * Hosts a WPF settings dialog that edits a cloned draft of the plugin settings across five pages,
 * and writes back to the settings store only through Apply. The constructor clones the stored
 * settings and builds the combo boxes and genre checkboxes before loading draft values into them.
 * It then fills the read-only security, harvest-sink, diagnostics and template sections. The
 * _loading flag makes the genre-checkbox handler ignore checks set by code during loading or
 * template application; afterwards each genre is replayed through OnTypeToggled to settle the lock
 * states and the hint. Apply collects the controls into the draft, repairs it, replaces the stored
 * settings and reloads the controls from the stored copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

namespace BRINOTRO.TrayTool.Plugins.Zallador.UI
{
    // 寰舆台 · 配置窗
    //
    // 把「常规 / 参数 / 收割 / 安全 / 诊断」几摞设置分页放开。
    //
    // 它编辑的是 Settings 的一份**草稿**：点「确定」或「应用」才整体替换并落盘，「取消」什么都
    // 不碰。
    public partial class ZalladorConfigWindow : Window
    {
        /// <summary>
        /// Cap on preferred genres. SyncLockOut treats a group as full once its checked count
        /// reaches this value, so with 5 checked, every unchecked preference box is disabled.
        /// </summary>
        private const int ContentTypesMax = 5;
        /// <summary>
        /// Cap on blocked genres, enforced the same way for the blocked group.
        /// </summary>
        private const int BlockedTypesMax = 12;

        /// <summary>
        /// _navButtons and _pages are aligned by index: entry i of one list belongs to entry i of
        /// the other, which Nav_Click relies on.
        /// </summary>
        private readonly List<Button> _navButtons = new List<Button>();
        private readonly List<StackPanel> _pages = new List<StackPanel>();

        /// <summary>
        /// Working copy of the settings. Control edits land here and reach the store only via
        /// Apply, so Cancel simply drops them.
        /// </summary>
        private ZalladorSettings _draft;
        /// <summary>
        /// AllowAutoplay as last loaded from the draft; OnAutoplayToggled compares the checkbox
        /// against it.
        /// </summary>
        private bool _autoplayOnOpen;
        /// <summary>
        /// Starts true so that Checked/Unchecked events raised while the window is being built are
        /// ignored by OnTypeToggled; the constructor clears it in its finally block.
        /// </summary>
        private bool _loading = true;

        // 两组复选项都以题材值为键：这里收集全部实例供读写。
        private readonly Dictionary<string, CheckBox> _typeChecks =
            new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both dictionaries use a case-insensitive comparer, so a stored genre id that differs
        /// only in case still finds its checkbox.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _blockedChecks =
            new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);

        internal ZalladorConfigWindow()
        {
            InitializeComponent();

            // XAML 里 Nav/Page 是平铺定义的，这里收拢成按下标对齐的两组，切换页签时一次遍历。
            _navButtons.AddRange(new[] { NavGeneral, NavParams, NavHarvest, NavSecurity, NavDiag });
            _pages.AddRange(new[] { PageGeneral, PageParams, PageHarvest, PageSecurity, PageDiag });

            // Cloned so that edits never touch the live settings object until Apply replaces it.
            _draft = ZalladorSettingsStore.Instance.Current.Clone();

            // Order matters: the combos and checkboxes must exist before LoadDraftIntoUi selects
            // and checks them. A failure in any build step is logged, and the window still opens
            // with whatever was built by then.
            try
            {
                BuildCombos();
                BuildTypeCheckboxes();
                LoadDraftIntoUi();
                BuildSecurityPage();
                BuildDiagPage();
                BuildTemplateList();
                BuildSinkList();
            }
            catch (Exception ex)
            {
                ZalladorLogger.Ui.Exception(ex, "配置窗初始化失败");
            }
            finally
            {
                // LoadDraftIntoUi leaves _loading true when it returns, so user clicks only start
                // being handled once this line runs.
                _loading = false;
            }
            TxtFooterHint.Text = "设置文件：" + ZalladorConstants.SettingsPath;
        }

        // ==================================================================
        // 页签切换
        // ==================================================================
        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons registered in _navButtons switch pages; any other sender is ignored.
            var btn = sender as Button;
            if (btn == null) return;
            int idx = _navButtons.IndexOf(btn);
            if (idx < 0) return;
            // Tag becomes "on" for the chosen button and empty for the rest, and only the matching
            // page stays visible. For example, clicking NavHarvest gives idx 2 and shows
            // PageHarvest.
            for (int i = 0; i < _navButtons.Count; i++)
            {
                _navButtons[i].Tag = i == idx ? "on" : string.Empty;
                _pages[i].Visibility = i == idx ? Visibility.Visible : Visibility.Collapsed;
            }
            // 诊断页的运行状态要**进页时刷新** —— 用户常在别处操作之后才回来看。
            if (idx == 4) BuildDiagPage();
        }

        // ==================================================================
        // 构建与绑定
        // ==================================================================
        private void BuildCombos()
        {
            Fill(CmbScenario, ZalladorParamSpec.UsageScenario);
            Fill(CmbStyle, ZalladorParamSpec.NarrativeStyle);
            Fill(CmbDuration, ZalladorParamSpec.ContentDuration);
            Fill(CmbLanguage, ZalladorParamSpec.PrefLanguage);
            Fill(CmbTheme, ZalladorParamSpec.VisualTheme);
            Fill(CmbSocial, ZalladorParamSpec.SocialMode);

            // The section list comes from the endpoint registry rather than the param spec, so it
            // is filled separately and keyed by section id.
            CmbDefaultSection.Items.Clear();
            foreach (var s in ZalladorEndpointRegistry.Instance.NavigableSections)
            {
                CmbDefaultSection.Items.Add(new ComboItem(s.Id, s.Glyph + " " + s.DisplayName));
            }
        }

        private void BuildTypeCheckboxes()
        {
            // Clearing first lets the method rebuild from scratch. Each genre gets two checkboxes,
            // one in each panel, both keyed by the same genre value.
            PanelContentTypes.Children.Clear();
            PanelBlockedTypes.Children.Clear();
            _typeChecks.Clear();
            _blockedChecks.Clear();

            foreach (string t in ZalladorParamSpec.ContentTypeId)
            {
                var valueCb = MakeCheck(t);
                // Both Checked and Unchecked go to OnTypeToggled with the group flag. Because t is
                // captured per loop iteration, each handler knows its own genre.
                valueCb.Checked += (_, _) => OnTypeToggled(t, isBlocked: false);
                valueCb.Unchecked += (_, _) => OnTypeToggled(t, isBlocked: false);
                _typeChecks[t] = valueCb;
                PanelContentTypes.Children.Add(valueCb);

                var blockedCb = MakeCheck(t);
                blockedCb.Checked += (_, _) => OnTypeToggled(t, isBlocked: true);
                blockedCb.Unchecked += (_, _) => OnTypeToggled(t, isBlocked: true);
                _blockedChecks[t] = blockedCb;
                PanelBlockedTypes.Children.Add(blockedCb);
            }
        }

        private static CheckBox MakeCheck(string value)
        {
            // The raw value is kept in Tag, and the display text comes from
            // ZalladorParamSpec.Label.
            return new CheckBox
            {
                Content = ZalladorParamSpec.Label(value),
                Tag = value,
                Foreground = new SolidColorBrush(Color.FromRgb(214, 222, 232)),
                FontSize = 12,
                Margin = new Thickness(0, 4, 16, 4),
                MinWidth = 92,
            };
        }

        // 两个复选组互斥：同一题材不能既在偏好里又在屏蔽里。
        //
        // 我们不能「禁掉」另一整组 —— 它同样要能编辑。所以做成：点上一侧即清掉并锁住另一侧
        // 的同一项，取消后再解锁；任一组选满时由 SyncLockOut 锁住该组里未选的项。
        private void OnTypeToggled(string value, bool isBlocked)
        {
            // Ignored while the draft is loading or a template is being applied; those callers
            // replay every genre afterwards with _loading false.
            if (_loading) return;

            var self = isBlocked ? _blockedChecks : _typeChecks;
            var other = isBlocked ? _typeChecks : _blockedChecks;

            // Unchecking the other side here raises its Unchecked event, which re-enters this
            // method for the other group before the disable below runs.
            if (self[value].IsChecked == true)
            {
                // 点上即清除另一侧：另一侧不再有这一项。
                other[value].IsChecked = false;
                other[value].IsEnabled = false;
            }
            else
            {
                // Re-enabling here can be undone by SyncLockOut just below if the other group is
                // already full.
                other[value].IsEnabled = true;
            }
            // Both groups are re-synced on every toggle, because a change in one group decides
            // which boxes in the other stay enabled.
            SyncLockOut(_typeChecks, ContentTypesMax, _blockedChecks);
            SyncLockOut(_blockedChecks, BlockedTypesMax, _typeChecks);

            // The hint tests n >= max, so a count above the cap, which is possible after applying
            // a template, still shows the full message.
            int n = _typeChecks.Values.Count(c => c.IsChecked == true);
            TxtTypesHint.Text = n >= ContentTypesMax
                ? $"已选满 {ContentTypesMax} 项 —— 取消一项才能再选。首项权重最高。"
                : $"最多 {ContentTypesMax} 项（已选 {n}），首项权重最高。与下方「屏蔽题材」互斥。";
        }

        // 一侧选满就锁这一侧里**没被选中**的项；取消到不满就解锁。已选中的留可点 —— 否则
        // 选满时就再也取不掉了。另一侧已选的同一项也保持锁住。
        private static void SyncLockOut(Dictionary<string, CheckBox> group, int max,
            Dictionary<string, CheckBox> other)
        {
            // Checked boxes always stay enabled. Unchecked ones are enabled only while the group
            // is below max and the same genre is not checked in the other group. For example, with
            // 5 preferences checked, all unchecked preference boxes are disabled.
            int n = group.Values.Count(c => c.IsChecked == true);
            bool full = n >= max;
            foreach (var kv in group)
            {
                if (kv.Value.IsChecked == true) { kv.Value.IsEnabled = true; continue; }
                kv.Value.IsEnabled = !full && other[kv.Key].IsChecked != true;
            }
        }

        /// <summary>
        /// Callers must have built the combos and checkboxes first, and must hold _loading true so
        /// that the checkbox events raised here are ignored.
        /// </summary>
        private void LoadDraftIntoUi()
        {
            ChkOpenOnActivate.IsChecked = _draft.OpenWindowOnActivate;
            ChkRememberBounds.IsChecked = _draft.RememberWindowBounds;
            TxtSiteOrigin.Text = _draft.SiteOrigin;
            ChkLocalDev.IsChecked = _draft.EnableLocalDevOrigin;

            // SelectCombo falls back to the first item when the stored value is not in the list,
            // so an unknown id shows the first option instead of a blank.
            SelectCombo(CmbDefaultSection, _draft.DefaultSectionId);
            SelectCombo(CmbScenario, _draft.PrefUsageScenario);
            SelectCombo(CmbStyle, _draft.PrefNarrativeStyle);
            SelectCombo(CmbDuration, _draft.PrefContentDuration);
            SelectCombo(CmbLanguage, _draft.PrefLanguage);
            SelectCombo(CmbTheme, _draft.PrefVisualTheme);
            SelectCombo(CmbSocial, _draft.PrefSocialMode);

            // Boxes are only ever checked here, never unchecked; genre ids that have no checkbox
            // are skipped by TryGetValue.
            foreach (string t in _draft.PrefContentTypes)
            {
                CheckBox cb;
                if (_typeChecks.TryGetValue(t, out cb)) cb.IsChecked = true;
            }
            foreach (string t in _draft.PrefBlockedTypes)
            {
                CheckBox cb;
                if (_blockedChecks.TryGetValue(t, out cb)) cb.IsChecked = true;
            }
            ChkAutoHarvest.IsChecked = _draft.AutoHarvest;
            ChkKeepAudio.IsChecked = _draft.KeepAudio;
            ChkAllowAutoplay.IsChecked = _draft.AllowAutoplay;
            _autoplayOnOpen = _draft.AllowAutoplay;

            // 播放策略改过就显示提示（见 OnAutoplayToggled）。
            // _autoplayOnOpen 记**载入时**的值，而不是上一次切换前的值，否则「切两次回到原值」
            // 会误报。
            ChkAllowAutoplay.Checked += OnAutoplayToggled;
            ChkAllowAutoplay.Unchecked += OnAutoplayToggled;
            ChkFilterByOwner.IsChecked = _draft.FilterByOwner;
            ChkFilterSubRes.IsChecked = _draft.FilterSubResources;
            ChkDiagLog.IsChecked = _draft.DiagFileLogging;

            TxtHotkey.Text = "Ctrl+Alt+O（切换窗口显示）";
            TxtSpecVersion.Text = "OPS v1 · 与上游一致";

            var store = ZalladorStoryStore.Instance;
            var geo = ZalladorGeoIndex.Instance;
            // Library and spatial-index counts are read once here; BtnRebuildIndex_Click writes
            // the same line again after a rebuild.
            TxtLibraryStat.Text = $"{store.Count} 篇（有声 {store.AudioCount}）· {ZalladorStoryStore.FormatSize(store.TotalBytes)}\u3000" +
                $"空间索引 {geo.CellCount} 格 / {geo.IndexedCount} 篇（未定位 {geo.UnlocatedCount}）";

            var s = ZalladorAtlasPlugin.Instance.SessionState;
            // SessionTier is appended in parentheses only when signed in and non-empty. Any state
            // other than the three named ones shows as not detected.
            TxtSessionState.Text = s == ZalladorSessionState.SignedIn
                ? "已登录" + (string.IsNullOrEmpty(ZalladorAtlasPlugin.Instance.SessionTier)
                    ? ""
                    : "（" + ZalladorAtlasPlugin.Instance.SessionTier + "）")
                : s == ZalladorSessionState.SignedOut ? "未登录"
                : s == ZalladorSessionState.Expired ? "会话已过期"
                : "未检测";

            // 互斥提示随已选项刷新一次
            _loading = false;
            // During the replay, a genre found in both draft lists is kept as a preference:
            // handling its checked preference box unchecks the blocked one. Restoring _loading to
            // true leaves clearing it to the caller, as the constructor and Apply both do.
            foreach (string t in ZalladorParamSpec.ContentTypeId) OnTypeToggled(t, isBlocked: false);
            _loading = true;
        }

        private void OnAutoplayToggled(object sender, RoutedEventArgs e)
        {
            if (TxtAutoplayHint == null) return;
            bool changed = (ChkAllowAutoplay.IsChecked == true) != _autoplayOnOpen;
            TxtAutoplayHint.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Copies every control back into _draft without validation. Apply runs ValidateAndRepair
        /// afterwards, while BtnSaveTemplate_Click uses the collected values directly.
        /// </summary>
        private void CollectUiIntoDraft()
        {
            _draft.OpenWindowOnActivate = ChkOpenOnActivate.IsChecked == true;
            _draft.RememberWindowBounds = ChkRememberBounds.IsChecked == true;
            // The origin text is trimmed; the literal fallback applies only when Text is null.
            _draft.SiteOrigin = TxtSiteOrigin.Text?.Trim() ?? "https://zallador.com";
            _draft.EnableLocalDevOrigin = ChkLocalDev.IsChecked == true;

            // When a combo has no selection, SelectedValue returns null and the previous draft
            // value is kept.
            _draft.DefaultSectionId = SelectedValue(CmbDefaultSection) ?? _draft.DefaultSectionId;
            _draft.PrefUsageScenario = SelectedValue(CmbScenario) ?? _draft.PrefUsageScenario;
            _draft.PrefNarrativeStyle = SelectedValue(CmbStyle) ?? _draft.PrefNarrativeStyle;
            _draft.PrefContentDuration = SelectedValue(CmbDuration) ?? _draft.PrefContentDuration;
            _draft.PrefLanguage = SelectedValue(CmbLanguage) ?? _draft.PrefLanguage;
            _draft.PrefVisualTheme = SelectedValue(CmbTheme) ?? _draft.PrefVisualTheme;
            _draft.PrefSocialMode = SelectedValue(CmbSocial) ?? _draft.PrefSocialMode;

            // Both lists are rebuilt from whichever boxes are checked, in the dictionary's
            // enumeration order.
            _draft.PrefContentTypes = _typeChecks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();
            _draft.PrefBlockedTypes = _blockedChecks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();
            _draft.AutoHarvest = ChkAutoHarvest.IsChecked == true;
            _draft.KeepAudio = ChkKeepAudio.IsChecked == true;
            _draft.AllowAutoplay = ChkAllowAutoplay.IsChecked == true;
            _draft.FilterByOwner = ChkFilterByOwner.IsChecked == true;
            _draft.FilterSubResources = ChkFilterSubRes.IsChecked == true;
            _draft.DiagFileLogging = ChkDiagLog.IsChecked == true;
        }

        // ==================================================================
        // 模板
        // ==================================================================
        // 只套用到参数面板（场景 / 风格 / 时长 / 语言 / 主题 / 题材），有意**不碰不相干的东西**：
        // 站点域名、收割开关都和「想要什么样的故事」无关，混进去只会让用户
        // 分不清「套模板」到底改了什么。
        private void BuildTemplateList()
        {
            // Called again after a delete or a save so that the list matches the template store.
            PanelTemplates.Children.Clear();
            foreach (var t in ZalladorTemplateStore.Instance.All)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4), LastChildFill = false };

                var apply = new Button
                {
                    Content = t.Emoji + " " + t.Name,
                    MinWidth = 96,
                    Height = 26,
                    FontSize = 12,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Foreground = new SolidColorBrush(Color.FromRgb(214, 222, 232)),
                    Background = new SolidColorBrush(Color.FromRgb(24, 32, 41)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(40, 49, 61)),
                    BorderThickness = new Thickness(1),
                    ToolTip = t.Description + "\n应用后会覆盖上方各项偏好",
                };
                // This single captured reference serves both the apply handler and the delete
                // handler below.
                var captured = t;
                apply.Click += (_, _) => ApplyTemplate(captured);
                DockPanel.SetDock(apply, Dock.Left);
                row.Children.Add(apply);

                var desc = new TextBlock
                {
                    Text = t.Prefs.ToHuman(),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(90, 102, 117)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                row.Children.Add(desc);

                if (!t.IsBuiltIn)
                {
                    // 内置模板不给删除入口。
                    var del = new Button
                    {
                        Content = "删",
                        Width = 34,
                        Height = 26,
                        FontSize = 11,
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Foreground = new SolidColorBrush(Color.FromRgb(217, 112, 112)),
                        Background = new SolidColorBrush(Color.FromRgb(24, 32, 41)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(40, 49, 61)),
                        BorderThickness = new Thickness(1),
                    };
                    del.Click += (_, _) =>
                    {
                        // On success the whole list is rebuilt; on failure the store's message is
                        // shown and the list is left as it is.
                        var r = ZalladorTemplateStore.Instance.Delete(captured.Id);
                        if (r.Ok) { BuildTemplateList(); }
                        else MessageBox.Show(this, r.Message, "删除模板", MessageBoxButton.OK, MessageBoxImage.Information);
                    };
                    DockPanel.SetDock(del, Dock.Right);
                    row.Children.Add(del);
                }

                PanelTemplates.Children.Add(row);
            }
        }

        /// <summary>
        /// 把模板里的参数**套到表单里**。刻意不直接改 Settings：套用只是
        /// 「把这些值填进表单」，用户还没确认前不该落盘 —— 否则点一下模板就改了配置，
        /// 与「取消什么都不碰」的承诺矛盾。
        /// </summary>
        private void ApplyTemplate(ZalladorTemplate t)
        {
            // _loading suppresses the exclusion handler while boxes are cleared and checked in
            // bulk, and the finally clears it even if a selection throws.
            _loading = true;
            try
            {
                var p = t.Prefs;
                // An empty template field leaves the current selection, and TrySelectCombo also
                // leaves it when the value is not offered. The social-mode combo and the blocked
                // genres are never touched here.
                if (!string.IsNullOrEmpty(p.UsageScenario)) TrySelectCombo(CmbScenario, p.UsageScenario);
                if (!string.IsNullOrEmpty(p.NarrativeStyle)) TrySelectCombo(CmbStyle, p.NarrativeStyle);
                if (!string.IsNullOrEmpty(p.ContentDuration)) TrySelectCombo(CmbDuration, p.ContentDuration);
                if (!string.IsNullOrEmpty(p.Language)) TrySelectCombo(CmbLanguage, p.Language);
                if (!string.IsNullOrEmpty(p.VisualTheme)) TrySelectCombo(CmbTheme, p.VisualTheme);

                // 题材先全部清掉，再按模板打钩；认不出的值跳过。
                foreach (var kv in _typeChecks) kv.Value.IsChecked = false;
                // No cap is applied here: a template with more genres than ContentTypesMax checks
                // all of them, and the replay below then treats the group as full.
                foreach (string v in p.ContentTypes ?? new List<string>())
                {
                    CheckBox cb;
                    if (_typeChecks.TryGetValue(v, out cb)) cb.IsChecked = true;
                }
            }
            finally { _loading = false; }
            // The replay runs after _loading is cleared, so the blocked boxes for newly checked
            // genres are unchecked and locked, and the hint is refreshed.
            foreach (string v in ZalladorParamSpec.ContentTypeId) OnTypeToggled(v, isBlocked: false);
            TxtFooterHint.Text = "已套用模板「" + t.Name + "」—— 点「应用」或「确定」后生效";
        }

        private void BtnSaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            string name = (TxtTemplateName.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "请先填写模板名称。", "存为模板", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // 保存的是**当前表单**里的值 —— 用户的直觉是「把眼前这张卡存起来」，
            // 而不是「存已落盘的那份」。
            CollectUiIntoDraft();
            // Social mode and blocked genres are not part of the snapshot. An empty genre list is
            // stored as null, and a non-empty one is copied, so later edits to the draft do not
            // change it.
            var prefs = new ZalladorPrefSnapshot
            {
                UsageScenario = _draft.PrefUsageScenario,
                NarrativeStyle = _draft.PrefNarrativeStyle,
                ContentDuration = _draft.PrefContentDuration,
                Language = _draft.PrefLanguage,
                VisualTheme = _draft.PrefVisualTheme,
                ContentTypes = _draft.PrefContentTypes.Count > 0 ? new List<string>(_draft.PrefContentTypes) : null,
            };
            // The trimmed name is passed as both of Save's first two arguments. The result message
            // goes to the footer either way, and the name box is cleared only on success.
            var r = ZalladorTemplateStore.Instance.Save(name, name, prefs);
            if (r.Ok) { TxtTemplateName.Text = string.Empty; BuildTemplateList(); }
            TxtFooterHint.Text = r.Message;
        }

        // ==================================================================
        // 安全页 —— 端点清单（只读，让用户看见真实边界在哪）
        // ==================================================================
        private void BuildSecurityPage()
        {
            // Read-only listing: for each origin it shows whether the origin is built in, its
            // host, and up to six path prefixes.
            PanelOrigins.Children.Clear();
            foreach (var o in ZalladorEndpointRegistry.Instance.Origins)
            {
                // More than six prefixes are cut to the first six plus the total. For example,
                // nine prefixes show six, followed by a count of 9.
                string prefixes = o.PathPrefixes.Count > 6
                    ? string.Join(" ", o.PathPrefixes.Take(6)) + $" …（共 {o.PathPrefixes.Count} 条）"
                    : string.Join(" ", o.PathPrefixes);
                PanelOrigins.Children.Add(new TextBlock
                {
                    Text = (o.IsBuiltIn ? "内置" : "自定义") + "  " + o.Host + "\n        " + prefixes,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(138, 151, 168)),
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            // The hard-deny list is static on the registry and is shown one entry per line.
            PanelHardDeny.Children.Clear();
            foreach (string d in ZalladorEndpointRegistry.HardDenyList)
            {
                PanelHardDeny.Children.Add(new TextBlock
                {
                    Text = "⊘  " + d,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(224, 164, 88)),
                    Margin = new Thickness(0, 0, 0, 3),
                });
            }
        }

        // ==================================================================
        // 收割页 —— 宿主接入点
        // ==================================================================
        // 只读：列出宿主里已注册的接入点；尚未接入的口子以占位显示。这里**故意不出现可改控件**。
        private void BuildSinkList()
        {
            // Registered sinks are listed first, with a filled dot when available and a hollow one
            // otherwise.
            PanelSinks.Children.Clear();

            // 已注册的接入点
            foreach (var sink in ZalladorWorkflowSinkRegistry.Instance.All)
            {
                PanelSinks.Children.Add(new TextBlock
                {
                    Text = (sink.IsAvailable ? "●" : "○") + " " + sink.DisplayName + "（" + sink.Id + "）",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(sink.IsAvailable
                        ? Color.FromRgb(123, 216, 143)
                        : Color.FromRgb(90, 102, 117)),
                    Margin = new Thickness(0, 0, 0, 4),
                });
            }

            // 尚未接入的 —— 占位而非省略
            foreach (var miss in new[]
            {
                ("cli-kernel",       "CLI 内核（后续版本）"),
                ("unity-ipc",        "Unity 场景素材（后续版本）"),
                ("yunjie-bridge",    "蕴藉工坊 · 扩写成书（后续版本）"),
            })
            {
                // A placeholder appears only for ids the registry does not return, so once one of
                // these ids is registered, it shows only in the first loop.
                if (ZalladorWorkflowSinkRegistry.Instance.Get(miss.Item1) == null)
                {
                    PanelSinks.Children.Add(new TextBlock
                    {
                        Text = "○ " + miss.Item2,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(90, 102, 117)),
                        Margin = new Thickness(0, 0, 0, 4),
                    });
                }
            }
        }

        // ==================================================================
        // 诊断页
        // ==================================================================
        private void BuildDiagPage()
        {
            // Called from the constructor, when the diagnostics page is entered, and from the
            // refresh button; each call clears and rebuilds both the runtime lines and the recent
            // events.
            PanelRuntime.Children.Clear();
            // Denials add up two guard counters and network failures add up three net counters;
            // the subresource block counter is shown separately in parentheses.
            long deny = ZalladorLogger.CountOf("guard.deny") + ZalladorLogger.CountOf("guard.harddeny");
            long net = ZalladorLogger.CountOf("net.fail") + ZalladorLogger.CountOf("net.error") + ZalladorLogger.CountOf("net.timeout");
            // The player line leaves out the title segment when the snapshot has no title.
            var pv = ZalladorAtlasPlugin.Instance.PlayerSnapshot;
            string[] kv = {
                "插件版本    1.0.0",
                "全局热键    Ctrl+Alt+O（id 0x1012）",
                "数据目录    " + ZalladorConstants.PluginDataRoot,
                "WebView2    " + ZalladorConstants.WebView2DataDir,
                "播放器      " + pv.Phase + " · " + pv.Source + (string.IsNullOrEmpty(pv.Title) ? "" : " · " + pv.Title),
                "守卫拦截    " + deny + " 次（子资源 " + ZalladorLogger.CountOf("guard.subres.block") + "）",
                "网络异常    " + net + " 次",
                "落地成功    " + ZalladorLogger.CountOf("harvest.ok") + " 次",
            };
            foreach (string line in kv)
            {
                PanelRuntime.Children.Add(new TextBlock
                {
                    Text = line,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(138, 151, 168)),
                    Margin = new Thickness(0, 0, 0, 3),
                });
            }

            BuildRecentEvents();
        }

        private void BuildRecentEvents()
        {
            PanelRecentEvents.Children.Clear();
            // Takes at most 40 events of Info severity or higher.
            var events = ZalladorLogger.Snapshot(minSeverity: ZalladorSeverity.Info, max: 40);
            if (events.Count == 0)
            {
                PanelRecentEvents.Children.Add(new TextBlock
                {
                    Text = "（暂无事件）",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(90, 102, 117)),
                });
                return;
            }
            // 倒序：最新的在上，这才是用户遇到异常时想先看的
            foreach (var e in events.Reverse())
            {
                // Severity "W" and "E" each get their own colour; every other severity uses the
                // default text colour.
                var tb = new TextBlock
                {
                    Text = e.LocalTime + "  " + e.Severity + "  [" + e.Tag + "] " + e.Message,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                    FontSize = 10.5,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(
                        e.Severity == "W" ? Color.FromRgb(224, 164, 88)
                        : e.Severity == "E" ? Color.FromRgb(217, 112, 112)
                        : Color.FromRgb(138, 151, 168)),
                    Margin = new Thickness(0, 0, 0, 2),
                };
                PanelRecentEvents.Children.Add(tb);
            }
        }

        private void BtnRunSelfTest_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled for the run and re-enabled in finally even if RunAll throws.
            // RunAll runs synchronously on the UI thread.
            BtnRunSelfTest.IsEnabled = false;
            PanelSelfTest.Children.Clear();
            TxtSelfTestSummary.Text = "运行中…";
            try
            {
                var results = ZalladorSelfTest.RunAll();
                int ok = results.Count(r => r.Passed);
                // The summary reads passed/total. For example, 7 of 8 passing shows 7/8 in the
                // failure colour; only a full pass gets the success colour.
                TxtSelfTestSummary.Text = $"{ok}/{results.Count} 通过";
                TxtSelfTestSummary.Foreground = new SolidColorBrush(ok == results.Count
                    ? Color.FromRgb(123, 216, 143)
                    : Color.FromRgb(217, 112, 112));

                foreach (var r in results)
                {
                    var tb = new TextBlock
                    {
                        Text = (r.Passed ? "✓" : "✗") + " " + r.Id + "  " + r.Title + "\n     " + r.Detail,
                        FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                        FontSize = 10.5,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(r.Passed
                            ? Color.FromRgb(138, 151, 168)
                            : Color.FromRgb(217, 112, 112)),
                        Margin = new Thickness(0, 0, 0, 5),
                    };
                    PanelSelfTest.Children.Add(tb);
                }
            }
            catch (Exception ex)
            {
                ZalladorLogger.Ui.Exception(ex, "自检运行失败");
                TxtSelfTestSummary.Text = "自检异常：" + ex.Message;
            }
            finally { BtnRunSelfTest.IsEnabled = true; }
        }

        private void BtnRefreshDiag_Click(object sender, RoutedEventArgs e) => BuildDiagPage();

        private void BtnOpenLogs_Click(object sender, RoutedEventArgs e) => ZalladorAtlasPlugin.Instance.OpenLogFolder();

        private void BtnOpenLibrary_Click(object sender, RoutedEventArgs e) => ZalladorAtlasPlugin.Instance.OpenStoryFolder();

        private void BtnRebuildIndex_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The index is rebuilt from every stored story and then saved to its path. If
                // either step throws, the footer shows the error and the stats line is left
                // unchanged.
                ZalladorGeoIndex.Instance.RebuildFrom(ZalladorStoryStore.Instance.All, "用户手动重建");
                ZalladorGeoIndex.Instance.Save(ZalladorConstants.GeoIndexPath);
                var geo = ZalladorGeoIndex.Instance;
                TxtLibraryStat.Text = $"{ZalladorStoryStore.Instance.Count} 篇（有声 {ZalladorStoryStore.Instance.AudioCount}）· {ZalladorStoryStore.FormatSize(ZalladorStoryStore.Instance.TotalBytes)}\u3000" +
                    $"空间索引 {geo.CellCount} 格 / {geo.IndexedCount} 篇（未定位 {geo.UnlocatedCount}）";
                TxtFooterHint.Text = $"索引已重建：{geo.CellCount} 格 / {geo.IndexedCount} 篇";
            }
            catch (Exception ex)
            {
                ZalladorLogger.Ui.Exception(ex, "重建索引失败");
                TxtFooterHint.Text = "重建失败：" + ex.Message;
            }
        }

        private async void BtnClearSession_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is the default button, so only an explicit OK goes ahead.
            var r = MessageBox.Show(this,
                "将清除本插件内保存的登录状态（不影响系统浏览器）。" + Environment.NewLine +
                Environment.NewLine + "下次打开需要重新用手机验证码登录。本地故事库不受影响。" +
                Environment.NewLine + Environment.NewLine + "确定继续？",
                "清除本地会话", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            if (r != MessageBoxResult.OK) return;
            // A false result is reported as a failure whose text asks the user to open the main
            // window first; the settings draft is not involved.
            bool done = await ZalladorAtlasPlugin.Instance.ClearLocalSessionAsync();
            TxtSessionState.Text = done ? "未登录" : "清除失败（窗口未打开？）";
            TxtFooterHint.Text = done ? "本地会话已清除" : "清除失败 —— 请先打开寰舆台窗口";
        }

        // ==================================================================
        // 底栏
        // ==================================================================
        private bool Apply()
        {
            try
            {
                // The order is collect, repair, replace, then re-clone from the store and reload
                // the controls, so repaired values appear in the UI. Any exception shows a message
                // and returns false, which keeps BtnOk_Click from closing the window.
                CollectUiIntoDraft();
                // ValidateAndRepair returns how many values it corrected; a nonzero count is
                // reported in the footer.
                int repaired = _draft.ValidateAndRepair();
                ZalladorSettingsStore.Instance.Replace(_draft);
                // 用落盘后的版本重建草稿基线，避免修正前的非法值残留在界面上
                _draft = ZalladorSettingsStore.Instance.Current.Clone();
                // _loading stays true for the reload so that the checkbox events it raises are
                // ignored.
                _loading = true;
                LoadDraftIntoUi();
                _loading = false;
                TxtFooterHint.Text = repaired > 0 ? $"已保存（自动修正 {repaired} 项不合法的值）" : "已保存";
                return true;
            }
            catch (Exception ex)
            {
                ZalladorLogger.Ui.Exception(ex, "保存设置失败");
                MessageBox.Show(this, "保存失败：" + ex.Message, "配置", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e) => Apply();
        /// <summary>
        /// OK closes only when Apply succeeds. Cancel closes without touching the store, so _draft
        /// is simply dropped.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e) { if (Apply()) Close(); }
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        // ==================================================================
        // 小工具
        // ==================================================================
        private sealed record ComboItem(string Value, string Label)
        {
            public override string ToString() => Label;
        }

        private static void Fill(ComboBox cmb, IReadOnlyList<string> domain)
        {
            // Replaces every item with one entry per domain value, labelled through
            // ZalladorParamSpec.Label.
            cmb.Items.Clear();
            foreach (string v in domain) cmb.Items.Add(new ComboItem(v, ZalladorParamSpec.Label(v)));
        }

        private static void SelectCombo(ComboBox cmb, string value)
        {
            // Matches case-insensitively. With no match and a non-empty list, the first item is
            // selected.
            foreach (var item in cmb.Items)
            {
                var ci = item as ComboItem;
                if (ci != null && ci.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        // 与 SelectCombo 相同，但找不到时保持原选择不变。
        private static void TrySelectCombo(ComboBox cmb, string value)
        {
            foreach (var item in cmb.Items)
            {
                var ci = item as ComboItem;
                if (ci != null && ci.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the item is not a ComboItem; callers then fall
        /// back to the existing draft value.
        /// </summary>
        private static string SelectedValue(ComboBox cmb) => (cmb.SelectedItem as ComboItem)?.Value;
    }
}
