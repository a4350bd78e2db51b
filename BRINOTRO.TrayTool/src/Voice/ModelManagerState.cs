namespace BRINOTRO.TrayTool.Voice;

/// <summary>Model manager state</summary>
public enum ModelManagerState { Idle, Checking, Downloading, Verifying, Ready, Error }
