/*
 * Builds, entirely in code, a modal editor for one CustomSlotConfig. The constructor lays out a
 * two-column grid and seeds its fields from the slot. Only the Save handler writes them back,
 * through ApplyChanges, so Cancel or closing the window leaves the slot object untouched. The test
 * button reads the unsaved field values, probes a throwaway BackendSlot built from them and
 * disposes it, without touching _slot. A non-empty API key turns the enable flag on when the
 * dialog opens, while the key is typed and again on save, and a successful probe turns it on as
 * well.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.Gateway;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// 自定义 API 槽位编辑对话框。
/// 暗蓝极简主题，支持配置 URL / 模型 / API Key / 优先级 / 路由标志，并提供「测试连接」按钮。
/// </summary>
internal sealed class CustomSlotEditorDialog : Window
{
    /// <summary>
    /// The caller's config object, edited in place by ApplyChanges, so after Save the caller sees
    /// the new values through its own reference.
    /// </summary>
    private readonly CustomSlotConfig _slot;
    private readonly TextBox _nameBox;
    private readonly TextBox _urlBox;
    private readonly TextBox _modelBox;
    private readonly PasswordBox _keyBox;
    /// <summary>
    /// Kept as free text; ApplyChanges parses it and accepts only 1 to 98.
    /// </summary>
    private readonly TextBox _priorityBox;
    private readonly CheckBox _enabledForAgentChk;
    private readonly CheckBox _enabledForChatChk;
    /// <summary>
    /// Master enable flag; besides the user, the key box handler, a successful probe and
    /// ApplyChanges can each set it to true, but none of them ever clears it.
    /// </summary>
    private readonly CheckBox _enabledChk;
    /// <summary>
    /// Collapsed until the first test so the row takes no height; OnTestConnection makes it visible
    /// and colours it by outcome.
    /// </summary>
    private readonly TextBlock _testResultText;
    private readonly Button _testBtn;

    public CustomSlotEditorDialog(CustomSlotConfig slot)
    {
        _slot = slot;

        Title                   = $"配置 API 槽位  ·  {slot.Id}";
        Width                   = 480;
        // Width is fixed while height follows the ten auto-sized grid rows, and NoResize stops the
        // user from changing either.
        SizeToContent           = SizeToContent.Height;
        // CenterOwner only centres the window when the caller sets Owner before showing it.
        WindowStartupLocation   = WindowStartupLocation.CenterOwner;
        Background              = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0E1A28"));
        Foreground              = Brushes.White;
        ResizeMode              = ResizeMode.NoResize;
        FontFamily              = new FontFamily("Microsoft YaHei UI, Segoe UI");
        FontSize                = 12;

        var stack = new StackPanel { Margin = new Thickness(0) };

        // ----- Title Bar -----
        var titleBar = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A1520")),
            Padding    = new Thickness(16, 10, 16, 10),
        };
        var titleInner = new StackPanel();
        titleInner.Children.Add(new TextBlock
        {
            Text       = "配置 API 槽位",
            FontSize   = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0D8F0")),
        });
        titleInner.Children.Add(new TextBlock
        {
            Text       = slot.Id,
            FontSize   = 10,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A7090")),
        });
        titleBar.Child = titleInner;
        stack.Children.Add(titleBar);

        // ----- Body Grid -----
        var grid = new Grid
        {
            Margin = new Thickness(16, 12, 16, 8),
        };

        // 10 行定义
        // 行  0: 槽位 ID（只读提示）
        // 行  1: 显示名称
        // 行  2: URL
        // 行  3: 模型
        // 行  4: 优先级
        // 行  5: API Key + 测试按钮
        // 行  6: 测试结果文字
        // 行  7: 启用槽位标志（单列跨越）
        // 行  8: Agent 路由标志
        // 行  9: Chat 路由标志
        for (int i = 0; i < 10; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Column 0 holds the 90-pixel labels and column 1 takes the remaining width for the
        // inputs; the check boxes span both.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Running row index shared with the helpers below: each AddRow or AddCheckRow call
        // consumes one row via row++, so the order of calls must match the ten row definitions
        // above. The box returned for the read-only ID row is discarded, so the ID is shown but
        // never read back.
        int row = 0;

        // Row 0 — 槽位 ID（只读）
        AddRow("槽位 ID", slot.Id, row++, hint: "槽位唯一标识符（只读）", readOnly: true);

        // Row 1 — 显示名称
        _nameBox  = AddRow("显示名称", slot.DisplayName, row++, hint: "用户可见名称，如 DeepSeek-V3");

        // Row 2 — URL
        _urlBox   = AddRow("API 地址", slot.BaseUrl, row++, hint: "API 基础 URL，如 https://api.deepseek.com");

        // Row 3 — 模型
        _modelBox = AddRow("模型 ID", slot.Model, row++, hint: "模型标识符，如 deepseek-chat / gpt-4o");

        // Row 4 — 优先级
        _priorityBox = AddRow("优先级", slot.Priority.ToString(), row++, hint: "1–98；数值越小越优先（10=OC WS，20=OC HTTP，30=Ollama）");

        // Row 5 — API Key + 测试按钮
        var keyLabel = new TextBlock
        {
            Text = "API Key",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6090B8")),
            FontSize = 11,
        };
        // The key row is built by hand instead of through AddRow because column 1 must hold both
        // the PasswordBox and the test button.
        Grid.SetRow(keyLabel, row);
        Grid.SetColumn(keyLabel, 0);
        grid.Children.Add(keyLabel);

        // Nested grid: the key box stretches in the star column while the button keeps its
        // 68-pixel width in the auto column.
        var keyRow = new Grid();
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        keyRow.Margin = new Thickness(0, 3, 0, 3);

        // The key is loaded here, before the PasswordChanged handler is attached further down, so
        // loading an existing key does not run that handler.
        _keyBox = new PasswordBox
        {
            Password     = slot.ApiKey,
            Padding      = new Thickness(8, 5, 8, 5),
            Background   = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A2A3A")),
            Foreground   = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0E8FF")),
            BorderBrush  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A3A4A")),
            BorderThickness = new Thickness(1),
            ToolTip      = "API Key（密文显示）。填入后自动勾选「启用此槽位」。",
        };
        Grid.SetColumn(_keyBox, 0);
        keyRow.Children.Add(_keyBox);

        _testBtn = new Button
        {
            Content     = "测试连接",
            Width       = 68,
            Height      = 26,
            Margin      = new Thickness(6, 0, 0, 0),
            Padding     = new Thickness(0),
            Background  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A3A5A")),
            Foreground  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80C0E8")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A5A8A")),
            BorderThickness = new Thickness(1),
            FontSize    = 10,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip     = "用当前填写的参数探活 API 端点，验证连接可用性",
        };
        // OnTestConnection is async void, so nothing waits on it; it disables this button itself
        // while a probe runs.
        _testBtn.Click += OnTestConnection;
        Grid.SetColumn(_testBtn, 1);
        keyRow.Children.Add(_testBtn);

        Grid.SetRow(keyRow, row);
        Grid.SetColumn(keyRow, 1);
        grid.Children.Add(keyRow);
        // Because the key row is placed by hand, the counter has to be advanced explicitly here
        // and after the result row.
        row++;

        // Row 6 — 测试结果
        _testResultText = new TextBlock
        {
            FontSize   = 10,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A6080")),
            Margin     = new Thickness(0, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        Grid.SetRow(_testResultText, row);
        Grid.SetColumn(_testResultText, 1);
        grid.Children.Add(_testResultText);
        row++;

        // Row 7 — 启用槽位（如果已有 API Key，默认勾选）
        bool effectiveEnabled = slot.Enabled || !string.IsNullOrEmpty(slot.ApiKey);
        // A slot saved as disabled but holding a key opens checked: Enabled false with ApiKey
        // "abc" gives true, while Enabled false with an empty or null key stays unchecked.
        _enabledChk = AddCheckRow("启用此槽位（填入 API Key 后自动勾选）", effectiveEnabled, row++,
            hint: "取消勾选 = 配置保留但不参与路由");

        // Row 8 — 用于 Agent 路径
        _enabledForAgentChk = AddCheckRow("用于 Agent 路径（BrinotroTextGenerationService）", slot.EnabledForAgent, row++);

        // Row 9 — 用于 Chat / Fallback
        _enabledForChatChk  = AddCheckRow("用于基础对话（OC 路径 Fallback）",            slot.EnabledForChat,  row++);

        // 监听 API Key 输入，有内容时自动勾选「启用此槽位」
        _keyBox.PasswordChanged += (_, _) =>
        {
            // Only ever checks the box; clearing the key does not uncheck it.
            if (!string.IsNullOrEmpty(_keyBox.Password))
                _enabledChk.IsChecked = true;
        };

        stack.Children.Add(grid);

        // ----- Footer Buttons (OK / Cancel) -----
        var footer = new Border
        {
            Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A1520")),
            BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A2A3A")),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding         = new Thickness(16, 10, 16, 10),
        };
        var footerPanel = new StackPanel
        {
            Orientation        = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        var saveBtn = new Button
        {
            Content     = "保存",
            Width       = 80,
            Height      = 30,
            Margin      = new Thickness(0, 0, 8, 0),
            Background  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A5A30")),
            Foreground  = Brushes.White,
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A8A50")),
            BorderThickness = new Thickness(1),
            FontWeight  = FontWeights.SemiBold,
            ToolTip     = "保存并关闭（将触发路由重建 + 探活）",
        };
        var cancelBtn = new Button
        {
            Content     = "取消",
            Width       = 80,
            Height      = 30,
            Background  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A2A3A")),
            Foreground  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A0B8C8")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A3A4A")),
            BorderThickness = new Thickness(1),
        };

        // This is the only path that calls ApplyChanges, so edits reach _slot solely on Save.
        saveBtn.Click += (_, _) =>
        {
            ApplyChanges();
            DialogResult = true;
            Close();
        };
        cancelBtn.Click += (_, _) =>
        {
            // Cancel and the window's close button both leave _slot unchanged, and ShowDialog then
            // returns false.
            DialogResult = false;
            Close();
        };

        footerPanel.Children.Add(saveBtn);
        footerPanel.Children.Add(cancelBtn);
        footer.Child = footerPanel;
        stack.Children.Add(footer);

        Content = stack;

        // ----------------------------------------------------------------
        //  Row Helpers
        // ----------------------------------------------------------------
        TextBox AddRow(string label, string value, int r,
            string? hint = null, bool readOnly = false)
        {
            // Local function capturing grid. It places a label in column 0 and a TextBox in column
            // 1 of row r and returns the box so the constructor can keep it for reading on save.
            var lblBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6090B8")),
                FontSize = 11,
            };
            Grid.SetRow(lblBlock, r);
            Grid.SetColumn(lblBlock, 0);
            grid.Children.Add(lblBlock);

            // Read-only boxes get darker colours to set them apart; hint becomes the tooltip, and
            // a null hint leaves none.
            var box = new TextBox
            {
                Text = value,
                IsReadOnly = readOnly,
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(8, 5, 8, 5),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    readOnly ? "#0D1820" : "#1A2A3A")),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    readOnly ? "#4A6A8A" : "#D0E8FF")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A3A4A")),
                BorderThickness = new Thickness(1),
                ToolTip = hint,
            };
            Grid.SetRow(box, r);
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);
            return box;
        }

        CheckBox AddCheckRow(string label, bool val, int r,
            string? hint = null)
        {
            // Check boxes carry their label as Content and span both columns instead of using the
            // label column.
            var chk = new CheckBox
            {
                Content   = label,
                IsChecked = val,
                Margin    = new Thickness(0, 4, 0, 4),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A0C0D8")),
                ToolTip   = hint,
            };
            Grid.SetRow(chk, r);
            Grid.SetColumnSpan(chk, 2);
            grid.Children.Add(chk);
            return chk;
        }
    }

    // ======================================================================
    //  Test Connection — 用临时 BackendSlot 探活，不动实际路由
    // ======================================================================
    private async void OnTestConnection(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole probe so a second click cannot start a parallel
        // test; the finally block re-enables it whatever the outcome.
        _testBtn.IsEnabled = false;
        _testBtn.Content   = "测试中…";
        _testResultText.Visibility  = Visibility.Visible;
        _testResultText.Foreground  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5090B8"));
        _testResultText.Text        = "正在探活，请稍候…";

        // "ollama" and "azure-openai" get their own kinds; any other Type value, null included,
        // falls back to CustomOpenAiCompat.
        var kind = _slot.Type switch
        {
            "ollama"       => BackendKind.CustomOllama,
            "azure-openai" => BackendKind.AzureOpenAi,
            _              => BackendKind.CustomOpenAiCompat,
        };

        // Built from the current, unsaved field values with "-test" appended to the ID, so a test
        // reflects edits before they are saved; the priority box is not read and a fixed 50 is
        // passed instead.
        var tempSlot = new BackendSlot(
            _slot.Id + "-test",
            kind,
            50,
            _nameBox.Text.Trim(),
            _urlBox.Text.Trim(),
            _modelBox.Text.Trim(),
            _keyBox.Password,
            8000,
            true,
            "",
            true,
            true,
            _slot.ExtraHeaders,
            true);

        try
        {
            // default supplies no cancellation token, so the dialog waits as long as ProbeAsync
            // takes; only a Ready status counts as success.
            var status = await tempSlot.ProbeAsync(default);
            bool ok    = status == BackendStatus.Ready;

            _testResultText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                ok ? "#40C070" : "#E06060"));
            // On failure the message shows tempSlot.LastError rather than the status value.
            _testResultText.Text = ok
                ? $"连接成功  ✓  状态：{status}"
                : $"连接失败  ✗  {tempSlot.LastError}";

            // 测试成功后自动勾选启用
            if (ok) _enabledChk.IsChecked = true;
        }
        catch (Exception ex)
        {
            // Catching here matters because this is an async void handler, so an escaping
            // exception would be rethrown on the dispatcher instead of reaching a caller.
            _testResultText.Foreground  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E06060"));
            _testResultText.Text        = $"探活异常: {ex.Message}";
        }
        finally
        {
            // Runs after success, failure or exception alike, so the temporary slot is always
            // disposed and the button restored.
            tempSlot.Dispose();
            _testBtn.IsEnabled = true;
            _testBtn.Content   = "测试连接";
        }
    }

    // ======================================================================
    //  设置保存 — 将编辑器状态写回 CustomSlotConfig
    // ======================================================================
    private void ApplyChanges()
    {
        _slot.DisplayName      = _nameBox.Text.Trim();
        _slot.BaseUrl          = _urlBox.Text.Trim();
        _slot.Model            = _modelBox.Text.Trim();
        _slot.ApiKey           = _keyBox.Password;
        // IsChecked is nullable, and comparing with true turns null into false. The key check
        // below then overrides this box: with any non-empty key the slot is saved as enabled even
        // if unchecked, so unchecking takes effect only once the key is cleared.
        _slot.Enabled          = _enabledChk.IsChecked == true;
        _slot.EnabledForAgent  = _enabledForAgentChk.IsChecked == true;
        _slot.EnabledForChat   = _enabledForChatChk.IsChecked == true;

        // 保险：有 API Key 必须 enabled
        if (!string.IsNullOrEmpty(_slot.ApiKey))
            _slot.Enabled = true;

        // Parse Priority — 合法范围 1–98
        if (int.TryParse(_priorityBox.Text, out int parsedPriority) && parsedPriority >= 1 && parsedPriority <= 98)
            _slot.Priority = parsedPriority;
    }
}
