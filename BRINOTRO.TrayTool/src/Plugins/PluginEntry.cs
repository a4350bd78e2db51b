/*
 * Holds a plugin's descriptor, its optional instance and its current status for UI data binding.
 * The Status setter is the one place where a status change is announced: it raises PropertyChanged
 * for Status and for the derived status properties, and PluginRegistry listens for the "Status"
 * notification to bring capabilities online or take them offline. LastError, ErrorDetail and
 * StatusSummary each raise only their own name, and they raise it on every assignment.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BRINOTRO.TrayTool.I18n;

namespace BRINOTRO.TrayTool.Plugins;

/// <summary>
/// 插件条目：绑定描述符 + 运行实例 + 状态，支持 UI 数据绑定。
/// </summary>
public sealed class PluginEntry : INotifyPropertyChanged
{
    public PluginEntry(IPluginDescriptor descriptor, PluginStatus initialStatus = PluginStatus.Inactive)
    {
        // A null descriptor throws here, so Descriptor is never null; its Id is the key
        // PluginRegistry matches entries by.
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        _status = initialStatus;
    }

    public IPluginDescriptor Descriptor { get; }

    /// <summary>实际的插件实例；可能为 null。</summary>
    public IPlugin? Plugin { get; init; }

    private PluginStatus _status;
    public PluginStatus Status
    {
        get => _status;
        set
        {
            // Assigning the current value raises nothing, so PluginRegistry does not bind or
            // unbind again for a repeated status.
            if (_status == value) return;
            _status = value;
            // CallerMemberName fills in "Status" here, which is the exact name PluginRegistry
            // filters on.
            OnPropertyChanged();
            // The derived properties have no setters, so they are announced here whenever the
            // status they are computed from changes.
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(StatusBadgeColor));
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(IsPlanned));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(CanActivate));
            OnPropertyChanged(nameof(CanDeactivate));
            OnPropertyChanged(nameof(CanOpen));
        }
    }

    private string? _lastError;
    public string? LastError
    {
        get => _lastError;
        set { _lastError = value; OnPropertyChanged(); }
    }

    /// <summary>详细错误描述（多行）。UI 可彩色展示。</summary>
    private string? _errorDetail;
    public string? ErrorDetail
    {
        get => _errorDetail;
        // PluginRegistry writes this when capability binding fails while Status stays Active.
        set { _errorDetail = value; OnPropertyChanged(); }
    }

    /// <summary>主动心跳文本。</summary>
    private string? _statusSummary;
    public string? StatusSummary
    {
        get => _statusSummary;
        set { _statusSummary = value; OnPropertyChanged(); }
    }

    public bool IsActive => _status == PluginStatus.Active;
    public bool HasError => _status == PluginStatus.Error;
    public bool IsPlanned => _status == PluginStatus.Planned;
    public bool IsBuildExcluded => _status == PluginStatus.BuildExcluded;
    public bool IsBusy => _status is PluginStatus.Activating or PluginStatus.Deactivating;

    /// <summary>
    /// Both status and instance are required: an Error entry with Plugin null reports false.
    /// </summary>
    public bool CanActivate => _status is PluginStatus.Inactive or PluginStatus.Error
                               && Plugin != null;
    public bool CanDeactivate => _status == PluginStatus.Active && Plugin != null;
    public bool CanOpen => _status == PluginStatus.Active && Plugin != null;

    /// <summary>
    /// Each label is a status glyph followed by localized text from L10n.T; a status not listed
    /// falls back to the "tok.unknown" text.
    /// </summary>
    public string StatusLabel => _status switch
    {
        PluginStatus.Active => $"✦ {L10n.T("tok.ready")}",
        PluginStatus.Activating => $"◌ {L10n.T("tok.activating")}",
        PluginStatus.Deactivating => $"◌ {L10n.T("tok.deactivating")}",
        PluginStatus.Inactive => $"◦ {L10n.T("tok.stopped")}",
        PluginStatus.Error => $"⚠ {L10n.T("tok.activation_error")}",
        PluginStatus.Planned => $"○ {L10n.T("tok.planned")}",
        PluginStatus.BuildExcluded => $"⊘ {L10n.T("tok.build_excluded")}",
        _ => $"○ {L10n.T("tok.unknown")}",
    };

    /// <summary>
    /// A status not listed gets the same color as Inactive.
    /// </summary>
    public string StatusBadgeColor => _status switch
    {
        PluginStatus.Active => "#40D0A0",        // IridescentGlow
        PluginStatus.Activating => "#8888A8",    // TextSecondary
        PluginStatus.Deactivating => "#8888A8",
        PluginStatus.Inactive => "#606070",      // TextMuted
        PluginStatus.Error => "#E05060",         // MagicRed
        PluginStatus.Planned => "#404055",       // BorderSubtle
        PluginStatus.BuildExcluded => "#C08030", // 琥珀
        _ => "#606070",
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Handlers run on whichever thread changed the property.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
