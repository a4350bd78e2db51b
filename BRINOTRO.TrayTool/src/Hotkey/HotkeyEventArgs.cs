/*
 * Carries the numeric id and name of a hotkey with its event.
 */
using System;

namespace BRINOTRO.TrayTool.Hotkey;

public sealed class HotkeyEventArgs : EventArgs
{
    public HotkeyEventArgs(int id, string name) { Id = id; Name = name; }
    public int Id { get; }
    public string Name { get; }
}
