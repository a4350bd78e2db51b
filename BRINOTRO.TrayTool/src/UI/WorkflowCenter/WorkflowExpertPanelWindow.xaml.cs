/*
 * A single-instance WPF window that edits a private working copy of a workflow definition and can
 * then validate it, save it to the workflow store, or save it and start it in the workflow engine.
 * OpenEditor either brings the open window forward or builds a new one, seeding the copy from a
 * skeleton or from a JSON deep copy with a fresh id. The navigation list, the three editor panels
 * and the commit logic share the state held in _kind, _selParam and _selStep. Any change of
 * selection and any validate or save first writes the visible panel back into the copy through
 * CommitEditor, then checks the parse errors it collected, then runs WorkflowModel.Validate, and
 * only then registers the copy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.Bridge.Workflow;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI.WorkflowCenter
{
    /// <summary>
    /// 专家参数面板。
    ///
    /// 单例、无后台线程；编辑 WorkflowDefinition（基本信息 / 参数 / 步骤 /
    /// 依赖编辑器），校验后保存到用户流程库并可立即运行。
    /// 全部 UI 文案走 L10n。
    /// </summary>
    public partial class WorkflowExpertPanelWindow : Window
    {
        /// <summary>
        /// The one open editor. OpenEditor sets it, and OnClosed clears it only when the window
        /// being closed is still the one stored here.
        /// </summary>
        private static WorkflowExpertPanelWindow _instance;

        // ═════════ 静态入口 ═════════
        /// <summary>打开编辑器（单例）。source=null → 进入新建模式（骨架流程）。</summary>
        public static void OpenEditor(WorkflowDefinition source)
        {
            // When a loaded instance exists, it is restored and shown with its current edits kept,
            // and the source argument is ignored.
            var i = _instance;
            if (i != null && i.IsLoaded)
            {
                _instance.Activate();
                _instance.WindowState = WindowState.Normal;
                if (!_instance.IsVisible) _instance.Show();
                _instance.SetStatus(true, L10n.T("xp.status.already_open"), null);
                return;
            }
            // An instance that exists but is not loaded is closed first. Its OnClosed clears the
            // field before the new window is assigned.
            _instance?.Close();
            _instance = new WorkflowExpertPanelWindow(source);
            _instance.Show();
        }

        // ═════════ 实例状态 ═════════
        private readonly WorkflowDefinition _def;       // 编辑中的工作副本
        /// <summary>
        /// Takes the values "basic", "param" or "step". It chooses which panel LoadEditor shows and
        /// which branch CommitEditor writes back.
        /// </summary>
        private string _kind = "basic";                 // 当前编辑块 basic/param/step
        /// <summary>
        /// The selected parameter or step is tracked by object reference, so two items with the
        /// same name or title stay distinct.
        /// </summary>
        private WorkflowParam _selParam;
        private WorkflowStep _selStep;
        /// <summary>
        /// Holds the numeric parse failures from the latest CommitEditor. Each commit clears it,
        /// and CommitOk reports it.
        /// </summary>
        private readonly List<string> _commitErrors = new List<string>();

        private WorkflowExpertPanelWindow(WorkflowDefinition source)
        {
            InitializeComponent();
            // 编辑副本：新建 → 骨架；编辑 → 深拷贝（原定义保持不变）
            _def = source == null ? CreateSkeleton() : CloneForEdit(source);
            Loaded += OnLoaded;
            Closed += OnClosed;
            // This subscription is removed in OnClosed. Otherwise the localization manager would
            // keep a reference to the closed window.
            LocalizationManager.Instance.LanguageChanged += RefreshStrings;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            // The milestone ends as Ok with the step and parameter counts, or as Fail. Exceptions
            // are logged and not rethrown, so the window stays open.
            using (var _ms = TtMilestone.Begin(TtLogChannelId.Ui, "专家参数面板加载"))
            {
                try
                {
                    RefreshStrings();
                    EditingIdText.Text = _def.Id;
                    LoadEditor();
                    RefreshNav();
                    _ms.Ok($"编辑 {_def.Id}（{_def.Steps.Count} 步 / {_def.Parameters.Count} 参数）");
                }
                catch (System.Exception ex)
                {
                    _ms.Fail(ex.Message);
                    TtLogChannel.Ui.Exception(ex, "专家参数面板加载失败", "OnLoaded");
                }
            }
        }

        private void OnClosed(object sender, System.EventArgs e)
        {
            // The unsubscribe is wrapped in a try so that closing cannot throw from here.
            try { LocalizationManager.Instance.LanguageChanged -= RefreshStrings; } catch { /* ignore */ }
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        /// <summary>
        /// Runs on load and on every language change. It also rebuilds the navigation list, whose
        /// labels are localized too.
        /// </summary>
        private void RefreshStrings()
        {
            if (RootWindow == null) return;
            RootWindow.Title = L10n.T("xp.window.title");
            BrandText.Text = L10n.T("xp.window.brand");
            RefreshNav();
            LabBasicId.Text = L10n.T("xp.basic.id");
            LabBasicName.Text = L10n.T("xp.basic.name");
            LabBasicCategory.Text = L10n.T("xp.basic.category");
            LabBasicKeywords.Text = L10n.T("xp.basic.keywords");
            HintKeywords.Text = L10n.T("xp.hint.keywords");
            LabBasicDesc.Text = L10n.T("xp.basic.desc");
            LabParamName.Text = L10n.T("xp.param.name");
            LabParamType.Text = L10n.T("xp.param.type");
            ChkParamRequired.Content = L10n.T("xp.param.required");
            LabParamDefault.Text = L10n.T("xp.param.default");
            LabParamEnumValues.Text = L10n.T("xp.param.enum_values");
            HintEnumValues.Text = L10n.T("xp.hint.enum_values");
            LabParamHelp.Text = L10n.T("xp.param.help");
            DeleteParamBtn.Content = L10n.T("xp.btn.delete_param");
            LabStepId.Text = L10n.T("xp.step.id");
            LabStepTitle.Text = L10n.T("xp.step.title");
            LabStepCommand.Text = L10n.T("xp.step.command");
            LabStepDependsOn.Text = L10n.T("xp.step.depends_on");
            HintDepends.Text = L10n.T("xp.hint.depends");
            LabStepCondition.Text = L10n.T("xp.step.condition");
            HintCondition.Text = L10n.T("xp.hint.condition");
            LabStepTimeout.Text = L10n.T("xp.step.timeout_ms");
            LabStepRetries.Text = L10n.T("xp.step.max_retries");
            LabStepRetryDelay.Text = L10n.T("xp.step.retry_delay_ms");
            ChkStepContinueOnError.Content = L10n.T("xp.step.continue_on_error");
            LabStepRisk.Text = L10n.T("xp.step.risk_override");
            RiskInheritItem.Content = L10n.T("xp.risk.inherit");
            LabStepUndo.Text = L10n.T("xp.step.undo");
            DeleteStepBtn.Content = L10n.T("xp.btn.delete_step");
            BtnValidate.Content = L10n.T("xp.btn.validate");
            BtnSave.Content = L10n.T("xp.btn.save");
            BtnSaveRun.Content = L10n.T("xp.btn.save_run");
        }

        // ═════════ 骨架 / 深拷贝 ═════════
        private static WorkflowDefinition CloneForEdit(WorkflowDefinition src)
        {
            // Deep copy by a JSON round trip. If FromJson yields null, the fallback keeps only the
            // id, name and category.
            var copy = WorkflowModel.FromJson(WorkflowModel.ToJson(src))
                       ?? new WorkflowDefinition { Id = src.Id, Name = src.Name, Category = src.Category };
            // Example: source id " backup flow " is trimmed to "backup flow", sanitized to
            // "backup-flow", and becomes "backup-flow-copy", or "backup-flow-copy-1" if that id is
            // already taken.
            copy.Id = AllocateId(SanitizeId(copy.Id) + "-copy");   // 拷贝内置/既有流程 = 派生新 id
            // The copy is re-marked as a user-custom flow with exact confidence, and PlannedBy is
            // cleared.
            copy.Meta.Source = "user-custom";
            copy.Meta.Author = "BRINOTRO User";
            copy.Meta.PlannedBy = null;
            copy.Meta.Confidence = WorkflowConfidence.Exact;
            return copy;
        }

        private static WorkflowDefinition CreateSkeleton()
        {
            return new WorkflowDefinition
            {
                Id = AllocateId("user-flow-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss")),
                Name = "新建流程",
                Description = "",
                Category = "通用",
                Meta = new WorkflowMeta
                {
                    Source = "user-custom",
                    Author = "BRINOTRO User",
                    Confidence = WorkflowConfidence.Exact
                },
                Steps =
                {
                    new WorkflowStep
                    {
                        // These defaults (60000 ms timeout, 1000 ms retry delay) match the ones
                        // AddStep uses for new steps.
                        Id = "step-1",
                        Title = "第一个步骤",
                        Command = "",
                        TimeoutMs = 60000,
                        RetryDelayMs = 1000
                    }
                }
            };
        }

        /// <summary>id 规整：仅保留 [A-Za-z0-9_.-]，其余替换为 -。</summary>
        private static string SanitizeId(string raw)
        {
            // Every character outside letters, digits, underscore, dot and hyphen becomes a
            // hyphen, so "my flow/v2" becomes "my-flow-v2". Input that is empty after trimming
            // becomes "user-flow".
            var clean = Regex.Replace(raw.Trim(), @"[^A-Za-z0-9_.\-]", "-");
            return clean.Length == 0 ? "user-flow" : clean;
        }

        /// <summary>派生一个不与现有（含内置）流程冲突的 id：base → base-1 → base-2…</summary>
        private static string AllocateId(string baseId)
        {
            var store = WorkflowStore.Instance;
            // An id counts as free only if it is absent from both the user store and the built-in
            // set.
            if (store.Find(baseId) == null && !store.IsBuiltin(baseId)) return baseId;
            // The loop has no upper bound and returns the first free suffix. If "x" and "x-1" are
            // taken, the result is "x-2".
            for (int i = 1; ; i++)
            {
                var cand = $"{baseId}-{i}";
                if (store.Find(cand) == null && !store.IsBuiltin(cand)) return cand;
            }
        }

        // ═════════ 导航 ═════════
        private void RefreshNav()
        {
            if (NavList == null) return;
            // The list is rebuilt from scratch each time. The order is basic info, the parameter
            // header, add parameter, each parameter, the step header, add step, and then each
            // step.
            var items = new List<NavItem>
            {
                new NavItem { Kind = "basic", Label = L10n.T("xp.nav.basic"),
                              IsSelected = _kind == "basic" }
            };
            items.Add(new NavItem { Kind = "params-header", Label = L10n.T("xp.nav.params"), IsHeader = true });
            items.Add(new NavItem { Kind = "add-param", Label = L10n.T("xp.nav.add_param"), IsAdd = true });
            foreach (var p in _def.Parameters)
            {
                // Unnamed parameters show a localized placeholder. Untitled steps fall back to
                // their id.
                var label = string.IsNullOrWhiteSpace(p.Name) ? L10n.T("xp.nav.unnamed_param") : p.Name;
                // An item is highlighted only when both the panel kind and the object reference
                // match the current selection.
                items.Add(new NavItem { Kind = "param", Label = label, Param = p,
                                        IsSelected = _kind == "param" && ReferenceEquals(_selParam, p) });
            }
            items.Add(new NavItem { Kind = "steps-header", Label = L10n.T("xp.nav.steps"), IsHeader = true });
            items.Add(new NavItem { Kind = "add-step", Label = L10n.T("xp.nav.add_step"), IsAdd = true });
            foreach (var s in _def.Steps)
            {
                var label = string.IsNullOrWhiteSpace(s.Title) ? s.Id : s.Title;
                items.Add(new NavItem { Kind = "step", Label = label, Step = s,
                                        IsSelected = _kind == "step" && ReferenceEquals(_selStep, s) });
            }
            NavList.ItemsSource = items;
        }

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            // Header rows and add rows are ignored here. Add buttons are routed to NavAdd_Click
            // through their Tag.
            if (!(sender is Button b) || !(b.DataContext is NavItem item) || item.IsHeader || item.IsAdd) return;
            SelectItem(item.Kind, item.Param, item.Step);
        }

        private void NavAdd_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            if (!(sender is Button b)) return;
            // The Tag "param" adds a parameter and "step" adds a step. Any other tag does nothing.
            switch (b.Tag as string)
            {
                case "param": AddParam(); break;
                case "step": AddStep(); break;
            }
        }

        private void SelectItem(string kind, WorkflowParam p = null, WorkflowStep s = null)
        {
            // The open panel must be committed before the selection changes, or LoadEditor would
            // overwrite unsaved field edits. Parse errors collected here are not shown at this
            // point; they stay in _commitErrors until the next commit clears them.
            CommitEditor();     // 先把当前编辑块写回模型
            _kind = kind;
            _selParam = p;
            _selStep = s;
            LoadEditor();
            RefreshNav();
        }

        private void LoadEditor()
        {
            if (RootWindow == null) return;
            // Exactly one of the three panels is visible, chosen by _kind.
            BasicPanel.Visibility = _kind == "basic" ? Visibility.Visible : Visibility.Collapsed;
            ParamPanel.Visibility = _kind == "param" ? Visibility.Visible : Visibility.Collapsed;
            StepPanel.Visibility = _kind == "step" ? Visibility.Visible : Visibility.Collapsed;

            switch (_kind)
            {
                case "basic":
                    FldBasicId.Text = _def.Id;
                    FldBasicName.Text = _def.Name;
                    FldBasicCategory.Text = _def.Category;
                    FldBasicKeywords.Text = string.Join(", ", _def.Keywords);
                    FldBasicDesc.Text = _def.Description;
                    break;
                case "param":
                    if (_selParam != null)
                    {
                        FldParamName.Text = _selParam.Name;
                        // An empty type is shown as "string". SelectCombo leaves the previous
                        // selection in place when no item matches.
                        SelectCombo(CmbParamType, string.IsNullOrWhiteSpace(_selParam.Type) ? "string" : _selParam.Type);
                        ChkParamRequired.IsChecked = _selParam.Required;
                        FldParamDefault.Text = _selParam.Default ?? "";
                        FldParamEnumValues.Text = _selParam.EnumValues != null ? string.Join(", ", _selParam.EnumValues) : "";
                        FldParamHelp.Text = _selParam.Help ?? "";
                        // The enum values box is enabled only when the selected type is "enum".
                        UpdateEnumEnabled();
                    }
                    break;
                case "step":
                    if (_selStep != null)
                    {
                        FldStepId.Text = _selStep.Id;
                        FldStepTitle.Text = _selStep.Title;
                        FldStepCommand.Text = _selStep.Command;
                        FldStepDependsOn.Text = string.Join(", ", _selStep.DependsOn);
                        FldStepCondition.Text = _selStep.Condition ?? "";
                        FldStepTimeoutMs.Text = _selStep.TimeoutMs.ToString();
                        FldStepMaxRetries.Text = _selStep.MaxRetries.ToString();
                        FldStepRetryDelayMs.Text = _selStep.RetryDelayMs.ToString();
                        ChkStepContinueOnError.IsChecked = _selStep.ContinueOnError;
                        // A null or empty override selects the inherit item instead of a named
                        // risk level.
                        if (string.IsNullOrEmpty(_selStep.RiskOverride)) CmbStepRisk.SelectedItem = RiskInheritItem;
                        else SelectCombo(CmbStepRisk, _selStep.RiskOverride);
                        FldStepUndo.Text = _selStep.UndoCommand ?? "";
                    }
                    break;
            }
        }

        /// <summary>把当前编辑块的 UI 写回模型；数值字段解析失败时保留原值并记入 _commitErrors。</summary>
        private void CommitEditor()
        {
            // Clearing first means the list describes only the block that was just written.
            _commitErrors.Clear();
            switch (_kind)
            {
                case "basic":
                    // The basic id is only trimmed here. It is not sanitized or checked for
                    // collisions; Validate and Register decide whether it is accepted.
                    _def.Id = FldBasicId.Text.Trim();
                    _def.Name = FldBasicName.Text.Trim();
                    _def.Category = FldBasicCategory.Text.Trim();
                    _def.Keywords = SplitList(FldBasicKeywords.Text);
                    _def.Description = FldBasicDesc.Text;
                    break;
                case "param":
                    if (_selParam != null)
                    {
                        _selParam.Name = FldParamName.Text.Trim();
                        // The type is taken from the combo text, and falls back to "string" when
                        // nothing is selected.
                        _selParam.Type = ComboValue(CmbParamType, "string");
                        _selParam.Required = ChkParamRequired.IsChecked == true;
                        _selParam.Default = NullIfEmpty(FldParamDefault.Text);
                        var ev = NullIfEmpty(FldParamEnumValues.Text);
                        // An empty box stores null, not an empty list.
                        _selParam.EnumValues = ev != null ? SplitList(ev) : null;
                        _selParam.Help = NullIfEmpty(FldParamHelp.Text);
                    }
                    break;
                case "step":
                    if (_selStep != null)
                    {
                        var oldId = _selStep.Id;
                        var newId = FldStepId.Text.Trim();
                        _selStep.Title = FldStepTitle.Text.Trim();
                        _selStep.Command = FldStepCommand.Text;                 // 命令保持原样（{{…}} 是 BRINOTRO 引用）
                        _selStep.DependsOn = SplitList(FldStepDependsOn.Text);
                        _selStep.Condition = NullIfEmpty(FldStepCondition.Text);
                        // A value that cannot be parsed, or a negative one, keeps the previous
                        // value. For example, "abc" with a current timeout of 60000 keeps 60000
                        // and records an error for timeoutMs.
                        _selStep.TimeoutMs = ParseNonNegative(FldStepTimeoutMs.Text, _selStep.TimeoutMs, "timeoutMs");
                        _selStep.MaxRetries = ParseNonNegative(FldStepMaxRetries.Text, _selStep.MaxRetries, "maxRetries");
                        _selStep.RetryDelayMs = ParseNonNegative(FldStepRetryDelayMs.Text, _selStep.RetryDelayMs, "retryDelayMs");
                        _selStep.ContinueOnError = ChkStepContinueOnError.IsChecked == true;
                        // The inherit item maps to an empty string, which is then stored as null.
                        var risk = ReferenceEquals(CmbStepRisk.SelectedItem, RiskInheritItem) ? "" : ComboValue(CmbStepRisk, "");
                        _selStep.RiskOverride = risk.Length == 0 ? null : risk;
                        _selStep.UndoCommand = NullIfEmpty(FldStepUndo.Text);
                        // id 改名：连带更新流程内 dependsOn / condition / 引用
                        if (newId.Length > 0 && newId != oldId)
                        {
                            RenameStepRefs(oldId, newId);
                            _selStep.Id = newId;
                        }
                    }
                    break;
            }
        }

        /// <summary>步骤 id 改名：连带本流程内其他步骤的 dependsOn / condition / 命令里的 step.&lt;旧 id&gt; 引用。</summary>
        private void RenameStepRefs(string oldId, string newId)
        {
            // The old id is escaped because ids may contain characters such as '.' that have
            // meaning in a regex.
            var esc = Regex.Escape(oldId);
            foreach (var s in _def.Steps)
            {
                // The step being renamed is skipped, so its own fields are left unchanged.
                if (ReferenceEquals(s, _selStep)) continue;
                // Only exact matches in dependsOn are replaced.
                s.DependsOn = s.DependsOn.Select(d => d == oldId ? newId : d).ToList();
                if (!string.IsNullOrEmpty(s.Condition))
                    s.Condition = Regex.Replace(s.Condition, @"step\." + esc + @"\.ok", "step." + newId + ".ok");
                if (!string.IsNullOrEmpty(s.Command))
                    s.Command = Regex.Replace(s.Command, @"\{\{\s*step\." + esc + @"\.(output|data\.[A-Za-z0-9_\-]+)\s*\}\}",
                                              "{{step." + newId + ".$1}}");
            }
        }

        private int ParseNonNegative(string text, int fallback, string field)
        {
            // The text is trimmed before parsing. Zero is accepted, while negative values and
            // values that are not numbers fall back.
            if (int.TryParse(text.Trim(), out var v) && v >= 0) return v;
            _commitErrors.Add($"{field}: \"{text}\" → {fallback}（非负整数解析失败）");
            return fallback;
        }

        private void AddParam()
        {
            // A new parameter starts with an empty name, so it appears under the unnamed
            // placeholder until it is named.
            var p = new WorkflowParam { Name = "", Type = "string" };
            _def.Parameters.Add(p);
            SelectItem("param", p);
        }

        private void AddStep()
        {
            // Numbering starts at count + 1 and counts up past any id already in use. With step-1
            // and step-3 present, 3 is taken, so the new step is step-4.
            int n = _def.Steps.Count + 1;
            while (_def.Steps.Any(s => s.Id == $"step-{n}")) n++;
            var s = new WorkflowStep { Id = $"step-{n}", Title = "", Command = "", TimeoutMs = 60000, RetryDelayMs = 1000 };
            _def.Steps.Add(s);
            // SelectItem commits the previously open block before the new step is shown.
            SelectItem("step", null, s);
        }

        private void DeleteParam_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            var p = _selParam;
            if (p == null) return;
            // After removal, SelectItem still commits the parameter panel into the removed object,
            // which is no longer in the definition, and then switches to the basic panel.
            _def.Parameters.Remove(p);
            SetStatus(true, L10n.T("xp.status.deleted"), null);
            SelectItem("basic");
        }

        private void DeleteStep_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            var s = _selStep;
            if (s == null) return;
            // Other steps' dependsOn entries that name the deleted step are not changed here.
            _def.Steps.Remove(s);
            SetStatus(true, L10n.T("xp.status.deleted"), null);
            SelectItem("basic");
        }

        private void ParamType_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before the enum field
            // exists.
            if (RootWindow == null || FldParamEnumValues == null) return;
            UpdateEnumEnabled();
        }

        private void UpdateEnumEnabled()
        {
            // This reads the combo box, not the model, so the field toggles as soon as the type
            // changes.
            FldParamEnumValues.IsEnabled = ComboValue(CmbParamType, "string") == "enum";
        }

        // ═════════ 校验 / 保存 / 保存并运行 ═════════
        private void Validate_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            try
            {
                CommitEditor();
                // Parse errors stop the check before the model is validated.
                if (!CommitOk()) return;        // CommitOk 已给出状态提示
                var v = WorkflowModel.Validate(_def);
                // The commit may have changed names, titles or ids, so the navigation labels are
                // rebuilt.
                RefreshNav();
                if (v.Valid) SetStatus(true, L10n.T("xp.status.valid_ok"), null);
                else SetStatus(false,
                               string.Format(L10n.T("xp.status.valid_fail"), v.Errors.Count),
                               string.Join("\n", v.Errors));
            }
            catch (System.Exception ex)
            {
                Logger.Exception(ex, "[ExpertPanel] 校验失败", "Validate_Click");
                SetStatus(false, L10n.T("xp.status.error"), ex.Message);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            try
            {
                if (TrySave(out var hint))
                {
                    // The existing comment applies here as well: the editor's id label is also
                    // synced after a save.
                    RefreshNav();                                   // id / 流程名可能已变 → 刷新导航
                    EditingIdText.Text = _def.Id;
                    SetStatus(true, L10n.T("xp.status.saved"), hint);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Exception(ex, "[ExpertPanel] 保存失败", "Save_Click");
                SetStatus(false, L10n.T("xp.status.error"), ex.Message);
            }
        }

        private void SaveRun_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            try
            {
                if (!TrySave(out var hint)) return;
                RefreshNav();
                EditingIdText.Text = _def.Id;
                // A null or empty run id is treated as a failure to start. The definition stays
                // saved either way.
                var id = WorkflowEngine.Instance.Start(_def, null, CliSource.Internal);
                if (string.IsNullOrEmpty(id))
                    SetStatus(false, L10n.T("xp.status.run_fail"), L10n.T("xp.hint.run_fail"));
                else
                    SetStatus(true, string.Format(L10n.T("xp.status.run_started"), id), hint);
            }
            catch (System.Exception ex)
            {
                Logger.Exception(ex, "[ExpertPanel] 保存并运行失败", "SaveRun_Click");
                SetStatus(false, L10n.T("xp.status.error"), ex.Message);
            }
        }

        private bool TrySave(out string hint)
        {
            hint = "";
            CommitEditor();
            if (!CommitOk()) return false;
            var v = WorkflowModel.Validate(_def);
            if (!v.Valid)
            {
                SetStatus(false,
                          string.Format(L10n.T("xp.status.valid_fail"), v.Errors.Count),
                          string.Join("\n", v.Errors));
                return false;
            }
            // A false result from Register is shown as a save failure, with its own hint.
            if (!WorkflowStore.Instance.Register(_def, true))
            {
                SetStatus(false, L10n.T("xp.status.save_fail"), L10n.T("xp.hint.save_fail"));
                return false;
            }
            hint = L10n.T("xp.hint.saved");
            return true;
        }

        private bool CommitOk()
        {
            if (_commitErrors.Count == 0) return true;
            // The headline shows the error count, and the hint lists one error per line.
            SetStatus(false, string.Format(L10n.T("xp.status.commit_fail"), _commitErrors.Count),
                      string.Join("\n", _commitErrors));
            return false;
        }

        private void SetStatus(bool ok, string text, string hint)
        {
            if (StatusDot == null || StatusText == null || StatusHint == null) return;
            // Fixed green or red dot. Each call passes the same string as both value and fallback.
            StatusDot.Foreground = ok
                ? TryBrush("#40D0A0", "#40D0A0")
                : TryBrush("#E05A70", "#E05A70");
            StatusText.Text = text;
            if (string.IsNullOrEmpty(hint))
            {
                StatusHint.Visibility = Visibility.Collapsed;
                return;
            }
            StatusHint.Text = hint;
            StatusHint.Visibility = Visibility.Visible;
        }

        private static Brush TryBrush(string hex, string fallback)
        {
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback)); }
        }

        // ═════════ 窗口管理 ═════════
        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not pressed, so its exceptions are
            // swallowed.
            if (e.ChangedButton == MouseButton.Left) { try { DragMove(); } catch { /* ignore */ } }
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            WindowState = WindowState.Minimized;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (RootWindow == null) return;
            Close();
        }

        // ═════════ 工具 ═════════
        private static string ComboValue(ComboBox cb, string fallback)
        {
            // Returns the Content text of a ComboBoxItem selection. No selection, or a selection
            // of another type, gives the fallback.
            return (cb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? fallback;
        }

        private static void SelectCombo(ComboBox cb, string value)
        {
            foreach (var item in cb.Items.OfType<ComboBoxItem>())
            {
                // Matching ignores case. When nothing matches, the current selection stays as it
                // is.
                if (string.Equals(item.Content?.ToString(), value, System.StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedItem = item;
                    return;
                }
            }
        }

        private static string NullIfEmpty(string s)
        {
            // Whitespace-only text becomes null, and any other text is returned trimmed.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        /// <summary>逗号（含中文逗号）分隔 → 去掉空白项，保持顺序，不去重。</summary>
        private static List<string> SplitList(string s)
        {
            // Both ASCII and full-width commas split items. For example, "a, b，,c" becomes
            // ["a","b","c"].
            return string.IsNullOrWhiteSpace(s)
                ? new List<string>()
                : s.Split(new[] { ',', '，' })
                   .Select(x => x.Trim())
                   .Where(x => x.Length > 0)
                   .ToList();
        }

        // 导航项（UI 绑定用，非持久化模型）
        private sealed class NavItem
        {
            /// <summary>
            /// Kind is one of basic, param, step, params-header, add-param, steps-header or
            /// add-step. Only basic, param and step are passed to SelectItem.
            /// </summary>
            public string Kind { get; init; } = "basic";
            public string Label { get; init; } = "";
            public bool IsHeader { get; init; }
            public bool IsAdd { get; init; }
            public bool IsSelected { get; init; }
            public WorkflowParam Param { get; init; }
            public WorkflowStep Step { get; init; }
        }
    }
}
