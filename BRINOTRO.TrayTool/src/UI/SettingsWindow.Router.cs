/*
 * Backs the settings window's auto-configuration panel, its router section and its advanced page.
 * Four toggle flags (_autoConfigA to _autoConfigD) drive button colours and are gathered into a
 * discovery strategy. A run has a 15-second timeout, writes its findings into the configuration
 * and the router URL boxes, and reports them in the result panel. The router handlers edit
 * ConfigurationManager.Instance.Current.Router, building it from Gateway when it is absent, and
 * hand finished sections to UnifiedAiRouter. Nearly every edit sets _gatewayDirty; change handlers
 * skip that while _suppressDirty is true, which reloads use to keep loaded values from counting as
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Gateway;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace BRINOTRO.TrayTool.UI
{
    public partial class SettingsWindow : Window
    {
        // ─── 自动配置按钮辅助 ──────────────────────────────────────────────────────
        private void ApplyAutoConfigButtonVisuals()
        {
            // Repaints all four buttons from their flags; used after a bulk change such as the
            // clear action.
            ApplySingleBtnVisual(AutoCfgBtnA_Border, _autoConfigA, "A");
            ApplySingleBtnVisual(AutoCfgBtnB_Border, _autoConfigB, "B");
            ApplySingleBtnVisual(AutoCfgBtnC_Border, _autoConfigC, "C");
            ApplySingleBtnVisual(AutoCfgBtnD_Border, _autoConfigD, "D");
        }

        /// <summary>
        /// Paints one auto-config button as pressed or idle. The colour strings are parsed into new
        /// brushes on every call, and a null border makes the call do nothing.
        /// </summary>
        private void ApplySingleBtnVisual(Border border, bool pressed, string id)
        {
            if (border == null) return;
            // Background and border each pick the pressed or idle colour constant from the same
            // flag, so the two always change together.
            border.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(
                pressed ? AutoCfgColorPressed : AutoCfgColorIdle));
            border.BorderBrush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(
                pressed ? AutoCfgBorderPressed : AutoCfgBorderIdle));
            // 按下时 Sub 文字变亮绿
            var sub = border.FindName("AutoCfgBtn" + id + "_Sub") as TextBlock
                      ?? FindChildByName<TextBlock>(border, "AutoCfgBtn" + id + "_Sub");
            // The sub-label is looked up by the name "AutoCfgBtn" + id + "_Sub", so "A" finds
            // AutoCfgBtnA_Sub. FindName searches the name scope first; the visual-tree walk is the
            // fallback. If neither finds it, only the border changes.
            if (sub != null)
                sub.Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    pressed ? "#4DCA65" : "#507090"));
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree under parent. It returns the first
        /// element of type T whose Name matches exactly, or null if none does.
        /// </summary>
        private static T? FindChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // A match on the current child wins before its descendants are searched, so a
                // shallower element is returned ahead of a deeper one with the same name.
                if (child is T fe && fe.Name == name) return fe;
                // Recurses into every child, including children that are not of type T, because a
                // matching element may sit deeper inside them.
                var result = FindChildByName<T>(child, name);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Each of the four click handlers follows the same pattern: flip its own flag, repaint
        /// only its own button, and mark the gateway settings unsaved.
        /// </summary>
        private void OnAutoConfigBtnA_Click(object sender, MouseButtonEventArgs e)
        {
            _autoConfigA = !_autoConfigA;
            ApplySingleBtnVisual(AutoCfgBtnA_Border, _autoConfigA, "A");
            _gatewayDirty = true;
        }

        private void OnAutoConfigBtnB_Click(object sender, MouseButtonEventArgs e)
        {
            _autoConfigB = !_autoConfigB;
            ApplySingleBtnVisual(AutoCfgBtnB_Border, _autoConfigB, "B");
            _gatewayDirty = true;
        }

        private void OnAutoConfigBtnC_Click(object sender, MouseButtonEventArgs e)
        {
            _autoConfigC = !_autoConfigC;
            ApplySingleBtnVisual(AutoCfgBtnC_Border, _autoConfigC, "C");
            _gatewayDirty = true;
        }

        private void OnAutoConfigBtnD_Click(object sender, MouseButtonEventArgs e)
        {
            _autoConfigD = !_autoConfigD;
            ApplySingleBtnVisual(AutoCfgBtnD_Border, _autoConfigD, "D");
            _gatewayDirty = true;
        }

        /// <summary>
        /// Resets all four flags together, repaints every button and hides the result panel, so no
        /// result from an earlier run stays on screen.
        /// </summary>
        private void OnAutoConfigClear(object sender, RoutedEventArgs e)
        {
            _autoConfigA = _autoConfigB = _autoConfigC = _autoConfigD = false;
            ApplyAutoConfigButtonVisuals();
            AutoCfgResultBorder.Visibility = Visibility.Collapsed;
            _gatewayDirty = true;
        }

        /// <summary>
        /// Runs only the selected strategies. When nothing is selected, a message is shown in the
        /// result panel and discovery is not started.
        /// </summary>
        private async void OnAutoConfigRun(object sender, RoutedEventArgs e)
        {
            var strategy = CollectAutoConfigStrategy();
            if (strategy == AutoDiscoverStrategy.None)
            {
                SetAutoConfigResult(null, "请先点击选中至少一种策略");
                return;
            }
            await RunAutoConfigDiscoveryAsync(strategy);
        }

        /// <summary>
        /// Ignores the toggle state entirely and always runs every strategy.
        /// </summary>
        private async void OnAutoConfigRunAll(object sender, RoutedEventArgs e)
        {
            await RunAutoConfigDiscoveryAsync(AutoDiscoverStrategy.All);
        }

        /// <summary>
        /// Shared by both run buttons. It disables them both for the whole run, so a second click
        /// cannot start an overlapping discovery, and the finally block turns them back on whatever
        /// the outcome.
        /// </summary>
        private async System.Threading.Tasks.Task RunAutoConfigDiscoveryAsync(AutoDiscoverStrategy strategy)
        {
            AutoCfgRunBtn.IsEnabled = false;
            AutoCfgRunAllBtn.IsEnabled = false;
            SetAutoConfigRunning(strategy);

            try
            {
                // The token cancels after 15 seconds. The resulting OperationCanceledException is
                // caught below and shown as the timeout message.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                var result = await AutoConfigDiscovery.Instance.RunStrategyAsync(strategy, cts.Token);

                // The result is written into the configuration before the UI is touched. The URL
                // boxes below are only set when a value was found, so an empty result never blanks
                // what the user already typed.
                AutoConfigDiscovery.Instance.ApplyToConfig(result);

                // 如果 Ollama 已发现，同时更新路由器 UI 中的 URL 输入框
                if (!string.IsNullOrEmpty(result.OllamaBaseUrl))
                    RouterOllamaUrlBox.Text = result.OllamaBaseUrl;
                if (!string.IsNullOrEmpty(result.OllamaBestModel))
                    RouterOllamaModelBox.Text = result.OllamaBestModel;

                SetAutoConfigResult(result);
                // The settings are marked unsaved only when something was discovered; a run that
                // found nothing leaves the dirty flag as it was.
                if (result.IsAnyFound) _gatewayDirty = true;
            }
            catch (OperationCanceledException)
            {
                SetAutoConfigResult(null, "超时（15s）— 请检查 OC/OL 是否已运行");
            }
            catch (Exception ex)
            {
                SetAutoConfigResult(null, "异常: " + ex.Message);
            }
            finally
            {
                AutoCfgRunBtn.IsEnabled = true;
                AutoCfgRunAllBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the panel in its "running" state: a blue dot, a title naming the strategy, and
        /// every detail line hidden until the result arrives.
        /// </summary>
        private void SetAutoConfigRunning(AutoDiscoverStrategy strategy)
        {
            AutoCfgResultBorder.Visibility = Visibility.Visible;
            AutoCfgResultDot.Fill = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#38B2F5"));
            AutoCfgResultTitle.Text = "正在执行 " + DescribeStrategy(strategy) + "…";
            AutoCfgResultOcWs.Visibility
                = AutoCfgResultOcHttp.Visibility
                = AutoCfgResultOllama.Visibility
                = AutoCfgResultOllamaModel.Visibility
                = AutoCfgResultNotFound.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Two modes. A non-null overrideMsg always wins and shows a red dot with only that text,
        /// even if a result is also given. With no message and a null result, only the panel is
        /// made visible and nothing else changes.
        /// </summary>
        private void SetAutoConfigResult(AutoConfigResult? result, string? overrideMsg = null)
        {
            AutoCfgResultBorder.Visibility = Visibility.Visible;

            if (overrideMsg != null)
            {
                AutoCfgResultDot.Fill = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FCA5A5"));
                AutoCfgResultTitle.Text = overrideMsg;
                AutoCfgResultNotFound.Visibility = Visibility.Collapsed;
                AutoCfgResultOcWs.Visibility = Visibility.Collapsed;
                AutoCfgResultOcHttp.Visibility = Visibility.Collapsed;
                AutoCfgResultOllama.Visibility = Visibility.Collapsed;
                AutoCfgResultOllamaModel.Visibility = Visibility.Collapsed;
                return;
            }

            if (result == null) return;

            bool found = result.IsAnyFound;
            // The dot turns green when IsAnyFound is true and red otherwise.
            AutoCfgResultDot.Fill = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(
                found ? "#4DCA65" : "#FCA5A5"));
            // The elapsed time is rounded to whole milliseconds by F0; for example, 1234.6 ms is
            // shown as "1235ms".
            AutoCfgResultTitle.Text = found
                ? $"✓ 发现成功  耗时 {result.Elapsed.TotalMilliseconds:F0}ms  策略: {DescribeStrategy(result.Strategy)}"
                : "未发现可用端点  策略: " + DescribeStrategy(result.Strategy);

            // Each detail line gets a fixed-width label prefix so the values line up in the panel.
            SetLabeledText(AutoCfgResultOcWs, result.OcWsUrl, "OC WS:     ");
            SetLabeledText(AutoCfgResultOcHttp, result.OcHttpApiUrl, "OC HTTP:   ");
            SetLabeledText(AutoCfgResultOllama, result.OllamaBaseUrl, "Ollama:    ");
            // The model line combines the best model with the installed count. With best model "m"
            // and three models it reads "m  (共 3 个已安装)". When there is no best model, null is
            // passed instead.
            SetLabeledText(AutoCfgResultOllamaModel,
                result.OllamaBestModel != null
                    ? $"{result.OllamaBestModel}  (共 {result.OllamaModels.Count} 个已安装)"
                    : null,
                "模型:      ");
            // The "not found" hint is shown exactly when the title reports failure.
            AutoCfgResultNotFound.Visibility = found ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Turns a strategy value into a readable label. All and None are matched by equality
        /// first; any other value lists its set flags in a fixed order. For example,
        /// UnityIpc|ProcessPort gives "IPC+进程". A non-zero value with none of the four flags gives
        /// an empty string.
        /// </summary>
        private static string DescribeStrategy(AutoDiscoverStrategy s)
        {
            if (s == AutoDiscoverStrategy.All) return "全部(A+B+C+D)";
            if (s == AutoDiscoverStrategy.None) return "无";

            var parts = new List<string>();
            if (s.HasFlag(AutoDiscoverStrategy.UnityIpc)) parts.Add("IPC");
            if (s.HasFlag(AutoDiscoverStrategy.LocalScan)) parts.Add("扫描");
            if (s.HasFlag(AutoDiscoverStrategy.ProcessPort)) parts.Add("进程");
            if (s.HasFlag(AutoDiscoverStrategy.FileHints)) parts.Add("文件");
            return string.Join("+", parts);
        }

        #region 路由器设置

        /// <summary>
        /// The two OnRouterSettingChanged overloads exist so that both routed events and selection
        /// changes can share this logic. Both only mark the settings unsaved, and only when no
        /// reload is in progress.
        /// </summary>
        private void OnRouterSettingChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressDirty) return;
            _gatewayDirty = true;
        }

        private void OnRouterSettingChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressDirty) return;
            _gatewayDirty = true;
        }

        /// <summary>
        /// The label is updated before the suppress check, so it follows the slider during a reload
        /// too. The null check covers the label not existing yet. The cast truncates, so 30.7 shows
        /// as "30s".
        /// </summary>
        private void OnRouterProbeIntervalChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (RouterProbeIntervalText != null)
                RouterProbeIntervalText.Text = $"{(int)e.NewValue}s";
            if (_suppressDirty) return;
            _gatewayDirty = true;
        }

        /// <summary>
        /// The probe button stays disabled while every backend is probed. Failures are only logged,
        /// and the button is re-enabled in finally whether or not probing succeeded.
        /// </summary>
        private async void OnRouterProbeAll(object sender, RoutedEventArgs e)
        {
            RouterProbeBtn.IsEnabled = false;
            RouterStatusText.Text = "正在探活所有后端...";
            try
            {
                await UnifiedAiRouter.Instance.ProbeAllAsync();
                // The status refresh is queued on the window's dispatcher so that it updates the
                // controls after probing finishes.
                await Dispatcher.InvokeAsync(RefreshRouterStatusUI);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[RouterUI] 手动探活异常: {ex.Message}", nameof(OnRouterProbeAll));
            }
            finally
            {
                RouterProbeBtn.IsEnabled = true;
            }
        }

        // ─── 中国区 AI 厂商预设添加 ────────────────────────────────────────────────────
        private void OnAddChinaApiPreset(object sender, RoutedEventArgs e)
        {
            // Works only for a Button whose Tag holds a preset id string; any other sender does
            // nothing.
            if (sender is not Button btn || btn.Tag is not string presetId) return;
            var cfg = ConfigurationManager.Instance.Current;
            // When Router is null it is built from the Gateway section and stored back. That
            // assignment happens before the duplicate check and the id lookup, so it stays in
            // place even if no slot is added.
            var router = cfg.Router ?? RouterSection.MigrateFromGateway(cfg.Gateway);
            cfg.Router = router;

            // 如果相同 Id 的槽位已存在（例如已添加过），跳过
            if (router.CustomSlots.Any(c => c.Id == presetId))
            {
                System.Windows.MessageBox.Show(
                    $"槽位 \"{presetId}\" 已存在，请直接在下方列表中配置 API Key。",
                    "槽位已存在", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each known id maps to a preset factory called with an empty string, so the new slot
            // starts without a key. An unknown id yields null, and nothing is added.
            var slot = presetId switch
            {
                "deepseek-v3" => ChinaApiPresets.DeepSeek(""),
                "qwen-max" => ChinaApiPresets.QwenMax(""),
                "zhipu-glm4" => ChinaApiPresets.ZhipuGlm4(""),
                "baidu-ernie4" => ChinaApiPresets.BaiduErnie(""),
                "moonshot-kimi" => ChinaApiPresets.MoonshotKimi(""),
                "volcano-doubao" => ChinaApiPresets.VolcanoDoubao(""),
                "minimax-m2" => ChinaApiPresets.MiniMax(""),
                "sensenova-v6" => ChinaApiPresets.SenseNova(""),
                "baichuan4" => ChinaApiPresets.Baichuan(""),
                "yi-lightning" => ChinaApiPresets.YiAi(""),
                _ => null
            };

            if (slot == null) return;
            // The slot is added to the list before the editor opens. Cancelling the editor
            // therefore leaves the slot in the list with its empty key.
            router.CustomSlots.Add(slot);
            _gatewayDirty = true;
            RefreshRouterCustomSlotList();
            // 自动打开编辑窗口
            ShowCustomSlotEditor(slot);
        }

        // ─── 外国 AI 厂商预设添加 ──────────────────────────────────────────────────────
        private void OnAddGlobalApiPreset(object sender, RoutedEventArgs e)
        {
            // Follows the same flow as OnAddChinaApiPreset: build Router from Gateway if it is
            // absent, refuse duplicate ids, create the slot with an empty key, add it, then open
            // the editor.
            if (sender is not Button btn || btn.Tag is not string presetId) return;
            var cfg = ConfigurationManager.Instance.Current;
            var router = cfg.Router ?? RouterSection.MigrateFromGateway(cfg.Gateway);
            cfg.Router = router;

            if (router.CustomSlots.Any(c => c.Id == presetId))
            {
                System.Windows.MessageBox.Show(
                    $"槽位 \"{presetId}\" 已存在，请直接在下方列表中配置 API Key。",
                    "槽位已存在", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var slot = presetId switch
            {
                "openai-gpt4o" => GlobalApiPresets.OpenAI(""),
                "anthropic-claude" => GlobalApiPresets.AnthropicClaude(""),
                "google-gemini" => GlobalApiPresets.GoogleGemini(""),
                "mistral-large" => GlobalApiPresets.Mistral(""),
                "groq-llama" => GlobalApiPresets.Groq(""),
                "together-llama" => GlobalApiPresets.TogetherAI(""),
                "perplexity-sonar" => GlobalApiPresets.Perplexity(""),
                "cohere-command-r" => GlobalApiPresets.Cohere(""),
                "openrouter" => GlobalApiPresets.OpenRouter(""),
                "fireworks-deepseek" => GlobalApiPresets.FireworksAI(""),
                _ => null
            };

            if (slot == null) return;
            router.CustomSlots.Add(slot);
            _gatewayDirty = true;
            RefreshRouterCustomSlotList();
            ShowCustomSlotEditor(slot);
        }

        private void OnOpenProviderLink(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string url) return;
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // handler. A launch failure is logged rather than shown to the user.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Warning($"[RouterUI] 打开链接失败: {url} — {ex.Message}", nameof(OnOpenProviderLink));
            }
        }

        /// <summary>
        /// The two provider lists toggle between collapsed and visible, and the arrow glyph shows
        /// the state the list has just been switched to.
        /// </summary>
        private void OnToggleChinaProviders(object sender, MouseButtonEventArgs e)
        {
            bool isVisible = ChinaProviderList.Visibility == Visibility.Visible;
            ChinaProviderList.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            ChinaExpandIcon.Text = isVisible ? "▸" : "▾";
        }

        private void OnToggleGlobalProviders(object sender, MouseButtonEventArgs e)
        {
            bool isVisible = GlobalProviderList.Visibility == Visibility.Visible;
            GlobalProviderList.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            GlobalExpandIcon.Text = isVisible ? "▸" : "▾";
        }

        /// <summary>
        /// Needs both a selected ComboBoxItem whose Tag is a known key in RouterPresets.All and a
        /// Yes answer; otherwise nothing changes.
        /// </summary>
        private async void OnRouterApplyPreset(object sender, RoutedEventArgs e)
        {
            if (RouterPresetCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string presetKey) return;
            if (!RouterPresets.All.TryGetValue(presetKey, out var factory)) return;

            var result = System.Windows.MessageBox.Show(
                $"应用预设「{presetKey}」将覆盖当前路由配置并触发全量重探，是否继续？",
                "应用路由预设", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            // The factory builds a fresh section. If a router already exists, its custom slots are
            // placed into the new section, so applying a preset replaces the routing settings but
            // not the user's slots.
            var newSection = factory();
            // 保留用户现有自定义槽位
            var cfg = ConfigurationManager.Instance.Current;
            if (cfg.Router != null)
                newSection.CustomSlots = cfg.Router.CustomSlots;
            cfg.Router = newSection;
            _gatewayDirty = true;

            // The form is reloaded from the new section before it is pushed to the router. A
            // failed push is only logged, and the configuration keeps the new section.
            LoadRouterSection();
            try
            {
                await UnifiedAiRouter.Instance.ApplyNewConfigAsync(newSection);
                RefreshRouterStatusUI();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[RouterUI] ApplyNewConfig 失败: {ex.Message}", nameof(OnRouterApplyPreset));
            }
        }

        /// <summary>
        /// Opens the modal slot editor owned by this window. On cancel it returns without marking
        /// anything unsaved, saving or pushing.
        /// </summary>
        private async void ShowCustomSlotEditor(CustomSlotConfig slot)
        {
            var dlg = new CustomSlotEditorDialog(slot) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            _gatewayDirty = true;
            RefreshRouterCustomSlotList();

            // 获取路由器配置
            var cfg = ConfigurationManager.Instance.Current;
            // Builds Router from Gateway if it is absent, so there is always a section to push.
            var router = cfg.Router ?? RouterSection.MigrateFromGateway(cfg.Gateway);
            cfg.Router = router;

            // 先保存到磁盘，再推送
            try { await ConfigurationManager.Instance.SaveAsync(); }
            catch (Exception ex) { Logger.Warning($"[RouterUI] 保存配置失败: {ex.Message}", nameof(ShowCustomSlotEditor)); }

            // The push runs even if the save above failed, because each step has its own catch.
            // The status panel is refreshed only when the push succeeds.
            try { await UnifiedAiRouter.Instance.ApplyNewConfigAsync(router); RefreshRouterStatusUI(); }
            catch (Exception ex) { Logger.Warning($"[RouterUI] ApplyNewConfig 失败: {ex.Message}", nameof(ShowCustomSlotEditor)); }
        }

        /// <summary>
        /// Removes a slot by id after confirmation. A missing router or unknown id returns
        /// silently. The deletion is only marked unsaved; it is neither saved nor pushed here.
        /// </summary>
        private void DeleteCustomSlot(string slotId)
        {
            var router = ConfigurationManager.Instance.Current.Router;
            if (router == null) return;
            var slot = router.CustomSlots.FirstOrDefault(c => c.Id == slotId);
            if (slot == null) return;

            var result = System.Windows.MessageBox.Show(
                $"删除槽位「{slot.DisplayName}」？", "删除槽位", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            router.CustomSlots.Remove(slot);
            _gatewayDirty = true;
            RefreshRouterCustomSlotList();
        }

        #endregion

        #region 高级页功能

        private async void OnPushGatewayConfig(object sender, RoutedEventArgs e)
        {
            // Form values are gathered and saved before anything is sent. If the save fails, the
            // method returns and the gateway is not pushed.
            CollectGatewaySettings();
            try { await ConfigurationManager.Instance.SaveAsync(); }
            catch (Exception ex) { Logger.Warning($"[Settings] 保存配置失败: {ex.Message}", nameof(OnPushGatewayConfig)); return; }
            SetPushStatus(GatewayPushStatusText, L10n.T("push.gateway.pushing"), "#F5A623");
            UnitySettingsBridge.Instance.PushGatewayConfig();
            // The dirty flag is cleared once the push has been issued, not after any reply. After
            // a 1500 ms wait, a status request is sent and the label moves to its "refreshing"
            // text.
            _gatewayDirty = false;
            await System.Threading.Tasks.Task.Delay(1500);
            UnitySettingsBridge.Instance.RequestGatewayStatus();
            SetPushStatus(GatewayPushStatusText, L10n.T("push.gateway.refreshing"), "#A8B8CA");
        }

        private void OnOpenLogFile(object sender, RoutedEventArgs e)
        {
            try
            {
                // The log file is opened through the shell in its default application. When it
                // does not exist, an information box is shown; launch errors are only logged.
                if (File.Exists(Constants.LogFile))
                {
                    Process.Start(new ProcessStartInfo(Constants.LogFile) { UseShellExecute = true });
                }
                else
                {
                    System.Windows.MessageBox.Show(L10n.T("dialog.log.not_found"), L10n.T("dialog.log.not_found_title"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[Settings] 打开日志文件失败: {ex.Message}", nameof(OnOpenLogFile));
            }
        }

        private async void OnExportConfig(object sender, RoutedEventArgs e)
        {
            // The suggested file name embeds the local date and time as yyyyMMdd_HHmm, so exports
            // made in different minutes get different names.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = L10n.T("settings.advanced.export"),
                Filter = L10n.T("dialog.export.filter"),
                FileName = $"brinotro_config_{DateTime.Now:yyyyMMdd_HHmm}.json"
            };
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // The export text comes from the configuration manager and is written as UTF-8.
                // Any failure, either building the text or writing it, is shown in an error box.
                var json = await ConfigurationManager.Instance.ExportJsonAsync();
                await File.WriteAllTextAsync(dlg.FileName, json, System.Text.Encoding.UTF8);
                System.Windows.MessageBox.Show(L10n.T("dialog.export.success"), L10n.T("dialog.export.success_title"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(L10n.T("dialog.export.error", ex.Message), L10n.T("dialog.export.error_title"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void OnImportConfig(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = L10n.T("settings.advanced.import"),
                Filter = L10n.T("dialog.import.filter")
            };
            if (dlg.ShowDialog(this) != true) return;

            // Import needs both a chosen file and a Yes on the warning, because it replaces the
            // current configuration.
            if (System.Windows.MessageBox.Show(L10n.T("dialog.import.confirm"), L10n.T("dialog.import.title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            try
            {
                var json = await File.ReadAllTextAsync(dlg.FileName, System.Text.Encoding.UTF8);
                await ConfigurationManager.Instance.ImportJsonAsync(json);
                // _suppressDirty is set while the form reloads the imported values, so change
                // handlers fired by the reload do not mark the freshly imported configuration as
                // unsaved.
                _suppressDirty = true;
                LoadCurrentConfig();
                _suppressDirty = false;
                System.Windows.MessageBox.Show(L10n.T("dialog.import.success"), L10n.T("dialog.import.success_title"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(L10n.T("dialog.import.error", ex.Message), L10n.T("dialog.import.error_title"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
