namespace BRINOTRO.TrayTool.TTNet.Sync;

/// <summary>Step of a character migration (propose → ready-ack → snapshot → commit).</summary>
public enum MigrationPhase
{
    Proposing, WaitingReadyAck, SendingReadyAck, TransferringState, ReceivingSnapshot,
    WaitingCommit, Committing, Completed, Aborted,
}

public enum CalibrationState { Idle, Connecting, ScreenDiscovery, AnchorCollection, Calculating, Confirmed, Failed }

public enum CalibrationMode { Quick, Manual }
