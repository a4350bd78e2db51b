namespace BRINOTRO.TrayTool.TTNet.Pro.Authority
{
    /// <summary>Why a node holds authority; a higher value wins at equal epoch (AuthorityToken.Win)
    /// and indexes TTAuthorityManager.IdleTimeouts.</summary>
    public enum AuthReason { None = 0, Coordinator = 1, ProgrammaticAPI = 2, ManualLock = 3, UserInteraction = 4, GameMechanics = 5 }
}

namespace BRINOTRO.TrayTool.TTNet.Config
{
    /// <summary>Authority arbitration mode (TTNetAuthorityConfig.Mode).</summary>
    public enum AuthorityMode { Dynamic = 0, AlwaysFollow = 1, Disabled = 2 }
}

namespace BRINOTRO.TrayTool.TTNet.Events
{
    /// <summary>Authority given up (released, timed out or its holder left).</summary>
    public sealed record AuthorityReleasedEvent(string Ttid, long Epoch, Pro.Authority.AuthReason Reason) : TTNetEvent;
}
