namespace BRINOTRO.TrayTool.Plugins.Zallador.Bridge;

/// <summary>
/// 探针回传的玩家诊断快照（状态文本协议 zallador-command://player 的数据体；
/// <c>__BRINOTRO_PLAYER_DIAG__&lt;JSON&gt;</c>，遵循 UIA-最后诊断输出.md 的静态结构契约）。
/// <para>
/// 位于 ZallaDor.Bridge（零 WebView2/WinForms 依赖）以便无头测试；
/// 宿主评估脚本的回传通道（WebMessageReceived / WebView2 控件依赖）
/// 将留在 plugin-zallador，线缆字段形状不变：Found/Paused/Ended/PositionMs/DurationMs/Volume/Error。
/// </para>
/// </summary>
internal readonly record struct PlayerProbeResult(
    bool Found,
    bool Paused,
    bool Ended,
    long PositionMs,
    long DurationMs,
    double Volume,
    string Error);
