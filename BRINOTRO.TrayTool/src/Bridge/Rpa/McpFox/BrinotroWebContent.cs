/*
 * Defines the shared web-content record and turns McpFOX fetch results into it. Map copies fields
 * from a FoxContentResult, strips the Markdown into PlainText through ExtractPlainText and, when
 * the server reports no word count, fills one in with EstimateWordCount. DetermineTtlTier picks a
 * storage tier from the URL host first and from PageType second. IsWorthArchiving compares
 * QualityScore with a threshold. The regex fields and the domain set are static, built once and
 * shared by every call.
 */
using System;

namespace BRINOTRO.TrayTool.Bridge.Rpa.McpFox
{
    /// <summary>
    /// BRINOTRO 统一网页内容模型 — McpFOX / WebApi 采集共用。
    /// 
    /// 设计原则：
    /// 1. 将 McpFOX 的 Markdown 输出（content 字段）转化为纯文本（PlainText），
    ///    便于后续统计和质量评分。
    /// 2. Title（标题）单独保留。
    /// </summary>
    public sealed class BrinotroWebContent
    {
        /// <summary>来源 URL</summary>
        public string Url { get; init; } = string.Empty;

        /// <summary>页面标题</summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>原始 Markdown 内容（保留格式供渲染）</summary>
        public string MarkdownContent { get; init; } = string.Empty;

        /// <summary>纯文本（去除 Markdown 标记后，供统计归纳算法使用）</summary>
        public string PlainText { get; init; } = string.Empty;

        /// <summary>字数统计</summary>
        public int WordCount { get; init; }

        /// <summary>采集时间</summary>
        public DateTime FetchedAt { get; init; }

        /// <summary>质量评分</summary>
        public int QualityScore { get; init; }

        /// <summary>提取策略</summary>
        public string ExtractionStrategy { get; init; } = string.Empty;

        /// <summary>是否命中缓存</summary>
        public bool IsFromCache { get; init; }

        /// <summary>缓存命中时的缓存年龄（秒）</summary>
        public int CacheAgeSeconds { get; init; }

        /// <summary>是否需要渲染模式</summary>
        public bool RenderRequired { get; init; }

        /// <summary>页面类型（默认 generic）</summary>
        public string PageType { get; init; } = "generic";

        /// <summary>是否由 McpFOX 工具链处理（用于追溯来源）</summary>
        public bool IsFromFox { get; init; }

        /// <summary>
        /// 判断是否值得写入归档（质量分达到阈值）
        /// </summary>
        public bool IsWorthArchiving(int threshold = 30)
            => QualityScore >= threshold;
    }

    /// <summary>
    /// Markdown → PlainText 转换器，将 Fox 的结果映射为 BrinotroWebContent
    /// </summary>
    public static class FoxContentToBrinotroMapper
    {
        /// <summary>
        /// 从 FoxContentResult 映射到 BrinotroWebContent
        /// </summary>
        public static BrinotroWebContent Map(FoxContentResult fox)
        {
            // A null result yields an all-default record marked as coming from McpFOX, with
            // QualityScore 0, so IsWorthArchiving with its default threshold of 30 returns false
            // for it.
            if (fox == null) return new BrinotroWebContent { IsFromFox = true };

            var plainText = ExtractPlainText(fox.Content);

            // Only WordCount falls back to a local estimate, and only when the server count is
            // zero or less; a missing QualityReport gives score 0, strategy "unknown", page type
            // "generic" and no render flag.
            return new BrinotroWebContent
            {
                Url = fox.Url,
                Title = fox.Title,
                MarkdownContent = fox.Content,
                PlainText = plainText,
                WordCount = fox.Metadata.WordCount > 0
                    ? fox.Metadata.WordCount
                    : EstimateWordCount(plainText),
                FetchedAt = fox.Metadata.FetchTime.UtcDateTime,
                QualityScore = fox.QualityReport?.QualityScore ?? 0,
                ExtractionStrategy = fox.QualityReport?.ExtractionStrategy ?? "unknown",
                IsFromCache = fox.Metadata.IsCached,
                CacheAgeSeconds = fox.Metadata.CacheAgeSeconds,
                PageType = fox.QualityReport?.PageType ?? "generic",
                RenderRequired = fox.QualityReport?.QualityFlags.RenderRequired ?? false,
                IsFromFox = true,
            };
        }

        /// <summary>
        /// 按内容类型和 TTL 层推荐存储策略
        /// </summary>
        public static ContentTtlTier DetermineTtlTier(BrinotroWebContent content)
        {
            // 文档/学术/知识类 → 中期（内容相对稳定）
            if (!string.IsNullOrEmpty(content.Url))
            {
                // A relative or malformed URL makes the Uri constructor throw; the empty catch
                // below swallows that so the decision falls through to PageType.
                try
                {
                    var host = new Uri(content.Url).Host;
                    foreach (var domain in AcademicDomains)
                    {
                        // This is a suffix test over the set, not an exact lookup, so subdomains
                        // also match: a host of "gist.github.com" ends with "github.com" and gets
                        // Mid.
                        if (host.EndsWith(domain, StringComparison.OrdinalIgnoreCase))
                            return ContentTtlTier.Mid;
                    }
                }
                catch { /* URL 解析异常 → 按默认处理 */ }
            }

            // The match is case-sensitive on the exact PageType string; only "docs" yields Mid,
            // and every other value, including unknown ones, yields Short.
            return content.PageType switch
            {
                "article" => ContentTtlTier.Short,
                "ecommerce" => ContentTtlTier.Short,
                "social" => ContentTtlTier.Short,
                "forum" => ContentTtlTier.Short,
                "docs" => ContentTtlTier.Mid,
                "generic" => ContentTtlTier.Short,
                _ => ContentTtlTier.Short,
            };
        }

        /// <summary>
        /// Markdown 转纯文本 — 去除常见 Markdown 格式标记
        /// </summary>
        public static string ExtractPlainText(string markdown)
        {
            // The steps run in a fixed order: fenced code blocks go first, because the inline pass
            // removes backticks and the fences would then no longer match.
            if (string.IsNullOrWhiteSpace(markdown)) return string.Empty;

            // 移除代码块
            var text = MarkdownCodeBlockRegex.Replace(markdown, " ");

            // 移除标题标记 # / ## / ###
            text = MarkdownHeaderRegex.Replace(text, string.Empty);

            // 移除强调、代码、链接等标记符号
            text = MarkdownInlineRegex.Replace(text, " ");

            // 合并多余空白
            text = MultiSpaceRegex.Replace(text, " ");

            // Worked example: "# Title", a blank line, then "**bold**" loses the header mark, the
            // asterisks become spaces, the run of two newlines and two spaces collapses to one
            // space, and trimming drops the trailing two spaces, giving "Title bold".
            return text.Trim();
        }

        /// <summary>
        /// 估算字数（中文 + 英文混合）
        /// 中文：每字符 = 1 字
        /// 英文：按空白分割 ≈ 词数近似
        /// </summary>
        public static int EstimateWordCount(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;

            int cjkChars = 0;
            int latinWords = 0;
            bool inLatinWord = false;

            foreach (var c in text)
            {
                // CJK Unified Ideographs + Hiragana + Katakana + Hangul
                bool isCjk = (c >= 0x4E00 && c <= 0x9FFF)
                          || (c >= 0x3040 && c <= 0x30FF)
                          || (c >= 0xAC00 && c <= 0xD7AF);

                if (isCjk)
                {
                    cjkChars++;
                    inLatinWord = false;
                }
                else if (char.IsLetterOrDigit(c))
                {
                    // A run starts only on the first letter or digit after a CJK character,
                    // punctuation or whitespace, so "v2" counts as one word.
                    if (!inLatinWord)
                    {
                        latinWords++;
                        inLatinWord = true;
                    }
                }
                else
                {
                    inLatinWord = false;
                }
            }

            // Worked example: "Hello 世界 v2" gives two Latin words plus two CJK characters,
            // returning 4.
            return cjkChars + latinWords;
        }

        // ── 静态正则 ──
        private static readonly System.Text.RegularExpressions.Regex MarkdownHeaderRegex = new(
            @"^#{1,6}\s+", System.Text.RegularExpressions.RegexOptions.Multiline);

        /// <summary>
        /// The lazy match closes each block at the nearest following fence, so text between two
        /// separate code blocks is kept.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex MarkdownCodeBlockRegex = new(
            @"```[\s\S]*?```", System.Text.RegularExpressions.RegexOptions.Multiline);

        /// <summary>
        /// Each listed character is replaced by a space on its own, so a link like [a](b) keeps
        /// both its label and its target text.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex MarkdownInlineRegex = new(
            @"[*_`\[\]()]");

        /// <summary>
        /// Only runs of three or more whitespace characters are collapsed; single and double spaces
        /// or newlines pass through unchanged.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex MultiSpaceRegex = new(
            @"\s{3,}");

        /// <summary>学术/开发/文档域名白名单 — 推荐中期存储而非短期</summary>
        private static readonly System.Collections.Generic.HashSet<string> AcademicDomains = new(StringComparer.OrdinalIgnoreCase)
        {
            "arxiv.org", "scholar.google.com", "pubmed.ncbi.nlm.nih.gov",
            "github.com", "docs.microsoft.com", "learn.microsoft.com",
            "developer.mozilla.org", "stackoverflow.com", "docs.python.org",
        };
    }
}
