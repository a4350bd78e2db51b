namespace BRINOTRO.TrayTool.TTNet.Security;

/// <summary>Step of one pairing handshake.</summary>
public enum PairingSessionState { WaitingForPin, RespondingPin, WaitingForUserConfirm, WaitingForComplete }
