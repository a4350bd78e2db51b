/*
 * Internal enums for Xmp items: the category, the format and the type of parameter control.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar.Models;

internal enum XmpCategory
{
    Arcade = 0,
    Puzzle = 1,
    Narrative = 2,
    Simulation = 3,
    Platformer = 4,
    Rhythm = 5,
    Art = 6,
    Other = 7,
}

internal enum XmpFormat
{
    Single = 0,
    Advanced = 1,
}

internal enum XmpParamType
{
    Range = 0,
    Color = 1,
    Toggle = 2,
    Select = 3,
    Text = 4,
}
