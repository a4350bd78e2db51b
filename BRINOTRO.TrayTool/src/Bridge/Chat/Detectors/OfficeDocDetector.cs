using BRINOTRO.TrayTool.Bridge.Chat;
using BRINOTRO.TrayTool.Bridge.Rpa;
using System.Runtime.InteropServices;
using System.Text;

namespace BRINOTRO.TrayTool.Bridge.Chat.Detectors;

/// <summary>
/// Office 文档检测器
/// 识别 Word / Excel / PowerPoint 桌面应用
/// 从窗口标题提取文档名
/// </summary>
public sealed class OfficeDocDetector : IChatPlatformDetector
{
    public SupportedPlatforms Platform => SupportedPlatforms.OfficeDoc;

    private static readonly HashSet<string> OfficeProcesses = new(StringComparer.OrdinalIgnoreCase)
        { "WINWORD", "EXCEL", "POWERPNT" };

    public bool CanHandle(string processName) => OfficeProcesses.Contains(processName);

    public async Task<ChatSession?> DetectAsync(IntPtr hwnd, string processName,
        int maxMessages = 20, CancellationToken ct = default)
    {
        try
        {
            return await Task.Run(() =>
            {
                if (hwnd == IntPtr.Zero) return null;

                var windowTitle = GetWindowTitle(hwnd);
                if (string.IsNullOrWhiteSpace(windowTitle)) return null;

                // Office 标题格式：文档名 - Microsoft Word
                var docName = ExtractDocumentName(windowTitle, processName);
                if (string.IsNullOrWhiteSpace(docName)) return null;

                // Documents give no messages and no input handle. The document name goes where
                // chat detectors put the contact name.
                return new ChatSession(
                    SupportedPlatforms.OfficeDoc, hwnd, docName,
                    Array.Empty<ChatMessage>(),
                    InputBoxHandle: null,
                    DateTime.UtcNow);
            }, ct);
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Office, "OfficeDocDetector 异常", ex);
            return null;
        }
    }

    /// <summary>
    /// The first suffix found above position 0 cuts the title there, so "Report.docx - Word"
    /// becomes "Report.docx". A title that starts with a suffix, or has none, comes back whole but
    /// trimmed. " - Microsoft Word" is tried before " - Word".
    /// </summary>
    private static string ExtractDocumentName(string windowTitle, string processName)
    {
        var suffixes = new[] { " - Microsoft Word", " - Word", " - Microsoft Excel", " - Excel",
                                 " - PowerPoint", " - Microsoft PowerPoint" };
        foreach (var suffix in suffixes)
        {
            var idx = windowTitle.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
            if (idx > 0) return windowTitle[..idx].Trim();
        }
        return windowTitle.Trim();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    private static string GetWindowTitle(IntPtr hwnd)
    {
        var sb = new StringBuilder(512);
        // The title is read into a 512-character buffer, and longer titles are cut to fit.
        int len = GetWindowText(hwnd, sb, sb.Capacity);
        return len > 0 ? sb.ToString(0, len) : string.Empty;
    }
}
