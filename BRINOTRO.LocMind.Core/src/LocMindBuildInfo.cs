/*
 * Turns the assembly version into three- and four-part strings, computed once when the type is
 * first used. A missing assembly version is treated as 0.0.0.0.
 */
namespace BRINOTRO.LocMind.Core;

/// <summary>
/// 版本信息：取自程序集版本。
/// </summary>
public static class LocMindBuildInfo
{
    private static readonly Version? AssemblyVersion = typeof(LocMindBuildInfo).Assembly.GetName().Version;

    /// <summary>
    /// 按段数格式化版本号：少于四段时输出前三段，否则输出四段。
    /// 例如 2.1.5.3 时：Version → "2.1.5"，FullVersion → "2.1.5.3"。
    /// </summary>
    private static string Format(int parts)
    {
        var v = AssemblyVersion ?? new Version(0, 0, 0, 0);
        var build = Math.Max(0, v.Build);
        var revision = Math.Max(0, v.Revision);
        return parts switch
        {
            < 4 => $"{v.Major}.{v.Minor}.{build}",
            _ => $"{v.Major}.{v.Minor}.{build}.{revision}",
        };
    }

    /// <summary>普通版本号（三段）。</summary>
    public static string Version { get; } = Format(3);

    /// <summary>含修订号的全量版本号。</summary>
    public static string FullVersion { get; } = Format(4);
}
