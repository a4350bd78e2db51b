using System.Diagnostics;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>Web Companion 的 HTTP 抓取层：单 URL 抓取 + 标题 / 正文提取（HtmlAgilityPack）。</summary>
public static class WebApiAdapter
{
    private const int TimeoutSec = 20;
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(TimeoutSec) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (BRINOTRO TrayTool WebCompanion)");
        return client;
    }

    public static async Task<WebFetchResult> FetchPageAsync(string url, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var resp = await Http.GetAsync(url, ct);
            var content = await resp.Content.ReadAsStringAsync(ct);
            var finalUrl = resp.RequestMessage?.RequestUri?.ToString() ?? url;
            return new WebFetchResult(resp.IsSuccessStatusCode, (int)resp.StatusCode, content, finalUrl,
                resp.IsSuccessStatusCode ? string.Empty : $"HTTP {(int)resp.StatusCode}", sw.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            ct.ThrowIfCancellationRequested();
            return new WebFetchResult(false, 0, string.Empty, url, ex.Message, sw.ElapsedMilliseconds);
        }
    }

    /// <summary>HEAD（不支持时退回 GET）探测可达性。</summary>
    public static async Task<bool> CheckUrlAccessibleAsync(string url, CancellationToken ct = default)
    {
        try
        {
            using var head = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url), ct);
            if (head.IsSuccessStatusCode) return true;
            return (await FetchPageAsync(url, ct)).Success;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            return false;
        }
    }

    public static string ExtractTitle(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        var doc = Load(html);
        var title = doc.DocumentNode.SelectSingleNode("//title")?.InnerText
                    ?? doc.DocumentNode.SelectSingleNode("//h1")?.InnerText ?? string.Empty;
        return HtmlEntity.DeEntitize(title).Trim();
    }

    /// <summary>去掉脚本/样式/导航后的可见正文，空白折叠，截断到 maxChars。</summary>
    public static string ExtractMainText(string html, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        var doc = Load(html);
        foreach (var n in doc.DocumentNode.SelectNodes("//script|//style|//noscript|//nav|//header|//footer|//head")?.ToList() ?? new())
            n.Remove();
        var root = doc.DocumentNode.SelectSingleNode("//article") ?? doc.DocumentNode.SelectSingleNode("//main")
                   ?? doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
        var text = Regex.Replace(HtmlEntity.DeEntitize(root.InnerText), @"\s+", " ").Trim();
        return text.Length > maxChars ? text[..maxChars] : text;
    }

    private static HtmlDocument Load(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return doc;
    }
}
