/*
 * Defines how finished stories leave the pipeline. Each sink pushes a story and returns a result
 * of Ok, Message and an optional Location. A process-wide registry holds the sinks, keyed by Id
 * without regard to case. Callers register sinks, then fetch one by Id or list the available ones,
 * and await PushAsync. The built-in filesystem sink only checks that the story's folder already
 * exists and reports its path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services
{
    /// <summary>
    /// ZALLADOR 工作流出口抽象层（Pipeline 末端 —— 采集 → 原创 → <b>入库</b>）。
    /// 流水线本身只负责「采集 + 原创化」，出口由本接口统一承接，便于扩展多出口。
    /// <para>
    /// 扩展方式：调用 <see cref="ZalladorWorkflowSinkRegistry.Register"/> 注册新出口，
    /// 之后即可通过新 Id 访问。
    /// </para>
    /// </summary>
    internal interface IZalladorWorkflowSink
    {
        /// <summary>唯一 ID（小写，工作流文件中使用）。</summary>
        string Id { get; }

        /// <summary>显示名称（UI / 日志）。</summary>
        string DisplayName { get; }

        /// <summary>当前是否可用。</summary>
        bool IsAvailable { get; }

        /// <summary>将故事推送到本出口。</summary>
        Task<WorkflowSinkResult> PushAsync(HarvestedStory story, CancellationToken ct);
    }

    /// <summary>工作流出口推送结果。</summary>
    internal readonly record struct WorkflowSinkResult(bool Ok, string Message, string? Location)
    {
        /// <summary>
        /// Location is optional on success, and Fail always sets it to null, so a null Location
        /// does not by itself mean failure; check Ok instead.
        /// </summary>
        public static WorkflowSinkResult Success(string msg, string? loc = null) => new(true, msg, loc);
        public static WorkflowSinkResult Fail(string msg) => new(false, msg, null);
    }

    // ════════════════════════════════════════════════════════════════════════
    // 全局出口注册表
    // ════════════════════════════════════════════════════════════════════════

    internal sealed class ZalladorWorkflowSinkRegistry
    {
        /// <summary>
        /// Lazy builds the single instance on first access, in its default thread-safe mode.
        /// </summary>
        private static readonly Lazy<ZalladorWorkflowSinkRegistry> _inst = new(() => new ZalladorWorkflowSinkRegistry());
        public static ZalladorWorkflowSinkRegistry Instance => _inst.Value;

        private readonly object _lock = new();
        private readonly List<IZalladorWorkflowSink> _sinks = new();

        private ZalladorWorkflowSinkRegistry() { }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads
        /// register or clear sinks.
        /// </summary>
        public IReadOnlyList<IZalladorWorkflowSink> All { get { lock (_lock) return _sinks.ToList(); } }

        /// <summary>所有可用出口（IsAvailable == true）。</summary>
        public IReadOnlyList<IZalladorWorkflowSink> Available
        {
            // Each sink's IsAvailable is read while the lock is held, so a slow property delays
            // every other registry call.
            get { lock (_lock) return _sinks.Where(s => s.IsAvailable).ToList(); }
        }

        /// <summary>注册出口（同 Id 的旧实现会被覆盖）。</summary>
        public void Register(IZalladorWorkflowSink sink)
        {
            // A null registration is ignored without logging.
            if (sink is null) return;
            lock (_lock)
            {
                // Removing before adding keeps at most one sink per Id, whatever its case. For
                // example, registering "FileSystem" replaces "filesystem", and the new sink moves
                // to the end of the list.
                _sinks.RemoveAll(s => s.Id.Equals(sink.Id, StringComparison.OrdinalIgnoreCase));
                _sinks.Add(sink);
            }
            // The log write happens outside the lock.
            ZalladorLogger.Harvest.Info($"工作流出口已注册：{sink.Id}（{sink.DisplayName}）");
        }

        public void Clear() { lock (_lock) _sinks.Clear(); }

        /// <summary>按 Id 查找（忽略大小写）。</summary>
        public IZalladorWorkflowSink? Get(string? id)
        {
            // A null or empty Id returns null instead of being compared with any sink.
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
                return _sinks.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // 内置出口：本地故事库（filesystem）
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 本地故事库出口 —— 对应 <c>{OutputDir}/{StoryId}/</c> 目录。
    /// <para>
    /// 本出口仅验证故事目录已存在并返回路径供通知使用。
    /// </para>
    /// </summary>
    internal sealed class FileSystemSink : IZalladorWorkflowSink
    {
        public string Id => "filesystem";
        public string DisplayName => "本地故事库";
        public bool IsAvailable => true;

        public Task<WorkflowSinkResult> PushAsync(HarvestedStory story, CancellationToken ct)
        {
            // Success depends only on an earlier stage having created this directory. The
            // cancellation token is never checked.
            var dir = ZalladorConstants.StoryDir(story.StoryId);
            if (System.IO.Directory.Exists(dir))
                return Task.FromResult(WorkflowSinkResult.Success($"已在本地库：{story.Title}", dir));
            return Task.FromResult(WorkflowSinkResult.Fail("故事目录不存在"));
        }
    }
}
