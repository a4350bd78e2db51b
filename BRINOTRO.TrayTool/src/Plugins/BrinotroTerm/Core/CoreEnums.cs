/*
 * Command risk levels and template scope for the terminal plugin.
 */
namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;

public enum CommandRisk
{
    ReadOnly = 0,
    Change = 1,
    High = 2,
}

public enum TemplateScope
{
    Local = 0,
    Remote = 1,
    Both = 2,
}
