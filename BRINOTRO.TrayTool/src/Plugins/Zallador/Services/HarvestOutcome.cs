/*
 * Immutable result of a harvest-and-store attempt: Fail gives Ok false with an empty StoryId,
 * while Success gives Ok true.
 */
using HtmlAgilityPack;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services
{
    /// <summary>
    /// 采集入库的结果（面向前端的判定语义已在此定义清楚）。
    /// </summary>
    internal readonly record struct HarvestOutcome(
        bool Ok,
        string StoryId,
        string Message,
        bool WasDuplicate = false)
    {
        public static HarvestOutcome Fail(string msg)
            => new(false, string.Empty, msg);

        /// <summary>
        /// A duplicate still counts as success; dup only sets WasDuplicate.
        /// </summary>
        public static HarvestOutcome Success(string id, string msg, bool dup = false)
            => new(true, id, msg, dup);
    }
}
