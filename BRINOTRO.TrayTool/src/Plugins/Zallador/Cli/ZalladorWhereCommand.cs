/*
 * Queries the local story store in one of two modes. Coordinate mode goes through the geo index,
 * and keyword mode goes through the store's Search. ValidateAsync allows exactly one mode per
 * call. Coordinate mode also records its center on the plugin as LastQueryCenter. BuildResult,
 * shared with nearby, joins geo hits to stored records and builds both the text message and the
 * data items.
 */
namespace BRINOTRO.TrayTool.Plugins.Zallador.Cli;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins.Zallador;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// 寰舆台内容命令：where。
///
/// 查询「按坐标或关键词」走本地故事库（不联网、不消耗阅读额度）。
/// </summary>
// ─── where：本地库查询（不联网）─────────

/// <summary>
/// <c>cli zallador where 39.9075 116.3972</c> / <c>cli zallador where --q 紫禁城</c>
/// 按坐标取最近或按关键词子串匹配，返回 最近 N 条 / 标题·地名·distanceKm。
/// 前置条件：坐标或关键词（缺则 Fail 102）；坐标与关键词互斥（都给则 Fail 103）；
///           坐标必须有效（否则 Fail 103）。
/// </summary>
internal sealed class ZalladorWhereCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.where";
    public override string Summary => "按经纬度或关键词查询本地故事库（只读，不联网）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "lat", Type = CliParamType.Float, Positional = true,
                        Min = -90, Max = 90, Help = "纬度 [-90, 90]" },
        new ParamSpec { Name = "lng", Type = CliParamType.Float, Positional = true,
                        Min = -180, Max = 180, Help = "经度 [-180, 180]" },
        new ParamSpec { Name = "q", Type = CliParamType.String,
                        Help = "地名 / 标题关键词（与 lat/lng 二选一）" },
        new ParamSpec { Name = "radius", Type = CliParamType.Float, Default = 50.0,
                        Min = 0, Max = ZalladorConstants.MaxNearbyRadiusKm, Help = "半径（km）" },
        new ParamSpec { Name = "limit", Type = CliParamType.Int, Default = 10, Min = 1, Max = 100,
                        Help = "返回条数上限" },
    };

    public override async Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Base validation, including the ParamSpec ranges, runs first and its failure is returned
        // as is.
        var baseFail = await base.ValidateAsync(inv, ct);
        if (baseFail != null) return baseFail;

        var hasLat = inv.Args.Has("lat");
        var hasLng = inv.Args.Has("lng");
        var hasQ = !string.IsNullOrWhiteSpace(inv.Args.GetString("q"));

        // XOR catches a lat without a lng, and the reverse.
        if (hasLat ^ hasLng)
            return CliResult.Fail(CliCode.MissingParam, CommandId, "lat 与 lng 必须成对给出");
        // Here hasLat implies hasLng, so !hasLat means no coordinates were given at all.
        if (!hasLat && !hasQ)
            return CliResult.Fail(CliCode.MissingParam, CommandId, "请给出坐标（lat lng）或关键词（--q）");
        // Giving both modes is rejected rather than silently choosing one.
        if (hasLat && hasQ)
            return CliResult.Fail(CliCode.InvalidParam, CommandId, "坐标与关键词互斥，请只给其一");
        // This adds IsValidCoordinate on top of the per-parameter Min/Max ranges.
        if (hasLat && !ZalladorGeoIndex.IsValidCoordinate(inv.Args.GetFloat("lat", 0), inv.Args.GetFloat("lng", 0)))
            return CliResult.Fail(CliCode.InvalidParam, CommandId, "坐标超出有效范围");

        return null;
    }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default) =>
        ExecuteLogged(inv, () =>
        {
            var store = ZalladorStoryStore.Instance;
            var limit = inv.Args.GetInt("limit", 10);

            IReadOnlyList<GeoHit> hits;

            // Has("lat") alone picks the mode because validation has already guaranteed lng comes
            // with it.
            if (inv.Args.Has("lat"))
            {
                var lat = inv.Args.GetFloat("lat", 0);
                var lng = inv.Args.GetFloat("lng", 0);
                var radius = inv.Args.GetFloat("radius", 50);
                // The center is recorded before the query, so even a zero-hit query updates it.
                ZalladorAtlasPlugin.Instance.LastQueryCenter = (lat, lng);
                hits = ZalladorGeoIndex.Instance.Nearby(lat, lng, radius, limit);
                return Task.FromResult(BuildResult(CommandId, store, hits,
                    $"（半径 {radius:F0}km · {lat:F4}, {lng:F4}）",
                    new { lat, lng, radiusKm = radius }));
            }

            var q = inv.Args.GetString("q");
            // Keyword mode ignores radius and passes only the query and the limit to Search.
            var matched = store.Search(q, limit);
            var data = matched.Select(s => new
            {
                storyId = s.StoryId, title = s.Title, place = s.Place, era = s.Era,
                lat = s.Lat, lng = s.Lng, hasAudio = s.HasAudio, wordCount = s.WordCount,
            }).ToArray();
            // Each line gets ♪ when HasAudio is set. Place and era are appended only when
            // non-empty.
            var message = matched.Count == 0
                ? $"未命中「{q}」—— 本地库中还没有相关故事"
                : $"命中 {matched.Count} 篇（关键词「{q}」）\n" +
                  string.Join("\n", matched.Select(s =>
                      $"  · {(s.HasAudio ? "♪" : " ")} {s.Title}" +
                      (string.IsNullOrEmpty(s.Place) ? "" : $"    {s.Place}") +
                      (string.IsNullOrEmpty(s.Era) ? "" : $"  {s.Era}")));
            return Task.FromResult(CliResult.Ok(CommandId, message, new { query = new { q }, count = matched.Count, items = data }));
        });

    /// <summary>按坐标查询的近点输出构造（where 与 nearby 共用）。</summary>
    internal static CliResult BuildResult(string commandId, ZalladorStoryStore store,
        IReadOnlyList<GeoHit> hits, string scopeLabel, object query)
    {
        // Hits whose StoryId no longer resolves in the store are dropped, so the count can be
        // smaller than the number of hits.
        var pairs = hits.Select(h => (h, s: store.Get(h.StoryId))).Where(x => x.s != null).ToArray();
        // Distances are rounded to three decimals, which keeps them to whole metres.
        var data = pairs.Select(x => new
        {
            storyId = x.s!.StoryId,
            title = x.s.Title,
            distanceKm = System.Math.Round(x.h.DistanceKm, 3),
            place = x.s.Place,
            era = x.s.Era,
            lat = x.s.Lat,
            lng = x.s.Lng,
            hasAudio = x.s.HasAudio,
            wordCount = x.s.WordCount,
        }).ToArray();

        // Distances are right-aligned in 8 characters, so titles line up, and the count comes from
        // the joined items rather than the raw hits.
        var message = data.Length == 0
            ? $"未命中 {scopeLabel}"
            : $"命中 {data.Length} 篇 {scopeLabel}\n" +
              string.Join("\n", data.Select(i =>
                  $"  · {(i.hasAudio ? "♪" : " ")} {FormatDistance(i.distanceKm),8}  {i.title}" +
                  (string.IsNullOrEmpty(i.place) ? "" : $"    {i.place}") +
                  (string.IsNullOrEmpty(i.era) ? "" : $"  {i.era}")));

        return CliResult.Ok(commandId, message, new { query, count = data.Length, items = data });
    }

    /// <summary>
    /// Below 1 km the distance shows in whole metres, for example 0.4567 gives "457m". From 1 km up
    /// it shows one decimal in km, so 1.0 gives "1.0km" and 12.34 gives "12.3km".
    /// </summary>
    private static string FormatDistance(double km) => km < 1 ? $"{km * 1000:F0}m" : $"{km:F1}km";
}
