/*
 * Gives callers text-file reading, writing, directory listing and filename search, and reports
 * problems as bracket-tagged strings. Each entry point first runs SafeNormalizePath to make the
 * input absolute. ReadFile and WriteFile then follow symbolic links with ResolveSymlink before
 * applying their size limits. WriteFile also refuses targets under Windows or Program Files
 * through IsSystemPath. Listing and search cap their output at fixed entry counts.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Plugins;

/// <summary>
/// 文件系统操作插件
/// ReadFile：直接读，无确认
/// WriteFile：经 RiskCheckFilter 审查确认后写入
/// ListDir / SearchFile：直接读，无确认
/// </summary>
public sealed class FilePlugin
{
    /// <summary>
    /// The read limit is 524,288 bytes and the write limit 2,097,152 bytes. The write limit counts
    /// UTF-8 bytes, so it allows about 699,050 CJK characters at 3 bytes each.
    /// </summary>
    private const long MaxReadBytes  = 512 * 1024;    // 512KB 防止内存爆炸
    private const long MaxWriteBytes = 2  * 1024 * 1024; // 2MB 写入上限

    // ── ReadFile ──────────────────────────────────────────

    [BrinotroFunction("ReadFile")]
    [Description("读取指定路径的文本文件内容。返回文件的文本内容（最多 512KB）。")]
    [return: Description("文件的文本内容")]
    public string ReadFile(
        [Description("要读取的文件完整路径")] string path)
    {
        path = SafeNormalizePath(path);
        if (!File.Exists(path))
            return $"[错误] 文件不存在：{path}";

        // Size is taken from the link's final target, so a link pointing at a large file is still
        // refused. For example, a 600,000-byte target is reported as 585KB by integer division.
        var resolved = ResolveSymlink(path);
        var info = new FileInfo(resolved);
        if (info.Length > MaxReadBytes)
            return $"[错误] 文件过大（{info.Length / 1024}KB > 512KB），请指定更小的文件";

        try
        {
            // Any I/O or access error raised while reading becomes an error string instead of
            // propagating.
            var content = File.ReadAllText(resolved, Encoding.UTF8);
            Logger.Debug($"[FilePlugin] ReadFile  path={resolved}  size={info.Length}B", "ReadFile");
            return content;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[FilePlugin] ReadFile 失败 path={resolved}: {ex.Message}", "ReadFile");
            return $"[错误] 读取文件失败：{ex.Message}";
        }
    }

    // ── WriteFile ─────────────────────────────────────────

    [BrinotroFunction("WriteFile")]
    [Description("将文本内容写入指定路径的文件（将被 RiskCheckFilter 审查确认）。append=true 时追加到文件末尾，否则覆盖。最大写入 2MB。")]
    [return: Description("操作结果说明")]
    public string WriteFile(
        [Description("目标文件完整路径")] string path,
        [Description("要写入的文本内容")] string content,
        [Description("是否追加（默认 false=覆盖）")] bool append = false)
    {
        path = SafeNormalizePath(path);

        // Null content skips this check. The limit compares encoded bytes, not characters.
        if (content is not null && Encoding.UTF8.GetByteCount(content) > MaxWriteBytes)
            return $"[拒绝] 写入内容过大（>{MaxWriteBytes / 1024}KB），拒绝写入";

        var resolved = ResolveSymlink(path);
        // The check uses the resolved target, so a link stored elsewhere whose final target lies
        // in a protected folder is refused.
        if (IsSystemPath(resolved))
            return $"[拒绝] 安全策略：禁止写入系统关键路径 {resolved}";

        try
        {
            // Missing parent directories are created first, so writing to a new nested path
            // succeeds.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            if (append)
                File.AppendAllText(path, content, Encoding.UTF8);
            else
                File.WriteAllText(path, content, Encoding.UTF8);

            // The length in the log and reply is in characters, not the bytes checked above.
            Logger.Info($"[FilePlugin] WriteFile  path={path}  append={append}  len={content?.Length ?? 0}", "WriteFile");
            return $"成功：文件已{(append ? "追加写入" : "覆盖写入")}，路径：{path}，长度：{content?.Length ?? 0} 字符";
        }
        catch (Exception ex)
        {
            Logger.Warning($"[FilePlugin] WriteFile 失败 path={path}: {ex.Message}", "WriteFile");
            return $"[错误] 写入文件失败：{ex.Message}";
        }
    }

    // ── ListDir ───────────────────────────────────────────

    [BrinotroFunction("ListDir")]
    [Description("列举指定目录下的文件和子目录，返回名称、大小（文件）、修改时间。")]
    [return: Description("目录内容列表（文本格式）")]
    public string ListDir(
        [Description("要列举的目录完整路径")] string path,
        [Description("是否包含子目录（默认 false）")] bool recursive = false)
    {
        path = SafeNormalizePath(path);
        if (!Directory.Exists(path))
            return $"[错误] 目录不存在：{path}";

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"目录：{path}");
            sb.AppendLine(new string('-', 60));

            // A recursive listing walks every subdirectory. Names are shown relative to path.
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            int count = 0;
            foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", option))
            {
                // The post-increment admits entries while the count before incrementing is at most
                // 200, so 201 entries are printed before the truncation line.
                if (count++ > 200) { sb.AppendLine("...（超过 200 项，已截断）"); break; }

                var isDir = Directory.Exists(entry);
                var rel = Path.GetRelativePath(path, entry);
                if (isDir)
                {
                    sb.AppendLine($"[DIR]  {rel}/");
                }
                else
                {
                    var fi = new FileInfo(entry);
                    // Sizes use integer division, so 1,536 bytes prints as 1KB and 5,000,000 bytes
                    // as 4MB.
                    var sizeStr = fi.Length < 1024 ? $"{fi.Length}B" :
                                  fi.Length < 1024 * 1024 ? $"{fi.Length / 1024}KB" : $"{fi.Length / (1024 * 1024)}MB";
                    sb.AppendLine($"[FILE] {rel}  ({sizeStr})  {fi.LastWriteTime:yyyy-MM-dd HH:mm}");
                }
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"[错误] 列举目录失败：{ex.Message}";
        }
    }

    // ── SearchFile ────────────────────────────────────────

    [BrinotroFunction("SearchFile")]
    [Description("在指定目录中按文件名模式搜索文件，支持 * 和 ? 通配符。返回匹配文件路径列表。")]
    [return: Description("匹配的文件路径列表（每行一个）")]
    public string SearchFile(
        [Description("搜索的根目录路径")] string basePath,
        [Description("文件名模式，如 *.txt（仅文件名部分，不允许包含路径分隔符）")] string pattern,
        [Description("是否递归搜索子目录（默认 true）")] bool recursive = true)
    {
        basePath = SafeNormalizePath(basePath);
        if (!Directory.Exists(basePath))
            return $"[错误] 目录不存在：{basePath}";

        if (string.IsNullOrWhiteSpace(pattern))
            return "[错误] 搜索模式不能为空";
        // A pattern such as ..\*.txt is refused, so the pattern stays a filename-only filter under
        // basePath.
        if (pattern.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0)
            return "[拒绝] 搜索模式不允许包含路径分隔符，请只输入文件名模式（如 *.txt）";

        try
        {
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Take(100) stops the lazy enumeration after 100 matches instead of walking the whole
            // tree. An access error during the walk lands in the catch below.
            var results = Directory.EnumerateFiles(basePath, pattern, option)
                .Take(100)
                .ToList();

            if (results.Count == 0)
                return $"未找到匹配 '{pattern}' 的文件";

            var sb = new StringBuilder();
            sb.AppendLine($"找到 {results.Count} 个文件（最多显示 100 个）：");
            foreach (var r in results)
                sb.AppendLine(r);

            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"[错误] 搜索失败：{ex.Message}";
        }
    }

    // ── 辅助 ──────────────────────────────────────────────

    private static string SafeNormalizePath(string path)
    {
        // GetFullPath resolves relative input against the current directory and collapses . and ..
        // segments. If it throws, the trimmed input is used as is.
        try { return Path.GetFullPath(path.Trim()); }
        catch { return path.Trim(); }
    }

    private static string ResolveSymlink(string path)
    {
        try
        {
            // ResolveLinkTarget yields null for a plain file, which falls back to the input.
            // returnFinalTarget follows a chain of links to its end, and any error also falls back
            // to the input.
            return new FileInfo(path).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? path;
        }
        catch { return path; }
    }

    private static bool IsSystemPath(string path)
    {
        // Matching is by lowercase prefix, so C:\Windows\System32\x and c:\WINDOWS\a both match.
        // The literal c:\ prefixes still apply if a folder lookup returns an empty string.
        var lower = path.ToLowerInvariant();
        var winDir   = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
        var progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLowerInvariant();
        var progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant();
        return (!string.IsNullOrEmpty(winDir)   && lower.StartsWith(winDir))
            || (!string.IsNullOrEmpty(progFiles)  && lower.StartsWith(progFiles))
            || (!string.IsNullOrEmpty(progFilesX86) && lower.StartsWith(progFilesX86))
            || lower.StartsWith(@"c:\windows\") || lower.StartsWith(@"c:\program files")
            || lower.StartsWith(@"c:\program files (x86)");
    }
}
