/*
 * Holds optional per-request chat settings: null members leave the value unset, and Stream stays
 * on unless cleared.
 */
namespace BRINOTRO.TrayTool.Bridge.ClawX;

public sealed class ChatSendOptions
{
    public string? ModelOverride { get; set; }
    public double? Temperature { get; set; }
    public int? MaxTokens { get; set; }
    public List<string>? EnabledTools { get; set; }
    public bool Stream { get; set; } = true;
    public string? SessionId { get; set; }
}
