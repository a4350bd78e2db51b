/*
 * Immutable record holding one tool's id, name, status text, optional duration and summary, and an
 * update time.
 */
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.Session;

public sealed record LiveToolStatus(
    string Id,
    string Name,
    string Status,
    double? DurationMs,
    string? Summary,
    long UpdatedAt);
