/*
 * Builds the plugin's settings panel, which has three parts: a gallery of skin cards that preview
 * on hover and apply on click, appearance tweaks that layer an accent colour, a corner scale and a
 * motion mode over the active skin, and behaviour options with cache and history statistics. On
 * load it builds the gallery and accent swatches first, then copies the settings into the controls
 * while _suppressTweak is set, then fills in the statistics. Appearance changes write into the
 * shared CubitBarSettings object, push a SkinTweak to SkinManager at once, and are saved right
 * away or, for the corner slider, after a 250 ms debounce. Behaviour options are only copied back
 * when Save is pressed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;
using BRINOTRO.TrayTool.Plugins.CubitBar.Skin;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Views;

public sealed partial class CubitSettingsView : UserControl
{
    /// <summary>
    /// Raised after a successful Save and by the Close button; the host decides how to close the
    /// view.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Shared settings object: the appearance handlers change it directly, and every save writes
    /// this whole instance.
    /// </summary>
    private readonly CubitBarSettings _settings;
    private readonly CubitBarSettingsStore _settingsStore;
    private readonly CubitBarStore _store;

    /// <summary>
    /// Set while code assigns control values, so the slider and combo handlers return early and do
    /// not write the values back or start a save.
    /// </summary>
    private bool _suppressTweak;
    /// <summary>
    /// Debounce timer for the corner slider; a tick that is still pending when the view unloads is
    /// saved at once.
    /// </summary>
    private DispatcherTimer? _persistTimer;

    #region 构造 & 事件

    internal CubitSettingsView(
        CubitBarSettings settings,
        CubitBarSettingsStore settingsStore,
        CubitBarStore store)
    {
        _settings = settings;
        _settingsStore = settingsStore;
        _store = store;
        InitializeComponent();

        // Restarting this 250 ms interval on each change means a drag that moves every 50 ms saves
        // only once, 250 ms after it stops.
        _persistTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _persistTimer.Tick += OnPersistTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Ends any hover preview that is still active when the view goes away without a
            // MouseLeave.
            SkinManager.Instance.EndPreview();
            // An enabled timer means a slider change has not been saved yet, so it is saved now
            // rather than lost.
            if (_persistTimer?.IsEnabled == true)
            {
                _persistTimer.Stop();
                PersistAsync();
            }
        }
        catch (Exception ex)
        {
            CubitBarLogger.Core.Warning($"[Skin] 设置卸载清理异常: {ex.Message}");
        }
    }

    /// <summary>滑块拖动时的去抖落盘（避免每拖一像素都写盘）。</summary>
    private void SchedulePersist()
    {
        // Restarting the timer pushes the save back to 250 ms after the latest change.
        if (_persistTimer == null) { PersistAsync(); return; }
        _persistTimer.Stop();
        _persistTimer.Start();
    }

    private void OnPersistTick(object? sender, EventArgs e)
    {
        _persistTimer?.Stop();
        PersistAsync();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The gallery must exist before BindSettings, because RefreshSkinSelection there only
            // outlines cards already held in _skinChips.
            BuildSkinGallery();
            BuildAccentSwatches();
            BindSettings();
            await LoadStatsAsync();
        }
        catch (Exception ex)
        {
            CubitBarLogger.Core.Exception(ex, "CubitSettingsView.OnLoaded");
        }
    }

    #endregion

    #region 绑定

    private void BindSettings()
    {
        _suppressTweak = true;
        try
        {
            // 行为习惯
            CmbDefaultTab.SelectedIndex = Math.Clamp(_settings.LastActiveTab, 0, 2);
            ChkAdvancedMode.IsChecked = _settings.XmpAdvancedMode;
            ChkBehaviorSignals.IsChecked = _settings.AllowBehaviorSignals;
            VersionLabel.Text = "Cubit.bar v1.0.0";

            // 外观微调覆盖层
            SldCorner.Value = Math.Clamp(_settings.SkinCornerScale, 0.4, 1.6);
            TxtAccentHex.Text = _settings.SkinAccentOverride ?? string.Empty;
            // This is the reverse of the mapping in CmbMotion_SelectionChanged; a null or unknown
            // value selects index 0.
            CmbMotion.SelectedIndex = _settings.SkinMotionOverride switch
            {
                "off" => 1,
                "subtle" => 2,
                "full" => 3,
                _ => 0 // 跟随皮肤
            };

            RefreshSkinSelection();
        }
        finally
        {
            _suppressTweak = false;
        }
    }

    #endregion

    #region 皮肤馆

    /// <summary>皮肤美图卡片，点击即切换。</summary>
    private void BuildSkinGallery()
    {
        // Clearing both the panel and the dictionary lets the gallery be rebuilt without duplicate
        // cards or stale entries.
        SkinGallery.Children.Clear();
        _skinChips.Clear();
        foreach (var def in SkinCatalog.All)
        {
            var card = BuildSkinChip(def);
            _skinChips[def.Id] = card;
            SkinGallery.Children.Add(card);
        }
        RefreshSkinSelection();
    }

    /// <summary>
    /// Maps each skin id to its card so the selection outline can be updated without rebuilding the
    /// cards.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Border> _skinChips = new();

    /// <summary>
    /// 构造皮肤卡片：完全由皮肤自身配色绘制的迷你预览——
    /// 迷你胶囊 = 顶栏配色 · 下层块 = 面板浮起块 · 强调色条 = Logo 渐变。
    /// 颜色直接取皮肤定义，不经 SkinManager 字段别名。
    /// </summary>
    private Border BuildSkinChip(SkinDefinition def)
    {
        var panelBrush  = SkinManager.MakeBrush(def.BgPanel);   // 顶栏/面板底色
        var cardBrush   = SkinManager.MakeBrush(def.BgCard);    // 浮起卡片色
        var accentBrush = SkinManager.MakeBrush(def.Accent);    // 强调色/发光框
        var borderBrush = SkinManager.MakeBrush(def.Border);    // 卡片细边框
        var textPri     = SkinManager.MakeBrush(def.TextPrimary);
        var textTer     = SkinManager.MakeBrush(def.TextTertiary);

        // ① 外框（强调色描边 + 发光）
        var frame = new Border
        {
            Background = cardBrush,
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            Height = 46,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Skins with almost no glow get no shadow. For GlowStrength 0.4 the blur is 5.6 and the
        // opacity 0.7; for 1.0 the blur is 14 and the opacity is capped at 0.85.
        if (def.GlowStrength > 0.01)
            frame.Effect = new DropShadowEffect
            {
                Color = SkinManager.Parse(def.Accent),
                BlurRadius = 14 * def.GlowStrength,
                ShadowDepth = 0,
                Opacity = Math.Min(0.85, 0.5 + def.GlowStrength * 0.5)
            };

        var stack = new Grid();
        // 用角色色模拟迷你文本层
        var lineLayer = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Three bars, 34, 26 and 18 wide: the first uses the accent colour at full opacity, the
        // other two the tertiary text colour at half opacity.
        for (var i = 0; i < 3; i++)
        {
            lineLayer.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Height = 3,
                Width = 34 - i * 8,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Fill = i == 0 ? accentBrush : textTer,
                Margin = new Thickness(0, 1.5, 0, 1.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = i == 0 ? 1 : 0.5
            });
        }
        stack.Children.Add(lineLayer);
        // 顶栏迷你胶囊：皮肤 panel 色
        stack.Children.Add(new Border
        {
            Background = panelBrush,
            Width = 26,
            Height = 5,
            CornerRadius = new CornerRadius(0, 0, 3, 3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top
        });
        frame.Child = stack;

        // 皮肤名
        var nameText = new TextBlock
        {
            Text = $"{def.Emoji} {def.DisplayName(SkinManager.Instance.Language)}",
            Foreground = textPri,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // 解锁等级标签
        var tierText = new TextBlock
        {
            Text = (def.Tier == SkinTier.Free) ? "免费" : def.Tier.ToString(),
            Foreground = textTer,
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0)
        };

        var inner = new StackPanel { Margin = new Thickness(10, 10, 10, 8) };
        inner.Children.Add(frame);
        inner.Children.Add(nameText);
        inner.Children.Add(tierText);

        var card = new Border
        {
            // 卡片底色 = 皮肤 panel 色
            Background = panelBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Width = 142,
            Margin = new Thickness(0, 0, 12, 12),
            Cursor = Cursors.Hand,
            Child = inner,
            Tag = def.Id,
            ToolTip = def.TaglineZh
        };

        // ② 单击卡片：锁定并即时切换；鼠标悬停卡片时实时预览该皮肤
        card.MouseLeftButtonUp += (_, _) => OnSkinChipClicked(def.Id);
        // Hovering previews this skin without changing _settings; only a click locks it.
        card.MouseEnter += (_, _) => SkinManager.Instance.BeginPreview(def.Id);
        // 鼠标离开卡片（窗口卸载会再兜底一次）回退到已锁定皮肤
        card.MouseLeave += (_, _) => SkinManager.Instance.EndPreview();

        return card;
    }

    private void OnSkinChipClicked(string skinId)
    {
        // The id is stored before RefreshSkinSelection, which reads it to decide which card to
        // outline.
        _settings.ActiveSkinId = skinId;
        // 中断可能的鼠标预览，避免残留预览皮肤
        SkinManager.Instance.EndPreview();
        SkinManager.Instance.ApplyById(skinId);
        RefreshSkinSelection();
        CurrentSkinLabel.Text = SkinCatalog.GetById(skinId).DisplayName(SkinManager.Instance.Language);
        // 皮肤切换后必须立即落盘，否则重启会回退。
        PersistAsync();
        CubitBarLogger.Core.Info($"[Skin] 用户切换皮肤 → {skinId}");
    }

    /// <summary>高亮当前选中的皮肤卡片（强调色描边 = 当前锁定皮肤）。</summary>
    private void RefreshSkinSelection()
    {
        var activeId = _settings.ActiveSkinId;
        CurrentSkinLabel.Text = SkinCatalog.GetById(activeId).DisplayName(SkinManager.Instance.Language);
        foreach (var (id, card) in _skinChips)
        {
            // Ids are compared ignoring case, so a stored id whose case differs still highlights
            // its card.
            var active = string.Equals(id, activeId, StringComparison.OrdinalIgnoreCase);
            var def = SkinCatalog.GetById(id);
            // 选中 = 强调色粗描边（2.5）；未选中 = 普通边框（2）
            card.BorderBrush = active ? SkinManager.MakeBrush(def.Accent) : SkinManager.MakeBrush(def.Border);
            card.BorderThickness = new Thickness(active ? 2.5 : 2);
        }
    }

    #endregion

    #region 外观微调（强调色 / 圆角 / 动效覆盖层）

    /// <summary>
    /// Each preset becomes a round swatch whose Tag and tooltip hold the same hex string that is
    /// applied on click.
    /// </summary>
    private static readonly string[] _accentPresets =
    {
        "#38E1D8", "#FF7EB6", "#FFB23E", "#7DF77D", "#FF6AD5", "#7C9CFF", "#C8483A", "#B884FF"
    };

    private void BuildAccentSwatches()
    {
        AccentSwatches.Children.Clear();
        foreach (var hex in _accentPresets)
        {
            var dot = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = SkinManager.MakeBrush(hex),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Tag = hex,
                BorderBrush = SkinManager.MakeBrush("#33FFFFFF"),
                BorderThickness = new Thickness(1),
                ToolTip = hex
            };
            dot.MouseLeftButtonUp += (_, _) => ApplyAccentOverride(hex);
            AccentSwatches.Children.Add(dot);
        }
    }

    /// <summary>
    /// A null hex removes the override, and ApplyTweakFromSettings then passes no accent to
    /// SkinManager.
    /// </summary>
    private void ApplyAccentOverride(string? hex)
    {
        _settings.SkinAccentOverride = hex;
        if (TxtAccentHex != null)
        {
            // Guards the programmatic text assignment the same way BindSettings does.
            _suppressTweak = true;
            TxtAccentHex.Text = hex ?? string.Empty;
            _suppressTweak = false;
        }
        ApplyTweakFromSettings();
        PersistAsync();
    }

    private void TxtAccentHex_KeyDown(object sender, KeyEventArgs e)
    {
        // Input is only checked on Enter. An empty box clears the override, and a missing '#' is
        // added, so "38E1D8" becomes "#38E1D8".
        if (e.Key != Key.Enter) return;
        var raw = TxtAccentHex.Text?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            ApplyAccentOverride(null);
            return;
        }
        if (!raw.StartsWith('#')) raw = "#" + raw;
        // 简单校验 4/7/9 位 hex
        var ok = raw.Length is 7 or 9 or 4 && raw.Skip(1).All(Uri.IsHexDigit);
        if (ok) ApplyAccentOverride(raw);
        else CubitBarLogger.Core.Warning($"[Skin] 非法强调色输入: {raw}");
    }

    private void BtnAccentFollow_Click(object sender, RoutedEventArgs e) => ApplyAccentOverride(null);

    private void SldCorner_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressTweak) return;
        // Rounding to two decimals keeps the stored scale short, for example 1.23456 becomes 1.23.
        _settings.SkinCornerScale = Math.Round(e.NewValue, 2);
        ApplyTweakFromSettings();
        SchedulePersist();
    }

    private void CmbMotion_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTweak) return;
        // Index 0 gives null, which means the skin's own motion setting is used.
        _settings.SkinMotionOverride = CmbMotion.SelectedIndex switch
        {
            1 => "off",
            2 => "subtle",
            3 => "full",
            _ => null
        };
        ApplyTweakFromSettings();
        PersistAsync();
    }

    private void BtnResetAppearance_Click(object sender, RoutedEventArgs e)
    {
        _settings.SkinAccentOverride = null;
        _settings.SkinCornerScale = 1.0;
        _settings.SkinMotionOverride = null;
        // BindSettings updates the controls while suppressed, so their handlers do not fire; the
        // tweak is then applied and saved explicitly.
        BindSettings();
        ApplyTweakFromSettings();
        PersistAsync();
        CubitBarLogger.Core.Info("[Skin] 外观微调已重置");
    }

    /// <summary>把当前设置里的覆盖层写入 SkinManager（立即生效）。</summary>
    private void ApplyTweakFromSettings()
    {
        var tweak = new SkinTweak
        {
            AccentOverride = string.IsNullOrWhiteSpace(_settings.SkinAccentOverride) ? null : _settings.SkinAccentOverride,
            CornerScaleMul = _settings.SkinCornerScale,
            Motion = _settings.SkinMotionOverride switch
            {
                "off" => SkinMotion.Off,
                "subtle" => SkinMotion.Subtle,
                "full" => SkinMotion.Full,
                _ => null
            }
        };
        SkinManager.Instance.SetTweak(tweak);
    }

    #endregion

    #region 持久化 & 统计

    /// <summary>
    /// async void, so callers return before the save ends; any failure is only logged and nothing
    /// is retried.
    /// </summary>
    private async void PersistAsync()
    {
        try { await _settingsStore.SaveAsync(_settings); }
        catch (Exception ex) { CubitBarLogger.Core.Warning($"[Skin] 设置落盘失败: {ex.Message}"); }
    }

    private async System.Threading.Tasks.Task LoadStatsAsync()
    {
        // 库缓存
        var libPath = Path.Combine(CubitBarConstants.CacheDir, "library.json");
        if (File.Exists(libPath))
        {
            // Shows the size in KB with one decimal and the age in whole hours, truncated, so a
            // file written 90 minutes ago shows 1.
            var size = new FileInfo(libPath).Length / 1024.0;
            var age = DateTime.Now - File.GetLastWriteTime(libPath);
            LibraryCacheInfo.Text = $"缓存：{size:0.0}KB · {(int)age.TotalHours}小时前更新";
        }
        else
        {
            LibraryCacheInfo.Text = "缓存文件：不存在";
        }

        // 历史条数
        var records = await _store.GetRecentGamesAsync(9999);
        HistoryInfo.Text = $"{records.Count} 条历史记录";
    }

    #endregion

    #region 按钮

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only the behaviour options are copied here; appearance fields were already written
            // by their own handlers.
            _settings.LastActiveTab = CmbDefaultTab.SelectedIndex;
            _settings.XmpAdvancedMode = ChkAdvancedMode.IsChecked == true;
            _settings.AllowBehaviorSignals = ChkBehaviorSignals.IsChecked == true;
            // The close event is raised only after the save succeeds; if it throws, the error is
            // logged and the view stays open.
            await _settingsStore.SaveAsync(_settings);
            CubitBarLogger.Core.Info("设置已保存");
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            CubitBarLogger.Core.Exception(ex, "BtnSave_Click");
        }
    }

    private void BtnClearLibraryCache_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = Path.Combine(CubitBarConstants.CacheDir, "library.json");
            // If no cache file exists, nothing changes, not even the label.
            if (File.Exists(path))
            {
                File.Delete(path);
                LibraryCacheInfo.Text = "缓存已清除";
                CubitBarLogger.Core.Info("游戏库缓存已清除");
            }
        }
        catch (Exception ex) { CubitBarLogger.Core.Warning($"清除缓存失败: {ex.Message}"); }
    }

    private async void BtnClearHistory_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (System.Windows.MessageBox.Show("确定清除所有游戏历史记录？此操作不可撤销。",
                "清除历史记录", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Runs only after the user confirms with Yes; the label is then set to zero
                // without reloading the count.
                await _store.ClearGameHistoryAsync();
                HistoryInfo.Text = "0 条历史记录";
                CubitBarLogger.Core.Info("游戏历史记录已清除");
            }
        }
        catch (Exception ex) { CubitBarLogger.Core.Warning($"清除历史记录失败: {ex.Message}"); }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        SkinManager.Instance.EndPreview();   // 先中断可能的鼠标预览，回退到已锁定皮肤
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
