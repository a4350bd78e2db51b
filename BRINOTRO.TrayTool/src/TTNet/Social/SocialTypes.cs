namespace BRINOTRO.TrayTool.TTNet.Social;

/// <summary>Kind of a progress line reported by MultiInstanceLauncher.</summary>
public enum InstanceProgressKind { Info, Success, Warning, Error }

/// <summary>What happened to a user scene preset.</summary>
public enum PresetChangeType { Saved, Deleted }
