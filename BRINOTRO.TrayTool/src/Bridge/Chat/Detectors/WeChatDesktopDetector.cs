using BRINOTRO.TrayTool.Bridge.Chat;
using BRINOTRO.TrayTool.Bridge.Rpa;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace BRINOTRO.TrayTool.Bridge.Chat.Detectors;

/// <summary>
/// 微信桌面端检测器
/// 利用 Windows UI Automation 读取微信消息区域
/// </summary>
public sealed class WeChatDesktopDetector : IChatPlatformDetector
{
    /// <summary>微信消息区域的类名</summary>
    private const string MsgListClass = "RichEditBox";
    private const string InputEditClass = "Edit";

    public SupportedPlatforms Platform => SupportedPlatforms.WeChat;

    public bool CanHandle(string processName)
        => processName.Equals("WeChat", StringComparison.OrdinalIgnoreCase);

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
            RpaLogger.Error(RpaLogTag.Chat, "WeChatDetector 异常", ex);
            return null;
        }
    }

    private ChatSession? DetectSync(IntPtr hwnd, int maxMessages)
    {
        if (hwnd == IntPtr.Zero) return null;

        AutomationElement? root = null;
        try { root = AutomationElement.FromHandle(hwnd); }
        catch { return null; } // 窗口可能已关闭

        var windowTitle = GetWindowTitle(hwnd);
        if (string.IsNullOrWhiteSpace(windowTitle)) return null;

        IntPtr? cachedInputHwnd = null;
        var messages = new List<ChatMessage>();

        // ① 从 RichEditBox 读取消息历史
        try
        {
            var msgListCondition = new PropertyCondition(AutomationElement.ClassNameProperty, MsgListClass);
            var msgList = root.FindFirst(TreeScope.Descendants, msgListCondition);
            if (msgList is not null)
            {
                // 读取 TextPattern
                if (msgList.TryGetCurrentPattern(TextPattern.Pattern, out var tp) && tp is TextPattern textPattern)
                {
                    // GetText(-1) reads the whole document range with no length limit. Without
                    // TextPattern, the element Name is parsed instead.
                    var allText = textPattern.DocumentRange.GetText(-1);
                    messages = ParseWeChatMessages(allText, windowTitle, maxMessages);
                }
                else
                {
                    // 无 TextPattern，读取 Name
                    var text = msgList.Current.Name;
                    if (!string.IsNullOrEmpty(text))
                        messages = ParseWeChatMessages(text, windowTitle, maxMessages);
                }
            }
        }
        catch { }

        // ② 查找输入框并缓存 HWND
        try
        {
            var inputCondition = new PropertyCondition(AutomationElement.ClassNameProperty, InputEditClass);
            var edits = root.FindAll(TreeScope.Descendants, inputCondition);
            AutomationElement? bottomMostEdit = null;
            double bottomY = -1;

            // The same bottom-most rule applies: among enabled Edit controls the largest top Y
            // wins, and elements that throw are skipped.
            foreach (AutomationElement edit in edits)
            {
                try
                {
                    if (!edit.Current.IsEnabled) continue;
                    var bounds = edit.Current.BoundingRectangle;
                    if (bounds.Y > bottomY)
                    {
                        bottomY = bounds.Y;
                        bottomMostEdit = edit;
                    }
                }
                catch { }
            }

            if (bottomMostEdit is not null)
                cachedInputHwnd = (IntPtr)bottomMostEdit.Current.NativeWindowHandle;
        }
        catch { }

        // Each read step fails on its own. A session is returned with whatever was gathered as
        // long as the title was non-empty.
        return new ChatSession(SupportedPlatforms.WeChat, hwnd, windowTitle,
            messages.AsReadOnly(), cachedInputHwnd, DateTime.UtcNow);
    }

    /// <summary>
    /// 解析微信消息文本
    /// 按行解析，"昵称：消息内容" 拆出发送人，否则整行视为对方消息
    /// </summary>
    private static List<ChatMessage> ParseWeChatMessages(string rawText, string contactName, int maxMessages)
    {
        var messages = new List<ChatMessage>();
        if (string.IsNullOrWhiteSpace(rawText)) return messages;

        // maxMessages is applied to raw lines before trimming, so whitespace-only lines count
        // toward the cap and are then dropped.
        foreach (var line in rawText.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(maxMessages))
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;

            string sender, content;
            bool isMe, isContact;

            // Only a full-width colon at index 1 to 19 splits off a sender, so "Amy：hi" gives
            // sender "Amy". A sender equal to the contact name marks the contact, and any other
            // sender marks the message as mine. Lines without such a colon go to the contact.
            var colonIdx = trimmed.IndexOf('：'); // 中文冒号
            if (colonIdx > 0 && colonIdx < 20)  // 发送人名称合理长度
            {
                sender = trimmed[..colonIdx].Trim();
                content = trimmed[(colonIdx + 1)..].Trim();
                isContact = sender == contactName;
                isMe = !isContact;
            }
            else
            {
                sender = contactName;
                content = trimmed;
                isContact = true;
                isMe = false;
            }

            // The timestamp is the parse time, not the time the message was sent.
            messages.Add(new ChatMessage(sender, content, DateTime.UtcNow, isMe, isContact));
        }
        return messages;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    private static string GetWindowTitle(IntPtr hwnd)
    {
        var sb = new StringBuilder(256);
        int len = GetWindowText(hwnd, sb, sb.Capacity);
        if (len <= 0) return string.Empty;
        var title = sb.ToString(0, len);
        // 去掉常见后缀
        var idx = title.LastIndexOf(" - ", StringComparison.Ordinal);
        return idx > 0 ? title[..idx].Trim() : title.Trim();
    }
}
