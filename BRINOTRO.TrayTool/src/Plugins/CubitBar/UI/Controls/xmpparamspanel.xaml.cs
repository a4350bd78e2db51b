/*
 * Builds a WPF panel that turns a list of XmpParamDef into editing controls (slider, checkbox,
 * combo box or text box), grouped into expanders, with a strip of preset buttons for built-in and
 * user presets above them. Every control writes its current value as a string into _currentValues,
 * and snapshots, preset saving and schema switching all read from that dictionary. Controls are
 * found again later by walking the visual children and matching each control's Tag to the
 * parameter key. Nothing is built until Loaded fires. Bulk updates set _suppressEvents, so
 * handlers still record values but raise no per-key ParamChanged.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;

public sealed partial class XmpParamsPanel : UserControl
{
    /// <summary>
    /// Visible parameter definitions that the controls are built from. UpdateSchema replaces this
    /// list, so it is not readonly.
    /// </summary>
    private List<XmpParamDef> _params;
    /// <summary>
    /// Game id passed to the preset store for loading, saving and deleting. UpdateSchema does not
    /// change it, so preset storage keeps using the id given to the constructor.
    /// </summary>
    private readonly string _gameId;
    private readonly XmpParamPresetStore _presetStore;
    private List<XmpPreset> _userPresets = [];
    private List<XmpPreset> _builtinPresets = [];
    /// <summary>
    /// Parameter key to its current value as text: "true"/"false" for toggles, the item label for
    /// selects, the raw text for text inputs, and a "0.####" number for sliders. The Build* methods
    /// seed it with defaults, and the control handlers keep it current.
    /// </summary>
    private readonly Dictionary<string, string> _currentValues = [];
    /// <summary>
    /// While true, control change handlers update _currentValues but do not raise ParamChanged.
    /// Programmatic bulk changes therefore produce no per-key notifications.
    /// </summary>
    private bool _suppressEvents;

    private static readonly SolidColorBrush BrushText = new(Color.FromRgb(232, 232, 240));
    private static readonly SolidColorBrush BrushMuted = new(Color.FromRgb(136, 136, 168));
    private static readonly SolidColorBrush BrushValue = new(Color.FromRgb(64, 208, 160));
    private static readonly SolidColorBrush BrushBgCard = new(Color.FromRgb(30, 30, 48));
    private static readonly SolidColorBrush BrushBorder = new(Color.FromRgb(42, 42, 64));
    private static readonly SolidColorBrush BrushAccent = new(Color.FromRgb(91, 110, 245));
    private static readonly SolidColorBrush BrushSuccess = new(Color.FromRgb(64, 208, 160));
    private static readonly SolidColorBrush Transparent = new(Colors.Transparent);
    private static readonly FontFamily MonoFont = new("Consolas");

    /// <summary>
    /// Raised with the key and new value on a user edit. A preset apply or a reset raises it once
    /// instead, with the sentinel key "#preset_batch" or "#reset_all" and an empty value, so
    /// listeners must read GetSnapshot for the actual values.
    /// </summary>
    public event EventHandler<(string Key, string Value)>? ParamChanged;

    internal XmpParamsPanel(List<XmpParamDef> paramDefs, string gameId,
        List<XmpPreset>? builtinPresets = null)
    {
        // A null builtinPresets argument becomes an empty list. Controls and presets are only
        // built later, in OnLoaded.
        _params = paramDefs;
        _gameId = gameId;
        _builtinPresets = builtinPresets ?? [];
        _presetStore = new XmpParamPresetStore();
        InitializeComponent();
        Loaded += OnLoaded;
    }

    // ── 初始化 ────────────────────────────────────────────────────────────────

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The flag stays raised across the await, so no ParamChanged fires while defaults are
            // being written. The catch clears it as well, so one failed preset load does not mute
            // the panel for good.
            _suppressEvents = true;
            BuildParamControls();
            await LoadPresetsAsync();
            _suppressEvents = false;
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xmp.Exception(ex, "XmpParamsPanel.OnLoaded");
            _suppressEvents = false;
        }
    }

    // ── 预设 ──────────────────────────────────────────────────────────────────

    private async Task LoadPresetsAsync()
    {
        // Replaces the user preset list with whatever the store returns for this game. The buttons
        // are then rebuilt from scratch.
        _userPresets = await _presetStore.LoadUserPresetsAsync(_gameId);
        RebuildPresetButtons();
        CubitBarLogger.Xmp.Debug($"预设加载: gameId={_gameId}, {_userPresets.Count} 个用户预设");
    }

    private void RebuildPresetButtons()
    {
        // Rebuilds the whole strip each time it is called; it is called after every load, save,
        // delete and schema change. Example: 2 built-in and 0 user presets gives a header plus 2
        // buttons, with no separator and no hint. 0 built-in and 3 user presets gives 3 buttons
        // with no header.
        PresetButtonsPanel.Children.Clear();

        // 无预设时显示提示
        if (_params.Count == 0 && _builtinPresets.Count == 0 && _userPresets.Count == 0)
        {
            PresetButtonsPanel.Children.Add(new TextBlock
            {
                Text = "此游戏无可调参数",
                FontSize = 10,
                Foreground = BrushMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0)
            });
            // Nothing at all to show, not even parameters, so only the notice is added and the
            // preset sections are skipped.
            return;
        }

        var hasBuiltin = _builtinPresets.Count > 0;

        // 出厂预设区
        if (hasBuiltin)
        {
            PresetButtonsPanel.Children.Add(MakeSectionLabel("出厂预设"));
            foreach (var preset in _builtinPresets)
                PresetButtonsPanel.Children.Add(CreatePresetButton(preset, isUser: false));
        }

        // 分隔线（出厂 + 用户均有时才显示）
        if (hasBuiltin && _userPresets.Count > 0)
        {
            PresetButtonsPanel.Children.Add(new Separator
            {
                Margin = new Thickness(2, 2, 2, 2),
                Background = BrushBorder
            });
        }

        // 用户预设区（有出厂预设时才显示区头）
        if (_userPresets.Count > 0)
        {
            // The user section header is only needed to tell it apart from built-in presets.
            // Without built-ins, user buttons appear unlabelled.
            if (hasBuiltin)
                PresetButtonsPanel.Children.Add(MakeSectionLabel("我的预设"));

            foreach (var preset in _userPresets)
                PresetButtonsPanel.Children.Add(CreatePresetButton(preset, isUser: true));
        }
        else if (!hasBuiltin)
        {
            // 完全无预设时展示引导文字
            PresetButtonsPanel.Children.Add(new TextBlock
            {
                Text = "暂无预设，调好参数后可保存",
                FontSize = 10,
                Foreground = BrushMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0)
            });
        }
    }

    private static TextBlock MakeSectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 9,
        Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x88)),
        Margin = new Thickness(2, 2, 0, 1),
        FontWeight = FontWeights.SemiBold
    };

    private UIElement CreatePresetButton(XmpPreset preset, bool isUser)
    {
        // The ToolTip mentions right-click deletion only for user presets, matching the context
        // menu attached below. Tag holds the preset object.
        var btn = new Button
        {
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 4, 0),
            FontSize = 10,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = isUser ? $"用户预设: {preset.Name} (右键删除)" : $"内置预设: {preset.Name}",
            Tag = preset
        };

        // 自定义圆角边框样式
        var borderColor = isUser ? BrushSuccess : BrushAccent;
        // Replaces the default button chrome with a rounded border, green for user presets and
        // accent blue for built-in ones. The template's Border carries its own padding.
        var btnTemplate = BuildPresetButtonTemplate(borderColor);
        btn.Template = btnTemplate;
        btn.Content = new TextBlock
        {
            Text = preset.Name,
            Foreground = isUser ? BrushSuccess : BrushAccent,
            FontSize = 10
        };

        // The lambda captures this preset instance. After a same-name overwrite, the button built
        // from the updated object applies the new values.
        btn.Click += (_, _) => ApplyPreset(preset);

        // 用户预设支持右键删除
        if (isUser)
            btn.ContextMenu = BuildDeleteContextMenu(preset);

        return btn;
    }

    private static ControlTemplate BuildPresetButtonTemplate(SolidColorBrush borderColor)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Transparent);
        border.SetValue(Border.BorderBrushProperty, borderColor);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.PaddingProperty, new Thickness(8, 2, 8, 2));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;

        // Trigger keyed on IsMouseOver with a darker background setter, giving hover feedback in
        // place of the default chrome.
        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(34, 34, 60))));
        template.Triggers.Add(trigger);
        return template;
    }

    private ContextMenu BuildDeleteContextMenu(XmpPreset preset)
    {
        var menu = new ContextMenu();
        var deleteItem = new MenuItem
        {
            Header = "删除此预设",
            Foreground = BrushText
        };
        deleteItem.Click += async (_, _) =>
        {
            // Deletes from the store first, then drops every local entry with the same Id and
            // redraws the strip.
            await _presetStore.DeletePresetAsync(_gameId, preset.Id);
            _userPresets.RemoveAll(p => p.Id == preset.Id);
            RebuildPresetButtons();
            CubitBarLogger.Xmp.Info($"预设已删除: {preset.Name}");
        };
        menu.Items.Add(deleteItem);
        return menu;
    }

    private void ApplyPreset(XmpPreset preset)
    {
        // The flag is cleared in finally so that an exception while setting controls cannot leave
        // change notifications muted.
        _suppressEvents = true;
        try
        {
            // 遍历预设里每个参数，更新界面控件
            foreach (var (key, value) in preset.Values)
            {
                // The preset value is stored even when no visible control has this key. Such keys
                // then travel into snapshots and into later saved presets.
                _currentValues[key] = value;
                ApplyValueToControl(key, value);
            }
            CubitBarLogger.Xmp.Info($"应用预设: {preset.Name} ({preset.Values.Count} 个参数)");
        }
        finally
        {
            _suppressEvents = false;
        }

        // 触发一次变更（让注册方知道参数变了）
        ParamChanged?.Invoke(this, ("#preset_batch", string.Empty));
    }

    /// <summary>
    /// The lookup relies on the layout BuildParamControls creates: Expander, then StackPanel, then
    /// a row Grid, then a control Tagged with the key.
    /// </summary>
    private void ApplyValueToControl(string key, string value)
    {
        // 在 ParamsContainer 里找到对应控件并更新
        ApplyValueInGrid(ParamsContainer, key, value);
    }

    private static void ApplyValueInGrid(Panel g, string key, string value)
    {
        foreach (var child in g.Children)
        {
            if (child is not Expander expander) continue;
            if (expander.Content is not StackPanel sp) continue;
            foreach (var item in sp.Children)
            {
                // Each row is the outer grid from BuildParamRow. Its header grid is also a Grid
                // child, but it matches none of the control cases below.
                if (item is not Grid rowGrid) continue;
                TrySetControlValue(rowGrid, key, value);
            }
        }
    }

    private static void TrySetControlValue(Grid rowGrid, string key, string value)
    {
        foreach (var child in rowGrid.Children)
        {
            switch (child)
            {
                // The first control whose Tag equals the key wins, and the method stops there. A
                // non-numeric value leaves the slider unchanged. WPF coerces an out-of-range
                // number to Minimum or Maximum.
                case Slider slider when slider.Tag as string == key:
                    if (double.TryParse(value, out var sv)) slider.Value = sv;
                    return;
                case CheckBox cb when cb.Tag as string == key:
                    // Only the exact lowercase text "true" checks the box. Any other text,
                    // including "True", unchecks it.
                    cb.IsChecked = value == "true";
                    return;
                case ComboBox combo when combo.Tag as string == key:
                    var items = combo.Items.Cast<ComboBoxItem>().ToList();
                    // Items are matched by exact label text. An unknown label leaves the current
                    // selection in place.
                    var idx = items.FindIndex(i => i.Content?.ToString() == value);
                    if (idx >= 0) combo.SelectedIndex = idx;
                    return;
                case TextBox tb when tb.Tag as string == key:
                    tb.Text = value;
                    return;
            }
        }
    }

    // ── 保存 / 重置 ───────────────────────────────────────────────────────────

    private void BtnSavePreset_Click(object sender, RoutedEventArgs e)
    {
        SavePresetForm.Visibility = Visibility.Visible;
        // Opens the inline name form with the current name preselected, so typing replaces it.
        TxtPresetName.Focus();
        TxtPresetName.SelectAll();
    }

    private async void BtnConfirmSave_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtPresetName.Text.Trim();
        // A blank or whitespace-only name does nothing and leaves the form open.
        if (string.IsNullOrEmpty(name)) return;

        // 同名则覆盖，避免重复
        var existing = _userPresets.FirstOrDefault(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        XmpPreset preset;
        // Names compare case-insensitively, so saving "Fast" over an existing "fast" rewrites that
        // preset's values and keeps its stored name.
        if (existing is not null)
        {
            preset = existing;
            // A copy is taken so that later edits to _currentValues do not change the saved
            // preset.
            preset.Values = new Dictionary<string, string>(_currentValues);
            CubitBarLogger.Xmp.Info($"用户预设更新（同名覆盖）: {name}");
        }
        else
        {
            preset = new XmpPreset
            {
                Name = name,
                GameId = _gameId,
                Values = new Dictionary<string, string>(_currentValues)
            };
            // The preset joins the local list before the store call. If the save throws, the error
            // is only logged and the preset is still shown.
            _userPresets.Add(preset);
            CubitBarLogger.Xmp.Info($"用户预设已保存: {name} ({_currentValues.Count} 个参数)");
        }

        try
        {
            await _presetStore.SavePresetAsync(preset);
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xmp.Exception(ex, "XmpParamsPanel.BtnConfirmSave_Click");
        }
        RebuildPresetButtons();
        SavePresetForm.Visibility = Visibility.Collapsed;
        // Resets the name field to the default name for the next save.
        TxtPresetName.Text = "我的预设";
    }

    private void BtnCancelSave_Click(object sender, RoutedEventArgs e)
    {
        SavePresetForm.Visibility = Visibility.Collapsed;
    }

    private void BtnResetAll_Click(object sender, RoutedEventArgs e)
    {
        // 恢复默认值，重建所有控件
        _suppressEvents = true;
        try
        {
            // Clearing first and then rebuilding leaves only the defaults, because each Build*
            // method writes its default back into _currentValues. Keys that came only from presets
            // are dropped.
            _currentValues.Clear();
            BuildParamControls();
            CubitBarLogger.Xmp.Debug("全部参数已重置为默认值");
        }
        finally
        {
            _suppressEvents = false;
        }

        ParamChanged?.Invoke(this, ("#reset_all", string.Empty));
    }

    // ── 参数面板构建 ──────────────────────────────────────────────────────────

    private void BuildParamControls()
    {
        // Discards all existing controls and their handlers. Values already in _currentValues are
        // not cleared here, and callers do that when needed.
        ParamsContainer.Children.Clear();

        // Hidden parameters get no control and no _currentValues entry. A null group goes into a
        // default group, and groups are sorted by name.
        var groups = _params
            .Where(p => !p.Hidden)
            .GroupBy(p => p.Group ?? "通用")
            .OrderBy(g => g.Key);

        foreach (var group in groups)
        {
            var expander = CreateGroupExpander(group.Key);
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };

            foreach (var p in group)
            {
                var row = BuildParamRow(p);
                // BuildParamRow returns a row for every definition. A type it does not recognise
                // yields a row with only the label.
                if (row is not null) stack.Children.Add(row);
            }

            expander.Content = stack;
            ParamsContainer.Children.Add(expander);
        }

        CubitBarLogger.Xmp.Debug($"参数面板构建: {_params.Count(p => !p.Hidden)} 个可见参数");
    }

    private Expander CreateGroupExpander(string groupName)
    {
        var expander = new Expander
        {
            Header = new TextBlock
            {
                Text = groupName,
                Foreground = BrushMuted,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            },
            IsExpanded = true,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = BrushMuted,
            Background = Transparent,
            BorderBrush = BrushBorder,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        return expander;
    }

    private UIElement? BuildParamRow(XmpParamDef p)
    {
        var outerGrid = new Grid { Margin = new Thickness(8, 4, 8, 4) };
        outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The unit, when present, is shown in parentheses after the label, for example "Speed
        // (m/s)".
        var labelText = p.Unit is not null ? $"{p.Label}  ({p.Unit})" : p.Label;
        var labelBlock = new TextBlock
        {
            Text = labelText,
            FontSize = 12,
            Foreground = BrushText,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (!string.IsNullOrEmpty(p.Desc))
            labelBlock.ToolTip = new ToolTip { Content = p.Desc, Background = BrushBgCard, Foreground = BrushText };
        Grid.SetColumn(labelBlock, 0);
        headerGrid.Children.Add(labelBlock);

        TextBlock? valueLbl = null;
        // Only sliders get a value readout, placed in the header's auto-width right column.
        if (p.ParamType == XmpParamType.Range)
        {
            valueLbl = new TextBlock
            {
                FontSize = 11,
                FontFamily = MonoFont,
                Foreground = BrushValue,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(valueLbl, 1);
            headerGrid.Children.Add(valueLbl);
        }

        Grid.SetRow(headerGrid, 0);
        outerGrid.Children.Add(headerGrid);

        UIElement? control = p.ParamType switch
        {
            XmpParamType.Range  => BuildSlider(p, valueLbl),
            XmpParamType.Toggle => BuildToggle(p),
            XmpParamType.Select => BuildSelect(p),
            XmpParamType.Text   => BuildTextInput(p),
            _ => null
        };

        if (control is not null)
        {
            Grid.SetRow(control, 1);
            outerGrid.Children.Add(control);
        }

        return outerGrid;
    }

    private UIElement BuildSlider(XmpParamDef p, TextBlock? valueLbl)
    {
        // Missing bounds default to 0..1 with step 0.01. An unparsable DefaultDisplay leaves d at
        // 0, and the clamp then pulls it into range. Example: with min 0.5, max 2 and default
        // "abc", d is 0, the slider starts at 0.5 and "0.5" is stored.
        var min  = p.Min ?? 0;
        var max  = p.Max ?? 1;
        var step = p.Step ?? 0.01;
        // Parsing here and ToString below both use the current culture, so the number text follows
        // the same decimal separator on one machine.
        double.TryParse(p.DefaultDisplay, out var d);
        var defaultVal = Math.Clamp(d, min, max);

        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            SmallChange = step,
            LargeChange = step * 10,
            TickFrequency = step,
            Value = defaultVal,
            Margin = new Thickness(0, 4, 0, 0),
            Height = 20,
            Tag = p.Key
        };

        // "0.####" keeps up to four decimals, so 1.23456 is stored as "1.2346" and 2.0 as "2".
        _currentValues[p.Key] = defaultVal.ToString("0.####");
        UpdateValueLabel();

        // The handler is attached after Value is set in the initializer, so the default does not
        // raise ParamChanged.
        slider.ValueChanged += (_, _) =>
        {
            UpdateValueLabel();
            var val = slider.Value.ToString("0.####");
            _currentValues[p.Key] = val;
            if (!_suppressEvents)
                ParamChanged?.Invoke(this, (p.Key, val));
        };
        return slider;

        void UpdateValueLabel()
        {
            if (valueLbl is null) return;
            // A DisplayFormat of "0" shows the truncated integer, so 1.9 shows "1". Otherwise two
            // decimals are shown, while _currentValues keeps up to four.
            valueLbl.Text = p.DisplayFormat == "0"
                ? $"{(int)slider.Value}"
                : $"{slider.Value:0.00}";
        }
    }

    private UIElement BuildToggle(XmpParamDef p)
    {
        // bool.TryParse accepts "True" or "false" in any case. Anything else, or an empty value,
        // means off. The stored form is always lowercase.
        var defaultVal = bool.TryParse(p.DefaultDisplay, out var b) && b;
        _currentValues[p.Key] = defaultVal ? "true" : "false";

        var cb = new CheckBox
        {
            IsChecked = defaultVal,
            Content = new TextBlock
            {
                Text = defaultVal ? "开" : "关",
                Foreground = BrushMuted,
                FontSize = 11
            },
            Foreground = BrushText,
            Margin = new Thickness(0, 4, 0, 0),
            Tag = p.Key
        };

        // The checkbox's own label text follows the state. Both handlers write lowercase strings,
        // matching what TrySetControlValue expects.
        cb.Checked += (_, _) =>
        {
            if (cb.Content is TextBlock tb) tb.Text = "开";
            _currentValues[p.Key] = "true";
            if (!_suppressEvents) ParamChanged?.Invoke(this, (p.Key, "true"));
        };
        cb.Unchecked += (_, _) =>
        {
            if (cb.Content is TextBlock tb) tb.Text = "关";
            _currentValues[p.Key] = "false";
            if (!_suppressEvents) ParamChanged?.Invoke(this, (p.Key, "false"));
        };
        return cb;
    }

    private UIElement BuildSelect(XmpParamDef p)
    {
        var combo = new ComboBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 12,
            Background = BrushBgCard,
            Foreground = BrushText,
            BorderBrush = BrushBorder,
            Tag = p.Key
        };

        foreach (var lbl in p.SelectLabels)
            combo.Items.Add(new ComboBoxItem { Content = lbl, Foreground = BrushText });

        // A default not found among the labels falls back to the first item. With no labels the
        // stored value is an empty string.
        var defaultIdx = p.SelectLabels.IndexOf(p.DefaultDisplay);
        combo.SelectedIndex = defaultIdx >= 0 ? defaultIdx : 0;
        _currentValues[p.Key] = p.SelectLabels.Count > 0 ? p.SelectLabels[combo.SelectedIndex] : string.Empty;

        // Attached after the initial selection, so the default does not raise ParamChanged. The
        // value reported is the item's label text.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is not ComboBoxItem item) return;
            var val = item.Content?.ToString() ?? string.Empty;
            _currentValues[p.Key] = val;
            if (!_suppressEvents) ParamChanged?.Invoke(this, (p.Key, val));
        };
        return combo;
    }

    private UIElement BuildTextInput(XmpParamDef p)
    {
        _currentValues[p.Key] = p.DefaultDisplay;
        var tb = new TextBox
        {
            Text = p.DefaultDisplay,
            FontSize = 12,
            Background = BrushBgCard,
            Foreground = BrushText,
            BorderBrush = BrushBorder,
            Padding = new Thickness(4, 3, 4, 3),
            Margin = new Thickness(0, 4, 0, 0),
            Tag = p.Key
        };

        // Fires on every text change, so typing raises one ParamChanged per keystroke unless
        // events are suppressed.
        tb.TextChanged += (_, _) =>
        {
            _currentValues[p.Key] = tb.Text;
            if (!_suppressEvents) ParamChanged?.Invoke(this, (p.Key, tb.Text));
        };
        return tb;
    }

    // ── 公开方法 ─────────────────────────────────────────────────────────────

    /// <summary>获取当前参数值快照。</summary>
    internal XmpParamSnapshot GetSnapshot()
    {
        // Copies every entry, including preset-only keys with no matching control, into a new
        // snapshot.
        var snap = new XmpParamSnapshot();
        foreach (var (k, v) in _currentValues)
            snap.Set(k, v);
        return snap;
    }

    /// <summary>刷新参数定义（切换游戏后调用）。</summary>
    internal void UpdateSchema(XmpGameSchema schema)
    {
        // Before the panel has loaded, the call does nothing and the new schema is not stored.
        // OnLoaded then builds from the constructor's definitions.
        if (!IsLoaded) return;

        _suppressEvents = true;
        try
        {
            _params = schema.Params;
            _builtinPresets = schema.BuiltinPresets;

            // 保存当前参数值，切换游戏后尽量恢复
            var savedValues = new Dictionary<string, string>(_currentValues);
            // Clearing lets the rebuild seed only the new schema's visible keys with their
            // defaults. That set is then used to decide which old values carry over.
            _currentValues.Clear();

            BuildParamControls();

            // 恢复参数值（参数 key 相同时保留用户调整）
            foreach (var (k, v) in savedValues)
            {
                // A key survives only if the new schema shows it. Example: old "fov"="90" and a
                // new default of 75 sets the slider to 90, and its handler writes "90" back. A
                // value the control cannot take, such as an unknown select label, leaves the
                // default in place.
                if (_currentValues.ContainsKey(k))
                    ApplyValueToControl(k, v);
            }

            // Built-in presets come from the new schema. User presets are not reloaded here.
            RebuildPresetButtons();
            CubitBarLogger.Xmp.Info($"参数面板 Schema 已更新: {_params.Count} 个参数, {_builtinPresets.Count} 个出厂预设");
        }
        finally
        {
            // No ParamChanged is raised for a schema switch, neither per key nor as a batch.
            _suppressEvents = false;
        }
    }
}
