using BRINOTRO.TrayTool.Bridge.Chat;
using BRINOTRO.TrayTool.Bridge.Rpa;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;

namespace BRINOTRO.TrayTool.Bridge.Chat.Detectors;

/// <summary>
/// QQ 桌面端检测器
/// 采用窗口标题 + UIA 消息区域名称提取
/// </summary>
public sealed class QQDesktopDetector : IChatPlatformDetector
{
    public SupportedPlatforms Platform => SupportedPlatforms.QQ;

    public bool CanHandle(string processName)
        => processName.Equals("QQ", StringComparison.OrdinalIgnoreCase);

    public async Task<ChatSession?> DetectAsync(IntPtr hwnd, string processName,
        int maxMessages = 20, CancellationToken ct = default)
    {
        try
        {
            return await Task.Run(() => DetectSync(hwnd, maxMessages), ct);
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Chat, "QQDetector 异常", ex);
            return null;
        }
    }

    private ChatSession? DetectSync(IntPtr hwnd, int maxMessages)
    {
        if (hwnd == IntPtr.Zero) return null;

        AutomationElement? root = null;
        // FromHandle throws when the window is gone, which ends detection with null.
        try { root = AutomationElement.FromHandle(hwnd); } catch { return null; }

        var windowTitle = GetWindowTitle(hwnd);
        if (string.IsNullOrWhiteSpace(windowTitle)) return null;

        var messages = new List<ChatMessage>();
        IntPtr? cachedInputHwnd = null;

        // 先查找 Edit 输入框
        try
        {
            var editCondition = new PropertyCondition(AutomationElement.ControlTypeProperty,
                ControlType.Edit);
            // Among enabled Edit controls, the one with the largest top Y, lowest on screen, is
            // kept as the input box. Elements that throw while being read are skipped.
            var edits = root.FindAll(TreeScope.Descendants, editCondition);
            AutomationElement? bottomMostEdit = null;
            double maxY = -1;

            foreach (AutomationElement edit in edits)
            {
                try
                {
                    if (!edit.Current.IsEnabled) continue;
                    var bounds = edit.Current.BoundingRectangle;
                    if (bounds.Y > maxY)
                    {
                        maxY = bounds.Y;
                        bottomMostEdit = edit;
                    }
                    // 检测 placeholder
                    if (edit.TryGetCurrentPattern(ValuePattern.Pattern, out var vp)
                        && vp is ValuePattern value)
                    {
                        if (!value.Current.IsReadOnly && string.IsNullOrEmpty(value.Current.Value))
                            continue;
                    }
                }
                catch { }
            }

            if (bottomMostEdit is not null)
            {
                // NativeWindowHandle is 0 for controls without their own window, so the cached
                // handle can be IntPtr.Zero. ApplySuggestionAsync treats that the same as no
                // handle.
                cachedInputHwnd = (IntPtr)bottomMostEdit.Current.NativeWindowHandle;
            }

            // 尝试从消息区段提取文本
            try
            {
                // 查找消息列表区域
                var msgAreaCondition = new OrCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document),
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List)
                );
                // Only the first Document or List descendant is read, and only its Name. Each line
                // becomes one message, keeping only the last maxMessages lines.
                var msgArea = root.FindFirst(TreeScope.Descendants, msgAreaCondition);
                if (msgArea is not null)
                {
                    var text = msgArea.Current.Name;
                    if (!string.IsNullOrEmpty(text))
                    {
                        // QQ 消息格式简单：直接提取
                        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .TakeLast(maxMessages))
                        {
                            // Every line is given the window title as sender, marked as from the
                            // contact, and stamped with the parse time.
                            messages.Add(new ChatMessage(windowTitle, line.Trim(),
                                DateTime.UtcNow, false, true));
                        }
                    }
                }
            }
            catch { }
        }
        catch { }

        // Failures while searching leave the input handle or messages empty, but a session is
        // still returned as long as the window title was readable.
        return new ChatSession(SupportedPlatforms.QQ, hwnd, windowTitle,
            messages.AsReadOnly(), cachedInputHwnd, DateTime.UtcNow);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    private static string GetWindowTitle(IntPtr hwnd)
    {
        var sb = new StringBuilder(256);
        int len = GetWindowText(hwnd, sb, sb.Capacity);
        return len > 0 ? sb.ToString(0, len).Trim() : string.Empty;
    }
}
