/*
 * Plugin contracts: a core interface to activate, deactivate and open a window, optional
 * interfaces for CLI capabilities, configuration, quick actions and status text, and a plugin
 * status enum.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.Plugins;

public interface IPlugin
{
    bool IsActivated { get; }

    Task ActivateAsync();

    Task DeactivateAsync();

    void OpenWindow();
}

public interface IPluginCapabilityProvider
{
    string CapabilityNamespace { get; }

    IReadOnlyList<ICliCapability> GetCapabilities();
}

public interface IPluginConfigurable
{
    bool CanConfigureWhileActive { get; }

    void OpenConfigWindow();
}

public interface IPluginQuickActions
{
    IReadOnlyList<PluginQuickAction> GetQuickActions();
}

public interface IPluginStatusProvider
{
    string GetStatusSummary();

    IReadOnlyList<string> GetStatusDetails();
}

/// <summary>
/// Inactive is the zero default; Planned and BuildExcluded come after the lifecycle states, at 5
/// and 6.
/// </summary>
public enum PluginStatus
{
    Inactive = 0,
    Activating = 1,
    Active = 2,
    Deactivating = 3,
    Error = 4,
    Planned = 5,
    BuildExcluded = 6,
}
