/*
 * Runs a four-step modal wizard that turns a scene preset template into an active preset. Step 1
 * shows one clickable tile per builtin template, or a fixed fallback set when loading them throws.
 * Steps 2 and 3 are panels that the Next button moves through, and step 4 runs ApplyWizardAsync.
 * The selected template id and name, the current step and the apply run's token source are shared
 * fields that the click handlers and the apply task read and rewrite. When applying ends, the Next
 * button's handlers are swapped so it closes the dialog, retries, or restores normal navigation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Social;

namespace BRINOTRO.TrayTool.UI
{
    public partial class ScenePresetWizardDialog : Window
    {
        /// <summary>
        /// Shows the wizard modally from step 1; ShowDialog blocks until the window closes.
        /// </summary>
        public static void ShowWizard(Window? owner = null)
        {
            var dlg = new ScenePresetWizardDialog();
            if (owner != null)
                dlg.Owner = owner;
            dlg.ShowDialog();
        }

        /// <summary>
        /// The preselected id must be stored before ShowDialog, because Window_Loaded runs while
        /// ShowDialog blocks and reads it then; the wizard then opens at step 2.
        /// </summary>
        public static void ShowWizardForTemplate(string builtinId, Window? owner = null)
        {
            var dlg = new ScenePresetWizardDialog();
            if (owner != null)
                dlg.Owner = owner;
            dlg._preSelectedTemplateId = builtinId;
            dlg.ShowDialog();
        }
        private const string Tag = "[PresetWizard]";
        /// <summary>
        /// Read once in Window_Loaded; null means the wizard starts at step 1.
        /// </summary>
        private string? _preSelectedTemplateId;

        /// <summary>
        /// Current step, 1 to 4; change it only through GoToStep so the panels, dots and buttons
        /// stay in line with it.
        /// </summary>
        private int _step = 1;
        /// <summary>
        /// Stays null until a tile is clicked or a template is preselected; at step 1, Next refuses
        /// to advance while it is null.
        /// </summary>
        private string? _selectedTemplateId;
        private string? _selectedTemplateName;

        public ScenePresetWizardDialog()
        {
            InitializeComponent();
            // Closing the window cancels any running apply, so a pending activation wait throws at
            // once instead of lasting up to ten seconds.
            Closed += Window_Closed;
        }

        // ------------------------------------------------------------------ //
        //  WIZARD MODE
        // ------------------------------------------------------------------ //

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The step 1 UI is built and shown first; a preselection then jumps straight to step 2
            // through GoToStep, which also updates _step.
            LoadBuiltinTemplates();
            UpdateStepVisibility(1);

            // If a template was pre-selected, skip Step 1
            if (_preSelectedTemplateId != null)
            {
                _selectedTemplateId = _preSelectedTemplateId;
                var preset = ScenePresetStore.Instance.GetById(_preSelectedTemplateId);
                // GetById may return null for an unknown id; the name then falls back to a fixed
                // label, while the unknown id stays selected and is later passed to activation.
                _selectedTemplateName = preset?.Name ?? "预设";
                GoToStep(2);
            }
        }

        private void LoadBuiltinTemplates()
        {
            // Clearing first keeps repeated loads from adding duplicate tiles.
            TemplatePanel.Children.Clear();
            IReadOnlyList<CharacterScenePreset> builtins;
            try
            {
                builtins = ScenePresetStore.Instance.GetBuiltins();
            }
            catch
            {
                // An exception of any type from the store swaps in the six hard-coded templates,
                // so a store failure still leaves tiles to choose from.
                builtins = BuildFallbackTemplates();
            }

            foreach (var preset in builtins)
            {
                var tile = BuildTemplateTile(preset);
                TemplatePanel.Children.Add(tile);
            }
        }

        private Border BuildTemplateTile(CharacterScenePreset preset)
        {
            // Id and name are copied to locals now, so the click handler uses the values from when
            // the tile was built even if the preset object changes later.
            string capturedId = preset.Id;
            string capturedName = preset.Name;

            var tile = new Border
            {
                Width = 180,
                Height = 80,
                Margin = new Thickness(6),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A2A3A")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF404060")),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var stack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            stack.Children.Add(new TextBlock
            {
                Text = preset.IconKey,
                FontSize = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFECEFF4"))
            });
            stack.Children.Add(new TextBlock
            {
                Text = preset.Name,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAABBCC")),
                Margin = new Thickness(0, 2, 0, 0)
            });

            tile.Child = stack;
            // A click selects and advances at once, so the step 1 Next check only matters when no
            // tile was clicked.
            tile.MouseLeftButtonUp += (_, _) =>
            {
                _selectedTemplateId = capturedId;
                _selectedTemplateName = capturedName;
                GoToStep(2);
            };
            return tile;
        }

        /// <summary>
        /// Used only when GetBuiltins throws; these entries carry just id, name, icon and the
        /// builtin flag, so saving a copy in ApplyWizardAsync works only if GetById finds the same
        /// id in the store.
        /// </summary>
        private static List<CharacterScenePreset> BuildFallbackTemplates()
        {
            return new List<CharacterScenePreset>
            {
                new CharacterScenePreset { Id = "00000000-bb01-0000-0000-000000000001", Name = "日常", IconKey = "☀", IsBuiltin = true },
                new CharacterScenePreset { Id = "00000000-bb01-0000-0000-000000000002", Name = "派对", IconKey = "🎉", IsBuiltin = true },
                new CharacterScenePreset { Id = "00000000-bb01-0000-0000-000000000003", Name = "工作", IconKey = "💼", IsBuiltin = true },
                new CharacterScenePreset { Id = "00000000-bb01-0000-0000-000000000004", Name = "睡眠", IconKey = "🌙", IsBuiltin = true },
                new CharacterScenePreset { Id = "00000000-bb01-0000-0000-000000000005", Name = "游戏", IconKey = "🎮", IsBuiltin = true },
                new CharacterScenePreset { Id = "00000000-bb01-0000-0000-000000000006", Name = "陪伴", IconKey = "💕", IsBuiltin = true }
            };
        }

        /// <summary>
        /// The only writer of _step; it keeps the step number and the matching UI update together.
        /// </summary>
        private void GoToStep(int step)
        {
            _step = step;
            UpdateStepVisibility(step);
        }

        /// <summary>
        /// Redraws the UI for a step without touching _step.
        /// </summary>
        private void UpdateStepVisibility(int step)
        {
            // Panels
            WPanelStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            WPanelStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            WPanelStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            WPanelStep4.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;

            // Dot colours
            var blue = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2196F3"));
            var green = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4CAF50"));
            var gray = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF404060"));

            // Dots before the current step are green, the current one blue, later ones gray; for
            // step 3, dots 1 and 2 are green, dot 3 blue and dot 4 gray. Dot 4 has no green case
            // because no step follows it.
            WDot1.Fill = step == 1 ? blue : (step > 1 ? green : gray);
            WDot2.Fill = step == 2 ? blue : (step > 2 ? green : gray);
            WDot3.Fill = step == 3 ? blue : (step > 3 ? green : gray);
            WDot4.Fill = step == 4 ? blue : gray;

            // Step label
            WizStepLabel.Text = step switch
            {
                1 => "第 1 步：选择模板",
                2 => "第 2 步：快速定制",
                3 => "第 3 步：命名保存",
                4 => "第 4 步：应用中",
                _ => $"第 {step} 步"
            };

            // Navigation buttons
            BtnWizBack.Visibility = (step > 1 && step < 4) ? Visibility.Visible : Visibility.Collapsed;
            // Next is disabled on step 4 so a second apply cannot start while one runs;
            // ApplyWizardAsync re-enables it with new text and handlers once it ends. On step 3
            // the button reads as the apply action.
            BtnWizNext.IsEnabled = step < 4;
            BtnWizNext.Content = step == 3 ? "应用" : "下一步";
        }

        private void BtnWizBack_Click(object sender, RoutedEventArgs e)
        {
            // The guard keeps the step from dropping below 1.
            if (_step > 1)
                GoToStep(_step - 1);
        }

        private void BtnWizNext_Click(object sender, RoutedEventArgs e)
        {
            // Step 4 has no branch, so a click there through this handler does nothing.
            if (_step == 1)
            {
                if (_selectedTemplateId == null)
                {
                    MessageBox.Show("请先选择一个模板。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                GoToStep(2);
            }
            else if (_step == 2)
            {
                GoToStep(3);
            }
            else if (_step == 3)
            {
                GoToStep(4);
                // Fired without awaiting; ApplyWizardAsync catches its own exceptions and reports
                // them in the status text instead of through the discarded task.
                _ = ApplyWizardAsync();
            }
        }

        private void BtnWizCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return false.
            DialogResult = false;
        }

        /// <summary>
        /// Must start on the UI thread, because it reads PresetNameBox and ChkSavePreset and writes
        /// ApplyStatus before its first await. After the ConfigureAwait(false) awaits it may resume
        /// on a pool thread, which is why each later UI change goes through Dispatcher.InvokeAsync.
        /// </summary>
        private async Task ApplyWizardAsync()
        {
            // Cancel any in-flight task
            _applyCts?.Cancel();
            _applyCts?.Dispose();
            // Ten-second budget; the token is passed only to the activation wait, so saving the
            // user preset is not bounded by it.
            _applyCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var ct = _applyCts.Token;

            try
            {
                // Falls back to the id of the first fallback template when nothing is selected.
                string presetId = _selectedTemplateId ?? "00000000-bb01-0000-0000-000000000001";
                // Example: a box holding "  Night  " gives "Night"; a blank box gives the template
                // name, or a fixed default if no template name is set.
                string presetName = string.IsNullOrWhiteSpace(PresetNameBox.Text)
                    ? (_selectedTemplateName ?? "场景预设")
                    : PresetNameBox.Text.Trim();
                string templateName = _selectedTemplateName ?? "默认";

                ApplyStatus.Text = "正在激活预设：" + presetName + "…";

                // If we need to save as a user preset, derive from the builtin
                if (ChkSavePreset.IsChecked == true)
                {
                    // If the store does not know the id, no copy is saved and the selected id is
                    // activated as is.
                    var template = ScenePresetStore.Instance.GetById(presetId);
                    if (template != null)
                    {
                        // The copy gets a fresh GUID and new list instances, so adding or removing
                        // positions or moods on it leaves the template's lists unchanged; the list
                        // elements themselves are shared.
                        var userPreset = new CharacterScenePreset
                        {
                            Id = Guid.NewGuid().ToString("D"),
                            Name = presetName,
                            Description = "从模板「" + templateName + "」创建",
                            IconKey = template.IconKey,
                            IsBuiltin = false,
                            Environment = template.Environment,
                            Positions = new List<PositionSlotPreset>(template.Positions),
                            Moods = new List<MoodSlotPreset>(template.Moods),
                            Interaction = template.Interaction
                        };

                        // Awaited before the event is published and presetId is switched, so the
                        // saved copy is activated only after the save task finished; a save
                        // exception skips activation and lands in the general catch.
                        await ScenePresetStore.Instance.SaveUserPresetAsync(userPreset).ConfigureAwait(false);

                        TTNetEventBus.Instance.Publish(new ScenePresetCreatedFromTemplateEvent(
                            userPreset.Id, presetName, templateName));

                        presetId = userPreset.Id; // use the new saved preset to activate
                    }
                }

                // Activate the preset
                bool ok = await MultiInstanceLauncher.Instance
                    .ActivatePresetAsync(presetId)
                    .WaitAsync(ct)
                    .ConfigureAwait(false);

                // Publish the preset activation event
                bool anyFailed = !ok;
                // The WaitAsync above stops waiting and throws OperationCanceledException when the
                // token is cancelled, either after ten seconds or on window close, but it does not
                // stop the activation task itself. The event reports one activation, with the
                // failure flag set when ok is false.
                TTNetEventBus.Instance.Publish(
                    new ScenePresetActivatedEvent(presetId, presetName, 1, anyFailed));

                // Dispatched back to the UI thread because the awaits above may have left it.
                await Dispatcher.InvokeAsync(() =>
                {
                    ApplyStatus.Text = ok
                        ? "预设「" + presetName + "」已成功激活！"
                        : "预设激活部分成功（" + presetName + "）。";
                    BtnWizNext.Content = "完成";
                    BtnWizNext.IsEnabled = true;
                    // The step handler is removed so the click only closes the dialog with a true
                    // result instead of also running step logic.
                    BtnWizNext.Click -= BtnWizNext_Click;
                    BtnWizNext.Click += (_, _) => DialogResult = true;
                });
            }
            catch (OperationCanceledException)
            {
                // Reached on timeout or when Window_Closed cancels the token;
                // TaskCanceledException also lands here because it derives from
                // OperationCanceledException.
                SpryLogger.Warning(Tag, "ApplyWizardAsync: timeout or user cancelled.");
                await Dispatcher.InvokeAsync(() =>
                {
                    ApplyStatus.Text = "激活超时（10秒），请重试或手动激活预设。";
                    BtnWizBack.Visibility = Visibility.Visible;
                    BtnWizNext.Content = "重试";
                    BtnWizNext.IsEnabled = true;
                    BtnWizNext.Click -= BtnWizNext_Click;
                    RoutedEventHandler? retry = null;
                    // The retry handler removes itself, returns to step 3 and restores the step
                    // handler, so the next Next click runs the normal apply path again with a new
                    // token source.
                    retry = (_, _) => { BtnWizNext.Click -= retry; GoToStep(3); BtnWizNext.Click += BtnWizNext_Click; };
                    BtnWizNext.Click += retry;
                });
            }
            catch (Exception ex)
            {
                // Any other failure ends up here, including one thrown while saving the user
                // preset.
                SpryLogger.Instance.Error(Tag, "ApplyWizardAsync error: " + ex.Message, null);
                await Dispatcher.InvokeAsync(() =>
                {
                    ApplyStatus.Text = "激活失败：" + ex.Message;
                    BtnWizBack.Visibility = Visibility.Visible;
                    BtnWizNext.Content = "关闭";
                    BtnWizNext.IsEnabled = true;
                    BtnWizNext.Click -= BtnWizNext_Click;
                    // At step 4 the button only closes the dialog; after going back it puts the
                    // step handler back and runs the normal step logic.
                    RoutedEventHandler? close = null;
                    close = (s, a) =>
                    {
                        if (_step == 4) { DialogResult = false; return; }
                        BtnWizNext.Click -= close;
                        BtnWizNext.Click += BtnWizNext_Click;
                        BtnWizNext_Click(s, a);
                    };
                    BtnWizNext.Click += close;
                });
            }
            finally
            {
                // Runs after the catch blocks, so the source is disposed and the field cleared
                // whether activation succeeded, timed out or failed.
                _applyCts?.Dispose();
                _applyCts = null;
            }
        }

        /// <summary>
        /// Token source of the running apply, or null when none runs; it is replaced at the start
        /// of each apply and cleared in that apply's finally block or on window close.
        /// </summary>
        private CancellationTokenSource? _applyCts;

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Cancelling wakes a pending activation wait; the apply's finally block then finds the
            // field already null and does nothing more.
            _applyCts?.Cancel();
            _applyCts?.Dispose();
            _applyCts = null;
        }
    }
}
