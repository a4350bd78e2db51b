using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Bridge.Web
{
    // ==================== DTOs 和数据模型 ====================

    /// <summary>
    /// 归档请求：归档 API 的输入模型
    /// </summary>
    public sealed class ArchiveRequest
    {
        /// <summary>
        /// 文章标题
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// 文章正文内容
        /// </summary>
        public string? Content { get; set; }

        /// <summary>
        /// 内容来源 URL
        /// </summary>
        public string SourceUrl { get; set; } = string.Empty;

        /// <summary>
        /// 内容来源类型
        /// </summary>
        public ArchiveSource Source { get; set; } = ArchiveSource.UserManual;

        /// <summary>
        /// 用户指定的标签
        /// </summary>
        public List<string>? UserTags { get; set; }

        /// <summary>
        /// 是否重要
        /// </summary>
        public bool IsImportant { get; set; } = false;

        /// <summary>
        /// 匹配时命中的关键词
        /// </summary>
        public List<string>? HitKeywords { get; set; }

        /// <summary>
        /// 关联的定时器任务 ID
        /// </summary>
        public string? CronTaskId { get; set; }

        /// <summary>
        /// 会话 ID
        /// </summary>
        public string? SessionId { get; set; }
    }

    /// <summary>
    /// 归档结果：归档 API 的输出模型
    /// </summary>
    public sealed record ArchiveResult(
        bool Success,
        int ChunksWritten,
        string SessionId,
        string? Error
    );
}
