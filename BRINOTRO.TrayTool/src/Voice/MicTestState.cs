namespace BRINOTRO.TrayTool.Voice;

/// <summary>Mic test state</summary>
public enum MicTestState { Idle, Initializing, Listening, Recognizing, Error }
