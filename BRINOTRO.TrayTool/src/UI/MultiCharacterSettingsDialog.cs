/*
 * Two WPF view models hold one character slot's editable settings: placement (screen, X, Y, scale,
 * facing) and mood (emotion, intensity, reaction bias). Each settable property raises
 * PropertyChanged when assigned, so bound controls refresh. FromModel builds a slot view model
 * from a stored preset plus its slot index, and ToModel copies the edited values back into a new
 * preset.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using BRINOTRO.TrayTool.TTNet.Social;

namespace BRINOTRO.TrayTool.UI;

// ──────────────────────────────────────────────────────────
// 每槽位绑定视图模型：屏幕选择 + X 位置 + Y 位置 + 缩放 + 朝向
// ──────────────────────────────────────────────────────────
public sealed class PositionSlotVm : INotifyPropertyChanged
{
    // 显示标签
    public string SlotLabel { get; set; } = "角色 0";

    private int _screenIndex = -1;
    /// <summary>
    /// The setter raises PropertyChanged on every assignment, even when the value is unchanged, and
    /// CallerMemberName supplies "ScreenIndex" as the property name.
    /// </summary>
    public int ScreenIndex { get => _screenIndex; set { _screenIndex = value; OnProp(); } }

    private float _normX = 0.5f;
    public float NormX { get => _normX; set { _normX = value; OnProp(); } }

    private float _normY = 1.0f;
    public float NormY { get => _normY; set { _normY = value; OnProp(); } }

    private float _scaleFactor = 1.0f;
    public float ScaleFactor { get => _scaleFactor; set { _scaleFactor = value; OnProp(); } }

    private string _facingDir = "auto";
    public string FacingDirection { get => _facingDir; set { _facingDir = value; OnProp(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills p with the calling property's name, so only bindings on that one
    /// property refresh.
    /// </summary>
    private void OnProp([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    // ── 模型转换 ────────────────────────────────────────────
    public PositionSlotPreset ToModel() => new()
    {
        ScreenIndex = ScreenIndex, NormX = NormX, NormY = NormY,
        ScaleFactor = ScaleFactor, FacingDirection = FacingDirection
    };

    /// <summary>
    /// The label comes only from idx, so idx 2 gives "角色 2". The initializer's setters fire
    /// PropertyChanged before anyone can subscribe. ToModel does not write SlotLabel back, so the
    /// label is rebuilt on each load.
    /// </summary>
    public static PositionSlotVm FromModel(PositionSlotPreset m, int idx) => new()
    {
        SlotLabel = $"角色 {idx}", ScreenIndex = m.ScreenIndex,
        NormX = m.NormX, NormY = m.NormY, ScaleFactor = m.ScaleFactor,
        FacingDirection = m.FacingDirection
    };
}

// ──────────────────────────────────────────────────────────
// 每槽位情绪视图模型：基础情绪 + 强度 + 反应偏向
// ──────────────────────────────────────────────────────────
public sealed class MoodSlotVm : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnProp([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// This is a plain auto-property, so changing it after binding raises no PropertyChanged and
    /// the bound label will not update.
    /// </summary>
    public string SlotLabel { get; set; } = "角色 0";

    private string _baseEmotion = "idle";
    public string BaseEmotion { get => _baseEmotion; set { _baseEmotion = value; OnProp(); } }

    private float _intensity = 0.5f;
    public float EmotionIntensity { get => _intensity; set { _intensity = value; OnProp(); } }

    private string _reactionBias = string.Empty;
    public string ReactionBias { get => _reactionBias; set { _reactionBias = value; OnProp(); } }

    public MoodSlotPreset ToModel() => new()
    {
        BaseEmotion = BaseEmotion, EmotionIntensity = EmotionIntensity, ReactionBias = ReactionBias
    };

    /// <summary>
    /// This works like PositionSlotVm.FromModel, with the label taken from idx and not stored in
    /// the preset.
    /// </summary>
    public static MoodSlotVm FromModel(MoodSlotPreset m, int idx) => new()
    {
        SlotLabel = $"角色 {idx}", BaseEmotion = m.BaseEmotion,
        EmotionIntensity = m.EmotionIntensity, ReactionBias = m.ReactionBias
    };
}
