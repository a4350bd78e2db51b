/*
 * Holds one display row: an index plus four text fields that are set only at construction and
 * default to empty strings rather than null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Social;

namespace BRINOTRO.TrayTool.UI
{
    internal sealed class AnchorRowVm
    {
        public int Index { get; init; }
        public string LocalCoord { get; init; } = "";
        public string RemoteCoord { get; init; } = "";
        public string ErrorText { get; init; } = "";
        public string StatusText { get; init; } = "";
    }
}
