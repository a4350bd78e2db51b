/*
 * Describes one microphone by identifier, display name and default flag.
 */
namespace BRINOTRO.TrayTool.Voice;

public sealed class MicrophoneDevice
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsDefault { get; init; }
}
