using System.ComponentModel;

namespace BRINOTRO.TrayTool.UI;

/// <summary>Discovery list row. Updates are raised one property at a time through Notify.</summary>
internal sealed class DiscoveredPeerVm : INotifyPropertyChanged
{
    /// <summary>
    /// Properties default to empty strings, never null, so bindings show blank rather than failing.
    /// </summary>
    public string Ttid { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string IpPort { get; set;} = string.Empty;
    /// <summary>State color; defaults to gray.</summary>
    public string StateColor { get; set; } = "#FF9E9E9E";
    /// <summary>Current peer has already been paired.</summary>
    public bool IsPaired { get; set; }
    /// <summary>The pair button is enabled if and only if it is not already paired.</summary>
    public bool CanPair => !IsPaired;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Setters raise no notices, so after changing IsPaired the caller must also call Notify for
    /// CanPair, since the binding re-reads that computed property only when its own name is raised.
    /// </summary>
    public void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
