/*
 * Immutable picture of the light strip at one moment: colour and mode for three lamps plus the
 * command source, WT flag, step progress and idle state.
 */
using System.Windows.Threading;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.CLI.Core
{
    /// <summary>
    /// 灯带状态快照（三盏灯的颜色与模式，以及来源与步骤进度）。
    /// </summary>
    public sealed class CliLightSnapshot
    {
        public LampColor C1 { get; init; }
        public LampMode M1 { get; init; }
        public LampColor C2 { get; init; }
        public LampMode M2 { get; init; }
        public LampColor C3 { get; init; }
        public LampMode M3 { get; init; }

        public CliSource Source { get; init; }
        public bool WtLed { get; init; }
        public int StepDone { get; init; }
        public int StepTotal { get; init; }
        public bool Idle { get; init; }

        /// <summary>
        /// All lamps are off; with wtStandby the first lamp breathes while its colour stays Off,
        /// and WtLed is set.
        /// </summary>
        public static CliLightSnapshot AllIdle(bool wtStandby = false) => new()
        {
            C1 = LampColor.Off, C2 = LampColor.Off, C3 = LampColor.Off,
            M1 = wtStandby ? LampMode.Breathe : LampMode.Off,
            M2 = LampMode.Off, M3 = LampMode.Off,
            Idle = true, WtLed = wtStandby
        };
    }
}
