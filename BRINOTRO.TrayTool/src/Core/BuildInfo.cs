namespace BRINOTRO.TrayTool.Core;

/// <summary>Version facts of this build (from Constants.AppVersion: 2.1.5.0 gives Version 2.1.5).</summary>
public static class BuildInfo
{
    private static readonly Version V = System.Version.Parse(Constants.AppVersion);

    public static string Version => $"{V.Major}.{V.Minor}.{Math.Max(0, V.Build)}";
    public static string FullVersion => $"{Version}.{Math.Max(0, V.Revision)}";
    /// <summary>The CubitBar plug-in ships in this build (src/Plugins/CubitBar).</summary>
    public const bool CubitBarIncluded = true;
    /// <summary>Version of the bridge package the tray ships with.</summary>
    public static string BridgePkgVersion => FullVersion;
}
