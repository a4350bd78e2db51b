/*
 * Marks a CLI tool as Internal, which is the zero default, or as External.
 */
namespace BRINOTRO.TrayTool.CLI.Tools;

public enum CliToolExposure
{
    Internal = 0,
    External = 1,
}
