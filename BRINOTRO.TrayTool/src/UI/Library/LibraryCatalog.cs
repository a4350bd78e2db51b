namespace BRINOTRO.TrayTool.UI.Library
{
    /// <summary>
    /// Each enum's first member is its default value, so an unset entry reads as Builtin, Official
    /// and Owned. library.list counts HostingTarget as owned.
    /// </summary>
    public enum OriginKind { Builtin, External }
    public enum TrustLevel { Official, Signed, Unverified }
    public enum OwnershipState { Owned, UpdateAvailable, NotOwned, Planned, HostingTarget }
}
