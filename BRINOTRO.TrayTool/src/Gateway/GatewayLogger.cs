/*
 * Forwards every logging call to RouterDiagLog under the fixed slot "gateway". Gateway entries
 * therefore land in the router's log file and differ from router entries only by the slot column
 * and the phase string each caller passes.
 */
namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// Diagnostic log of the OpenClaw integration service. It writes through <see cref="RouterDiagLog"/>
/// (slot column "gateway", phase = category), so router and integration share one log file.
/// </summary>
internal static class GatewayLogger
{
    private const string Slot = "gateway";

    public static string LogPath => RouterDiagLog.LogPath;

    /// <summary>
    /// Reads RouterDiagLog.LogPath and discards the value; that read is the whole effect of this
    /// call.
    /// </summary>
    public static void Initialize() => _ = RouterDiagLog.LogPath;

    public static void Step(string phase, string msg) => RouterDiagLog.Step(Slot, phase, msg);
    public static void Ok(string phase, string msg) => RouterDiagLog.Ok(Slot, phase, msg);
    public static void Warn(string phase, string msg) => RouterDiagLog.Warn(Slot, phase, msg);
    public static void Info(string phase, string msg) => RouterDiagLog.Info(Slot, phase, msg);
    public static void Diag(string phase, string msg) => RouterDiagLog.Diag(Slot, phase, msg);
    public static void Fail(string phase, string msg, Exception? ex = null) => RouterDiagLog.Fail(Slot, phase, msg, ex);
    public static void Data(string phase, string label, string data) => RouterDiagLog.Data(Slot, phase, label, data);

    public static void BeginProbeCycle() => RouterDiagLog.Step(Slot, "CYCLE", "探活周期开始");

    /// <summary>
    /// Summarises one probe cycle. The httpApi field shows the URL only when HttpApiAlive is true
    /// and "(none)" otherwise.
    /// </summary>
    public static void EndProbeCycle(OpenClawProbeResult oc) => RouterDiagLog.Info(Slot, "CYCLE",
        $"探活周期结束  oc.alive={oc.IsAlive}  port={oc.Port}  mode={oc.IntegrationMode}  httpApi={(oc.HttpApiAlive ? oc.HttpApiUrl : "(none)")}");
}
