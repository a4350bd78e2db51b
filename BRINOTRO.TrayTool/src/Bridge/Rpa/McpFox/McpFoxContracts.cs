/*
 * A three-tier content TTL scale and a fetch strategy that reports availability and fetches a URL
 * into BrinotroWebContent.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Bridge.Rpa.McpFox;

public enum ContentTtlTier
{
    Short = 0,
    Mid = 1,
    Long = 2,
}

public interface IWebFetchStrategy
{
    bool IsAvailable { get; }

    Task<BrinotroWebContent> FetchAsync(string url, CancellationToken ct = default);
}
