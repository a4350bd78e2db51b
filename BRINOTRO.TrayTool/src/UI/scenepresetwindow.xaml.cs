/*
 * Lists, edits and activates character scene presets held by ScenePresetStore, in a two-column
 * window. The left column shows either the builtin or the user presets. Selecting one loads it
 * into the right-hand editor, with _suppressEvents set so that the controls being filled do not
 * write back. After that, each change handler writes straight into _workingPreset, and only user
 * presets are changed. Slot view models are kept index-aligned with the preset's Positions and
 * Moods lists and are flushed into them on save. Async handlers await with ConfigureAwait(false)
 * and route all UI work back through Dispatcher. OpenAndManage keeps a single window, and
 * TrayActivatePresetAsync activates a preset without any window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Social;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// 场景预设管理窗口 — 双栏布局
    /// 左侧：内置/用户预设列表 + 操作按钮
    /// 右侧：预设详细编辑（名称、图标、环境、角色位、互动配置、在线实例）
    /// </summary>
    public partial class ScenePresetWindow : Window
    {
        /// <summary>
        /// Source prefix for SpryLogger calls; it is a const, so the static TrayActivatePresetAsync
        /// can use it too.
        /// </summary>
        private const string Tag = "[ScenePresetWindow]";

        /// <summary>
        /// The one open window reused by OpenAndManage; the Closed handler sets it back to null so
        /// the next call builds a fresh window.
        /// </summary>
        private static ScenePresetWindow? _instance;

        // ── 当前正在编辑的预设
        private CharacterScenePreset? _workingPreset;
        /// <summary>
        /// Chooses which store list RefreshPresetList shows; it starts true to match the builtin
        /// tab being highlighted first.
        /// </summary>
        private bool _showBuiltin = true;
        /// <summary>
        /// True while ActivatePresetUiAsync runs, so a second click or an ActivePresetChanged event
        /// cannot re-enable BtnActivate or start an overlapping activation; it is cleared on the
        /// dispatcher in that method's finally.
        /// </summary>
        private bool _activating;
        /// <summary>
        /// Set only while LoadPresetIntoEditor fills the controls; every change handler returns
        /// early on it, so filling the form is not taken as a user edit.
        /// </summary>
        private bool _suppressEvents;
        /// <summary>
        /// Event-bus subscription made in Window_Loaded and disposed in Window_Closing.
        /// </summary>
        private IDisposable? _nodeStateSubscription;

        // ── 集合绑定
        private readonly ObservableCollection<PositionSlotVm> _posSlots = new();
        /// <summary>
        /// Along with _posSlots, this is bound once in the constructor and then cleared and
        /// refilled, never replaced; index i here matches index i in _workingPreset.Moods.
        /// </summary>
        private readonly ObservableCollection<MoodSlotVm> _moodSlots = new();

        // ──────────────────────────────────────────────────────────────────────
        // 构造与生命周期
        // ──────────────────────────────────────────────────────────────────────

        public ScenePresetWindow()
        {
            InitializeComponent();
            // The ItemsSource is assigned a single time, so the slot collections must be mutated
            // in place for the panels to keep updating.
            PositionSlotsPanel.ItemsSource = _posSlots;
            MoodSlotsPanel.ItemsSource = _moodSlots;
        }

        /// <summary>
        /// 单例菜单入口：已打开则置前，否则新建。
        /// </summary>
        public static void OpenAndManage()
        {
            // The pattern is false for null and for a window that is not loaded. An existing
            // window is brought forward and restored from minimized instead of opening a second
            // one.
            if (_instance is { IsLoaded: true })
            {
                _instance.Activate();
                _instance.WindowState = WindowState.Normal;
                return;
            }
            _instance = new ScenePresetWindow();
            // Without this reset, a closed window would stay in _instance and later calls would
            // create a new one only because IsLoaded went false.
            _instance.Closed += (_, _) => _instance = null;
            _instance.Show();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loading finishes before any list is read. Because of ConfigureAwait(false), the
            // continuation may run off the UI thread, which is why everything after it is wrapped
            // in Dispatcher.InvokeAsync.
            await ScenePresetStore.Instance.EnsureLoadedAsync().ConfigureAwait(false);

            // Bus callbacks can arrive on any thread, so the node-state handler also marshals
            // RefreshOnlineInstances onto the dispatcher rather than calling it directly.
            await Dispatcher.InvokeAsync(() =>
            {
                // 订阅节点状态变化（刷新实例列表）
                _nodeStateSubscription = TTNetEventBus.Instance.Subscribe<NodeStateChangedEvent>(
                    _ => Dispatcher.InvokeAsync(RefreshOnlineInstances));

                // 订阅预设变更
                ScenePresetStore.Instance.PresetChanged += OnPresetChanged;
                ScenePresetStore.Instance.ActivePresetChanged += OnActivePresetChanged;

                RefreshPresetList();
                RefreshOnlineInstances();
                UpdateActivePresetBadge();
                UpdateStatusBar();
            });
        }

        /// <summary>
        /// Undoes every subscription made in Window_Loaded. Otherwise the store singleton would
        /// keep calling the handlers of a closed window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _nodeStateSubscription?.Dispose();
            ScenePresetStore.Instance.PresetChanged -= OnPresetChanged;
            ScenePresetStore.Instance.ActivePresetChanged -= OnActivePresetChanged;
        }

        // ──────────────────────────────────────────────────────────────────────
        // 标题栏
        // ──────────────────────────────────────────────────────────────────────

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, so right or middle clicks on
            // the title bar are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        private void BtnClose_Click(object sender, RoutedEventArgs e)
            => Close();

        // ──────────────────────────────────────────────────────────────────────
        // 左栏：预设列表
        // ──────────────────────────────────────────────────────────────────────

        private void BtnTabBuiltin_Click(object sender, RoutedEventArgs e)
        {
            // A tab is marked by its border brush, MediumSlateBlue for the active one and
            // Transparent for the other; BtnSaveAs_Click and BtnNewPreset_Click repeat this pair
            // without calling the handler.
            _showBuiltin = true;
            BtnTabBuiltin.BorderBrush = System.Windows.Media.Brushes.MediumSlateBlue;
            BtnTabUser.BorderBrush = System.Windows.Media.Brushes.Transparent;
            RefreshPresetList();
        }

        private void BtnTabUser_Click(object sender, RoutedEventArgs e)
        {
            _showBuiltin = false;
            BtnTabBuiltin.BorderBrush = System.Windows.Media.Brushes.Transparent;
            BtnTabUser.BorderBrush = System.Windows.Media.Brushes.MediumSlateBlue;
            RefreshPresetList();
        }

        private void RefreshPresetList()
        {
            // Reads the list fresh from the store each time, so saves, deletes and external
            // PresetChanged events all show up after a call here.
            var items = _showBuiltin
                ? ScenePresetStore.Instance.GetBuiltins()
                : ScenePresetStore.Instance.GetUserPresets();

            ListPresets.ItemsSource = items;

            // 保持当前编辑选中状态
            if (_workingPreset != null)
            {
                // The current preset is matched by Id rather than by reference. Setting
                // SelectedItem can raise ListPresets_SelectionChanged, which reloads the editor
                // from the matched item. A draft or a preset from the other tab matches nothing
                // and stays in the editor unselected.
                var match = items.FirstOrDefault(p => p.Id == _workingPreset.Id);
                if (match != null) ListPresets.SelectedItem = match;
            }
        }

        private void ListPresets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselection, for example when ItemsSource is replaced, leaves the editor showing the
            // last preset.
            if (ListPresets.SelectedItem is not CharacterScenePreset selected) return;
            LoadPresetIntoEditor(selected);
        }

        private void LoadPresetIntoEditor(CharacterScenePreset preset)
        {
            // 内置预设只读：不创建副本（避免意外修改）
            _workingPreset = preset.IsBuiltin ? preset : preset;
            bool editable = !preset.IsBuiltin;

            // try/finally makes sure the flag is cleared even if filling a control throws, which
            // would otherwise silence every later edit.
            _suppressEvents = true;
            try
            {
                // 基本信息
                TxtPresetName.Text = preset.Name;
                TxtIconKey.Text = preset.IconKey;
                TxtDescription.Text = preset.Description;
                TxtPresetName.IsReadOnly = !editable;
                TxtIconKey.IsReadOnly = !editable;
                TxtDescription.IsReadOnly = !editable;

                // 环境
                TxtBackground.Text = preset.Environment.Background;
                TxtBackground.IsReadOnly = !editable;
                // Setting a slider raises its ValueChanged, which updates the label but stops at
                // the suppression check. Sliders, combos and the checkbox stay usable for
                // builtins; their handlers drop the change through the IsBuiltin check.
                SldColorTemp.Value = preset.Environment.LightColorTemp;
                SldAmbient.Value = preset.Environment.AmbientIntensity;
                // SelectComboByTag falls back to the first item when the stored value matches no
                // item's Tag.
                SelectComboByTag(CbTimeOfDay, preset.Environment.TimeOfDay);
                SelectComboByTag(CbWeatherEffect, preset.Environment.WeatherEffect);

                // 互动配置
                SelectComboByTag(CbInteractionFreq, preset.Interaction.InteractionFrequency);
                ChkAutoTrigger.IsChecked = preset.Interaction.AutoTriggerEnabled;
                SldProximity.Value = preset.Interaction.ProximityThreshold;
                SldCooldown.Value = preset.Interaction.CooldownMultiplier;

                // 位置槽
                _posSlots.Clear();
                for (int i = 0; i < preset.Positions.Count; i++)
                    _posSlots.Add(PositionSlotVm.FromModel(preset.Positions[i], i));

                // 情绪槽
                _moodSlots.Clear();
                for (int i = 0; i < preset.Moods.Count; i++)
                    _moodSlots.Add(MoodSlotVm.FromModel(preset.Moods[i], i));

                // Needed because ValueChanged does not fire when a slider already holds the loaded
                // value, which would leave its label showing the old text.
                UpdateSliderLabels();
            }
            finally
            {
                _suppressEvents = false;
            }

            PanelEmpty.Visibility = Visibility.Collapsed;
            PanelEdit.Visibility = Visibility.Visible;
            EditPanel.IsEnabled = true;

            // 按钮可用性
            bool isActive = preset.Id == ScenePresetStore.Instance.ActivePresetId;
            BtnActivate.IsEnabled = !isActive && !_activating;
            BtnSave.IsEnabled = editable;
            // Save-as stays enabled for builtins, which is the only way to get an editable copy of
            // one.
            BtnSaveAs.IsEnabled = true;
            BtnDeletePreset.IsEnabled = !preset.IsBuiltin;

            SetStatus(preset.IsBuiltin
                ? $"内置预设【{preset.Name}】— 只读，可另存为用户预设"
                : $"用户预设【{preset.Name}】— 可编辑");
        }

        // ──────────────────────────────────────────────────────────────────────
        // 编辑事件绑定
        // ──────────────────────────────────────────────────────────────────────

        private void TxtPresetName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same guard in every editor handler: it skips programmatic loads, the no-preset state
            // and builtins. The edit lands in _workingPreset at once but reaches the store only
            // through BtnSave_Click.
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            _workingPreset.Name = TxtPresetName.Text;
        }

        private void TxtIconKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            _workingPreset.IconKey = TxtIconKey.Text;
        }

        private void TxtDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            _workingPreset.Description = TxtDescription.Text;
        }

        private void TxtBackground_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            _workingPreset.Environment.Background = TxtBackground.Text;
        }

        private void CbTimeOfDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            if (CbTimeOfDay.SelectedItem is ComboBoxItem item)
                _workingPreset.Environment.TimeOfDay = item.Tag as string ?? "auto";
        }

        private void CbWeatherEffect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            if (CbWeatherEffect.SelectedItem is ComboBoxItem item)
                _workingPreset.Environment.WeatherEffect = item.Tag as string ?? "none";
        }

        private void SldColorTemp_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent applies XAML values, before the
            // label field is set, so the handler bails out then. The label is updated before the
            // suppression check so it follows the slider during loads and for builtins too.
            if (TxtColorTempVal == null) return;
            TxtColorTempVal.Text = $"{(int)SldColorTemp.Value} K";
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            // The cast truncates; a slider value of 6499.7 is stored and shown as 6499.
            _workingPreset.Environment.LightColorTemp = (int)SldColorTemp.Value;
        }

        private void SldAmbient_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtAmbientVal == null) return;
            TxtAmbientVal.Text = $"{SldAmbient.Value:F2}";
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            _workingPreset.Environment.AmbientIntensity = (float)SldAmbient.Value;
        }

        private void CbInteractionFreq_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            if (CbInteractionFreq.SelectedItem is ComboBoxItem item)
                _workingPreset.Interaction.InteractionFrequency = item.Tag as string ?? "low";
        }

        private void ChkAutoTrigger_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            _workingPreset.Interaction.AutoTriggerEnabled = ChkAutoTrigger.IsChecked == true;
        }

        private void SldProximity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtProximityVal == null) return;
            TxtProximityVal.Text = $"{SldProximity.Value:F2}";
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            _workingPreset.Interaction.ProximityThreshold = (float)SldProximity.Value;
        }

        private void SldCooldown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtCooldownVal == null) return;
            // Shown as a multiplier; a value of 1.5 reads "×1.50".
            TxtCooldownVal.Text = $"×{SldCooldown.Value:F2}";
            if (_suppressEvents || _workingPreset == null || _workingPreset.IsBuiltin) return;
            _workingPreset.Interaction.CooldownMultiplier = (float)SldCooldown.Value;
        }

        // ──────────────────────────────────────────────────────────────────────
        // 角色位置槽
        // ──────────────────────────────────────────────────────────────────────

        private void BtnAddPositionSlot_Click(object sender, RoutedEventArgs e)
        {
            // Builtins cannot gain slots. The status bar tells the user to save a copy first,
            // whereas the remove handlers return silently.
            if (_workingPreset == null || _workingPreset.IsBuiltin)
            {
                SetStatus("内置预设不可修改。请先「另存为」用户预设。");
                return;
            }
            int idx = _posSlots.Count;
            // Default X steps by 0.25 per existing slot: 0 slots gives 0.25, 2 slots gives 0.75
            // and 4 slots gives 1.25; no clamp is applied here.
            var vm = new PositionSlotVm { SlotLabel = $"角色 {idx}", NormX = 0.25f + idx * 0.25f };
            _posSlots.Add(vm);
            // The model entry keeps the two lists the same length. BtnSave_Click rebuilds
            // Positions from the view models through FlushSlotsToModel, so the view models are
            // what gets saved.
            _workingPreset.Positions.Add(vm.ToModel());
            RenumberSlots();
        }

        private void BtnRemovePositionSlot_Click(object sender, RoutedEventArgs e)
        {
            if (_workingPreset == null || _workingPreset.IsBuiltin) return;
            // Each remove button carries its slot view model in Tag, which is how the handler
            // finds the slot to drop.
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not PositionSlotVm vm) return;

            int idx = _posSlots.IndexOf(vm);
            if (idx < 0) return;

            _posSlots.RemoveAt(idx);
            // Removes the model entry at the same index to keep the lists aligned, and skips it if
            // the model list is shorter.
            if (idx < _workingPreset.Positions.Count)
                _workingPreset.Positions.RemoveAt(idx);

            // Labels follow position: removing slot 1 of three turns the old "角色 2" into "角色 1".
            RenumberSlots();
        }

        // ──────────────────────────────────────────────────────────────────────
        // 情绪/动作/权重/延迟槽
        // ──────────────────────────────────────────────────────────────────────

        private void BtnAddMoodSlot_Click(object sender, RoutedEventArgs e)
        {
            if (_workingPreset == null || _workingPreset.IsBuiltin)
            {
                SetStatus("内置预设不可修改。请先「另存为」用户预设。");
                return;
            }
            int idx = _moodSlots.Count;
            var vm = new MoodSlotVm { SlotLabel = $"角色 {idx}" };
            _moodSlots.Add(vm);
            _workingPreset.Moods.Add(vm.ToModel());
            RenumberMoodSlots();
        }

        private void BtnRemoveMoodSlot_Click(object sender, RoutedEventArgs e)
        {
            if (_workingPreset == null || _workingPreset.IsBuiltin) return;
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not MoodSlotVm vm) return;

            int idx = _moodSlots.IndexOf(vm);
            if (idx < 0) return;

            _moodSlots.RemoveAt(idx);
            if (idx < _workingPreset.Moods.Count)
                _workingPreset.Moods.RemoveAt(idx);

            RenumberMoodSlots();
        }

        private void RenumberSlots()
        {
            for (int i = 0; i < _posSlots.Count; i++)
                _posSlots[i].SlotLabel = $"角色 {i}";
        }

        private void RenumberMoodSlots()
        {
            for (int i = 0; i < _moodSlots.Count; i++)
                _moodSlots[i].SlotLabel = $"角色 {i}";
        }

        // ──────────────────────────────────────────────────────────────────────
        // 操作按钮
        // ──────────────────────────────────────────────────────────────────────

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            if (_workingPreset == null || _activating) return;
            // Captured so that selecting another preset during activation does not change which
            // one is activated. The task is discarded because ActivatePresetUiAsync catches its
            // own failures.
            var preset = _workingPreset;
            _ = ActivatePresetUiAsync(preset);
        }

        private async Task ActivatePresetUiAsync(CharacterScenePreset preset)
        {
            // These lines run on the UI thread before the first ConfigureAwait(false) await, so
            // they touch controls directly.
            _activating = true;
            BtnActivate.IsEnabled = false;

            // 显示进度遮罩
            ProgressOverlay.Visibility = Visibility.Visible;
            TxtProgressMsg.Text = $"正在激活「{preset.Name}」…";
            TxtProgressDetail.Text = string.Empty;

            try
            {
                // Gives activation 60 seconds; when the token fires, the
                // OperationCanceledException is caught below and reported as a timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

                // 进度回调
                void OnProgress(object? _, InstanceProgressEventArgs ev)
                    => Dispatcher.InvokeAsync(() =>
                    {
                        TxtProgressDetail.Text = ev.Message;
                        SetStatus(ev.Message);
                    });

                // Subscribed only for this one activation and removed in finally, so the handler
                // is gone whether activation succeeds, times out or throws.
                MultiInstanceLauncher.Instance.InstanceProgress += OnProgress;
                try
                {
                    await MultiInstanceLauncher.Instance
                        .ActivatePresetAsync(preset.Id, cts.Token)
                        .ConfigureAwait(false);
                }
                finally
                {
                    MultiInstanceLauncher.Instance.InstanceProgress -= OnProgress;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus($"✓ 场景「{preset.Name}」已激活");
                    UpdateActivePresetBadge();
                    RefreshOnlineInstances();

                    // Re-reads the active id from the store instead of assuming success, so the
                    // button comes back on if the store did not record this preset as active.
                    bool isActive = preset.Id == ScenePresetStore.Instance.ActivePresetId;
                    BtnActivate.IsEnabled = !isActive;
                });
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.InvokeAsync(() =>
                    SetStatus($"场景激活超时，请检查 TTNet 连接状态。"));
            }
            catch (Exception ex)
            {
                // Failures other than the timeout are logged with the exception message and shown
                // in the status bar.
                SpryLogger.SError(Tag, $"ActivatePreset failed: {ex.Message}");
                await Dispatcher.InvokeAsync(() =>
                    SetStatus($"激活失败: {ex.Message}"));
            }
            finally
            {
                // Runs on the dispatcher so the flag and the overlay are reset on the UI thread on
                // every path.
                await Dispatcher.InvokeAsync(() =>
                {
                    _activating = false;
                    ProgressOverlay.Visibility = Visibility.Collapsed;
                });
            }
        }

        private async void BtnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (_workingPreset == null) return;

            // The suggested name is the current name with " (副本)" appended; the dialog is owned by
            // this window so it stays on top.
            var dlg = new ProfileNameDialog("另存为新预设",
                _workingPreset.Name + " (副本)",
                "输入新预设的名称")
            { Owner = this };

            if (dlg.ShowDialog() != true) return;
            string newName = dlg.ResultName;
            // Cancelling the dialog or entering only whitespace saves nothing.
            if (string.IsNullOrWhiteSpace(newName)) return;

            // Works for builtins too, producing a copy under the new name that is then stored as a
            // user preset.
            var clone = _workingPreset.DeepClone(newName);
            bool ok = await ScenePresetStore.Instance.SaveUserPresetAsync(clone).ConfigureAwait(false);

            await Dispatcher.InvokeAsync(() =>
            {
                if (ok)
                {
                    SetStatus($"✓ 已另存为用户预设「{newName}」");
                    _showBuiltin = false;
                    BtnTabBuiltin.BorderBrush = System.Windows.Media.Brushes.Transparent;
                    BtnTabUser.BorderBrush = System.Windows.Media.Brushes.MediumSlateBlue;
                    RefreshPresetList();
                    UpdateStatusBar();

                    // The list was refreshed while _workingPreset still held the source, so the
                    // new copy is selected explicitly by its Id here.
                    _workingPreset = clone;
                    // 选中新预设
                    var newItem = ScenePresetStore.Instance.GetUserPresets()
                        .FirstOrDefault(p => p.Id == clone.Id);
                    if (newItem != null) ListPresets.SelectedItem = newItem;
                }
                else
                {
                    // A false result from the store is taken to mean the 20-preset limit, the same
                    // cap UpdateStatusBar shows.
                    System.Windows.MessageBox.Show("用户预设已达上限（20 个），请先删除部分旧预设。",
                        "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_workingPreset == null || _workingPreset.IsBuiltin) return;

            // View-model slot edits reach the model only here, so they are flushed before the
            // preset is written.
            FlushSlotsToModel();

            bool ok = await ScenePresetStore.Instance.SaveUserPresetAsync(_workingPreset).ConfigureAwait(false);
            // Built right after the await, possibly off the UI thread; it only reads the model,
            // and the status update itself is marshaled below.
            string msg = ok ? $"✓ 预设「{_workingPreset.Name}」已保存" : "保存失败（已达上限）";

            await Dispatcher.InvokeAsync(() =>
            {
                SetStatus(msg);
                if (ok) RefreshPresetList();
            });
        }

        private async void BtnDeletePreset_Click(object sender, RoutedEventArgs e)
        {
            // Only user presets can be deleted, and only after a Yes in the confirmation box.
            if (_workingPreset == null || _workingPreset.IsBuiltin) return;

            var result = System.Windows.MessageBox.Show(
                $"确定要删除预设「{_workingPreset.Name}」吗？此操作不可撤销。",
                "删除预设",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            // Captured before the await so the store is asked to delete the preset that was
            // confirmed.
            string id = _workingPreset.Id;
            bool ok = await ScenePresetStore.Instance.DeleteUserPresetAsync(id).ConfigureAwait(false);

            await Dispatcher.InvokeAsync(() =>
            {
                if (ok)
                {
                    // On success the editor returns to its empty state and every action button is
                    // disabled, so nothing is left pointing at the deleted preset. A false result
                    // changes nothing.
                    _workingPreset = null;
                    PanelEdit.Visibility = Visibility.Collapsed;
                    PanelEmpty.Visibility = Visibility.Visible;
                    EditPanel.IsEnabled = false;
                    BtnActivate.IsEnabled = false;
                    BtnSave.IsEnabled = false;
                    BtnSaveAs.IsEnabled = false;
                    BtnDeletePreset.IsEnabled = false;

                    RefreshPresetList();
                    UpdateStatusBar();
                    SetStatus("预设已删除。");
                }
            });
        }

        private async void BtnShutdownAll_Click(object sender, RoutedEventArgs e)
        {
            var ok = System.Windows.MessageBox.Show(
                "将向所有副实例发送关闭请求，并在超时后强制终止进程。\n确认继续？",
                "关闭所有副实例",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (ok != MessageBoxResult.Yes) return;

            // Disabled for the whole request and re-enabled in both the success and the error
            // branch.
            BtnShutdownAll.IsEnabled = false;
            SetStatus("正在关闭所有副实例…");

            try
            {
                await MultiInstanceLauncher.Instance.ShutdownAllChildrenAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus("✓ 所有副实例已关闭。");
                    RefreshOnlineInstances();
                    BtnShutdownAll.IsEnabled = true;
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus($"关闭失败: {ex.Message}");
                    BtnShutdownAll.IsEnabled = true;
                });
            }
        }

        private void BtnNewPreset_Click(object sender, RoutedEventArgs e)
        {
            // 新建预设：从第一个内置预设拷贝一份作为模板
            var template = ScenePresetStore.Instance.GetById("00000000-bb01-0000-0000-000000000001");
            var newPreset = template != null
                ? template.DeepClone("新场景预设")
                : new CharacterScenePreset { Name = "新场景预设" };

            // Highlights the user tab, but the draft is not in any list until it is saved through
            // BtnSave_Click.
            _showBuiltin = false;
            BtnTabBuiltin.BorderBrush = System.Windows.Media.Brushes.Transparent;
            BtnTabUser.BorderBrush = System.Windows.Media.Brushes.MediumSlateBlue;

            LoadPresetIntoEditor(newPreset);
            // Save is enabled here explicitly, after LoadPresetIntoEditor has set the button from
            // the draft's IsBuiltin flag.
            BtnSave.IsEnabled = true;
            SetStatus("新预设已创建（草稿），修改后点击「保存更改」持久化。");
        }

        // ──────────────────────────────────────────────────────────────────────
        // 在线实例列表
        // ──────────────────────────────────────────────────────────────────────

        private void BtnRefreshInstances_Click(object sender, RoutedEventArgs e)
        {
            RefreshOnlineInstances();
        }

        private void RefreshOnlineInstances()
        {
            // Counts peers that are Online or Degraded, the only states listed.
            var nodes = TTPeerRegistry.Instance.GetAll()
                .Where(n => n.State is TTNet.TTNodeState.Online or TTNet.TTNodeState.Degraded)
                .ToList();

            if (nodes.Count == 0)
            {
                // With no peers, the text tells apart a running TTNet with only the main instance
                // and TTNet not being ready.
                TxtOnlineInstances.Text = TTNetFacade.Instance.Status == TTNet.Facade.TTNetStatus.Ready
                    ? "当前只有主实例在线（无副实例）"
                    : "（TTNet 未启动）";
                TxtInstanceCount.Text = $"在线 0 实例";
                return;
            }

            var lines = new StringBuilder();
            lines.AppendLine($"在线节点 {nodes.Count} 个：");
            foreach (var n in nodes)
            {
                // Online peers get a filled dot and Degraded peers a half dot; a missing IP is
                // shown as "IP未知".
                string stateIcon = n.State == TTNet.TTNodeState.Online ? "●" : "◐";
                lines.AppendLine($"  {stateIcon} [{n.DisplayName}]  RTT={n.RttMs}ms  {n.LastKnownIp ?? "IP未知"}");
            }

            TxtOnlineInstances.Text = lines.ToString().TrimEnd();
            // Adds one for the main instance: two peers in the list show "在线 3 实例".
            TxtInstanceCount.Text = $"在线 {nodes.Count + 1} 实例";
        }

        // ──────────────────────────────────────────────────────────────────────
        // 事件响应
        // ──────────────────────────────────────────────────────────────────────

        private void OnPresetChanged(object? sender, PresetChangedEventArgs e)
        {
            // Store events may be raised off the UI thread, so the refresh is posted to the
            // dispatcher.
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPresetList();
                UpdateStatusBar();
            });
        }

        private void OnActivePresetChanged(object? sender, ActivePresetChangedEventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                UpdateActivePresetBadge();
                // A null NewPreset compares as a different id, so Activate is then enabled unless
                // an activation is running.
                if (_workingPreset != null)
                    BtnActivate.IsEnabled = _workingPreset.Id != e.NewPreset?.Id && !_activating;
            });
        }

        // ──────────────────────────────────────────────────────────────────────
        // 工具方法
        // ──────────────────────────────────────────────────────────────────────

        private void FlushSlotsToModel()
        {
            if (_workingPreset == null) return;
            // Replaces both lists wholesale, so the saved order and count exactly match the
            // editor's slots.
            _workingPreset.Positions = _posSlots.Select(v => v.ToModel()).ToList();
            _workingPreset.Moods = _moodSlots.Select(v => v.ToModel()).ToList();
        }

        private void UpdateActivePresetBadge()
        {
            var active = ScenePresetStore.Instance.GetActivePreset();
            TxtActivePresetBadge.Text = active != null
                ? $"激活: {active.IconKey} {active.Name}"
                : "无激活预设";
        }

        private void UpdateStatusBar()
        {
            var userCount = ScenePresetStore.Instance.GetUserPresets().Count;
            // The "/20" cap matches the limit message in BtnSaveAs_Click.
            TxtPresetCount.Text = $"用户预设 {userCount}/20";
        }

        private void UpdateSliderLabels()
        {
            TxtColorTempVal.Text = $"{(int)SldColorTemp.Value} K";
            TxtAmbientVal.Text = $"{SldAmbient.Value:F2}";
            TxtProximityVal.Text = $"{SldProximity.Value:F2}";
            TxtCooldownVal.Text = $"×{SldCooldown.Value:F2}";
        }

        private void SetStatus(string message)
            => TxtStatus.Text = message;

        private static void SelectComboByTag(System.Windows.Controls.ComboBox cb, string tagValue)
        {
            // The foreach casts each item to ComboBoxItem, so every item in these combos must be
            // one. Tags are compared as strings, and a null tagValue matches the first item whose
            // Tag is not a string.
            foreach (ComboBoxItem item in cb.Items)
            {
                if (item.Tag as string == tagValue)
                {
                    cb.SelectedItem = item;
                    return;
                }
            }
            // 若未找到，选第一项
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        }


        /// <summary>
        /// 弹出并编辑指定预设（供菜单调用）。
        /// preset 为内置时自动切到「内置预设」标签并只读加载。
        /// </summary>
        public void OpenAndEditPreset(string presetId)
        {
            // An unknown id is ignored.
            var target = ScenePresetStore.Instance.GetById(presetId);
            if (target == null) return;

            // Switches tabs through the click handlers only when needed, reusing their
            // highlighting and list refresh.
            if (target.IsBuiltin && !_showBuiltin) BtnTabBuiltin_Click(this, new RoutedEventArgs());
            else if (!target.IsBuiltin && _showBuiltin) BtnTabUser_Click(this, new RoutedEventArgs());

            ListPresets.SelectedItem = target;
            // Loads explicitly as well as selecting, because SelectionChanged does not fire when
            // the target is already selected.
            LoadPresetIntoEditor(target);
            Activate();
        }

        // ──────────────────────────────────────────────────────────────────────
        // 静态工具：快捷切换场景（通知图标菜单与编辑窗共用入口）
        // ──────────────────────────────────────────────────────────────────────

        /// <summary>
        /// 托盘菜单「场景预设 → 选中」直接激活，
        /// 与编辑窗「激活场景」共用同一入口。
        /// </summary>
        public static Task TrayActivatePresetAsync(string presetId, CancellationToken ct = default)
        {
            // Tray path with no window: an unknown id is logged and ignored. Otherwise the
            // launcher's task is returned directly, so its exceptions and cancellation reach the
            // caller.
            if (ScenePresetStore.Instance.GetById(presetId) == null)
            {
                SpryLogger.Warning(Tag, $"TrayActivate: preset [{presetId}] not found.");
                return Task.CompletedTask;
            }
            return MultiInstanceLauncher.Instance.ActivatePresetAsync(presetId, ct);
        }

    }
}
