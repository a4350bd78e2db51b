/*
 * Finds stored stories around a chosen center without going online. The from argument is turned
 * into coordinates by the plugin's ResolveCenter, and a null center fails with TargetUnavailable
 * plus a hint to run where first. Otherwise the geo index is queried with the radius and limit.
 * Output formatting is shared with where through ZalladorWhereCommand.BuildResult.
 */
namespace BRINOTRO.TrayTool.Plugins.Zallador.Cli;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins.Zallador;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// <c>cli zallador nearby [--from last|playing|home]</c> —— 以某个中心找附近（不联网）。
///
/// 中心来源见 ZalladorAtlasPlugin.ResolveCenter：
///   last    — 最近一次查询的坐标；
///   playing — 正在播放故事的坐标；
///   home    — 设置里填的主坐标。
/// </summary>
internal sealed class ZalladorNearbyCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.nearby";
    public override string Summary => "查询某个中心点附近的故事（默认以最近一次查询/播放为中心）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "from", Type = CliParamType.Enum, EnumValues = new[] { "last", "playing", "home" },
                        Default = "last", Help = "中心来源：last=上次查询 / playing=正在播放 / home=设置中的主坐标" },
        new ParamSpec { Name = "radius", Type = CliParamType.Float, Default = 200.0,
                        Min = 0, Max = ZalladorConstants.MaxNearbyRadiusKm, Help = "半径（km）" },
        new ParamSpec { Name = "limit", Type = CliParamType.Int, Default = 10, Min = 1, Max = 100,
                        Help = "返回条数上限" },
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default) =>
        ExecuteLogged(inv, () =>
        {
            // Defaults to "last" when the argument is absent.
            var from = inv.Args.GetEnum("from", "last");
            var center = ZalladorAtlasPlugin.Instance.ResolveCenter(from);
            if (center == null)
            {
                // "last" and any value not listed here share the default hint, which also points
                // to zallador.where.
                var reason = from switch
                {
                    "playing" => "当前没有正在播放的故事 —— 可先 zallador.where <lat> <lng>",
                    "home" => "尚未设置主坐标 —— 可先 zallador.where <lat> <lng>",
                    _ => "还没有查询过坐标 —— 请先 zallador.where <lat> <lng>",
                };
                return Task.FromResult(CliResult.Fail(CliCode.TargetUnavailable, CommandId, reason));
            }

            var (lat, lng) = center.Value;
            // The fallbacks of 200 km and 10 match the ParamSpec defaults.
            var radius = inv.Args.GetFloat("radius", 200);
            var limit = inv.Args.GetInt("limit", 10);
            // With radius 0 the result depends entirely on how Nearby treats a zero radius.
            var hits = ZalladorGeoIndex.Instance.Nearby(lat, lng, radius, limit);
            // With from=home at 39.9075, 116.3972 and radius 200, the label is "（home 中心 39.9075,
            // 116.3972 · 半径 200km）".
            return Task.FromResult(ZalladorWhereCommand.BuildResult(
                CommandId, ZalladorStoryStore.Instance, hits,
                $"（{from} 中心 {lat:F4}, {lng:F4} · 半径 {radius:F0}km）",
                new { from, lat, lng, radiusKm = radius }));
        });
}
