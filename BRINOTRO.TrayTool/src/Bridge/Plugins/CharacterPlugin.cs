/*
 * Exposes character controls as Kernel-callable functions that turn a request into IPC messages
 * for the Unity character: emotion changes, window show/hide, text-to-speech and animation
 * triggers. Each method normalizes or checks its arguments, tests AppState.Instance.IpcConnected,
 * sends one typed message through IpcClient.Instance.Send, logs, and returns a readable result
 * string. Rejections come back as bracket-tagged strings. SetEmotion also mirrors the accepted tag
 * into AppState.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice.Tts;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Plugins;

/// <summary>
/// Unity BRINOTRO 角色触发插件
/// 让 LLM 可以控制 Unity 角色的情感、显示/隐藏、播放动画
/// </summary>
public sealed class CharacterPlugin
{
    // ── 情感控制 ──────────────────────────────────────────

    [BrinotroFunction("SetEmotion")]
    [Description("控制 Unity BRINOTRO 角色的情感表现。合法 tag：neutral/happy/sad/angry/think/surprise/react/talking/muted。intensity 范围 0.0~1.0，duration 为过渡时长（秒）。")]
    [return: Description("操作结果")]
    public string SetEmotion(
        [Description("情感标签（如 happy / think / sad）")] string tag = "neutral",
        [Description("情感强度（0.0~1.0，默认 0.8）")] float intensity = 0.8f,
        [Description("情感切换过渡时长（秒，0=立即）")] float duration = 0f)
    {
        // The tag is matched after lowercasing, so "Happy" passes. This check runs before the
        // connection check, so an invalid tag is refused even while offline.
        string[] validTags = ["neutral", "happy", "sad", "angry", "think", "surprise", "react", "talking", "muted"];
        if (!validTags.Contains(tag.ToLowerInvariant()))
            return $"[拒绝] 不合法的 emotion tag：{tag}。合法值：{string.Join("/", validTags)}";

        // Out-of-range values are corrected rather than refused: an intensity of 1.5 becomes 1.0,
        // -0.2 becomes 0.0, and a negative duration becomes 0, meaning an immediate switch.
        intensity = Math.Clamp(intensity, 0f, 1f);
        duration = Math.Max(0f, duration);

        if (!AppState.Instance.IpcConnected)
            return $"[离线] IPC 未连接，emotion={tag} 无法送达 Unity";

        // The payload carries the lowercased tag. After sending, AppState.Emotion changes only if
        // the tag also parses case-insensitively as a CharacterEmotion value; otherwise it keeps
        // its previous value.
        IpcClient.Instance.Send("emotion", new EmotionPayload
        {
            Tag = tag.ToLowerInvariant(),
            Intensity = intensity,
            Duration = duration
        });

        // 更新本地状态
        if (Enum.TryParse<CharacterEmotion>(tag, ignoreCase: true, out var emotion))
            AppState.Instance.Emotion = emotion;

        Logger.Debug($"[CharPlugin] SetEmotion  tag={tag}  intensity={intensity:F2}  duration={duration:F1}s", "SetEmotion");
        return $"情感已设置：{tag}（强度={intensity:F2}，过渡={duration:F1}s）";
    }

    // ── 窗口控制 ──────────────────────────────────────────

    [BrinotroFunction("ShowCharacter")]
    [Description("显示 Unity BRINOTRO 角色窗口（若已显示则无操作）。")]
    [return: Description("操作结果")]
    public string ShowCharacter()
    {
        if (!AppState.Instance.IpcConnected)
            return "[离线] IPC 未连接，无法显示角色";
        // Show and hide send an empty object as payload, so the message type alone selects the
        // action.
        IpcClient.Instance.Send("window_show", new object());
        Logger.Debug("[CharPlugin] ShowCharacter", "ShowCharacter");
        return "角色窗口已显示";
    }

    [BrinotroFunction("HideCharacter")]
    [Description("隐藏 Unity BRINOTRO 角色窗口（若已隐藏则无操作）。")]
    [return: Description("操作结果")]
    public string HideCharacter()
    {
        if (!AppState.Instance.IpcConnected)
            return "[离线] IPC 未连接，无法隐藏角色";
        IpcClient.Instance.Send("window_hide", new object());
        Logger.Debug("[CharPlugin] HideCharacter", "HideCharacter");
        return "角色窗口已隐藏";
    }

    // ── 语音 TTS ──────────────────────────────────────────

    [BrinotroFunction("SpeakText")]
    [Description("请求 Unity BRINOTRO 角色朗读指定文本（触发 TTS + talking 动画）。若 TTS 未启用，角色仍会进入 talking 动画但无音频。")]
    [return: Description("操作结果")]
    public string SpeakText(
        [Description("角色要朗读的文本（中文，最多 200 字）")] string text)
    {
        // Null, empty or whitespace-only text is ignored before the connection is checked.
        if (string.IsNullOrWhiteSpace(text))
            return "[忽略] 文本为空";

        // Longer text is cut to 200 characters and "..." is appended, so up to 203 characters are
        // sent and logged as len.
        if (text.Length > 200)
            text = text[..200] + "...";

        if (!AppState.Instance.IpcConnected)
            return "[离线] IPC 未连接，无法发送 TTS 请求";

        // Style is always neutral here, whatever the current emotion is.
        IpcClient.Instance.Send("vc_tts_request", new VcTtsRequestPayload
        {
            Text = text,
            Style = "neutral"
        });

        Logger.Debug($"[CharPlugin] SpeakText  len={text.Length}", "SpeakText");
        // The reply echoes at most the first 30 characters of what was sent.
        return $"已请求角色朗读：「{text[..Math.Min(30, text.Length)]}…」";
    }

    // ── 动画触发 ──────────────────────────────────────────

    private static readonly HashSet<string> _validTriggers = new(StringComparer.OrdinalIgnoreCase)
    {
        "idle", "wave", "nod", "shake", "think",
        "react_positive", "react_negative", "jump",
        "sit", "stand", "bow", "clap", "point",
        // emotion 兼容
        "happy", "sad", "angry", "surprise", "react"
    };

    [BrinotroFunction("PlayAnimation")]
    [Description("触发 Unity 角色播放指定动画片段（Animator trigger）。常用 trigger：idle/wave/nod/shake/think/react_positive/react_negative/jump/sit/stand/bow/clap/point。不匹配已知 trigger 时自动降级为 react 触发。")]
    [return: Description("操作结果")]
    public string PlayAnimation(
        [Description("Unity Animator trigger 名称")] string triggerName)
    {
        if (string.IsNullOrWhiteSpace(triggerName))
            return "[忽略] trigger 名称为空";

        if (!AppState.Instance.IpcConnected)
            return "[离线] IPC 未连接，无法触发动画";

        // Trimming and lowercasing make " Wave " match "wave". Any name outside _validTriggers,
        // such as "dance", falls back to "react".
        var normalized = triggerName.Trim().ToLowerInvariant();
        var effective = _validTriggers.Contains(normalized) ? normalized : "react";

        // The animation is sent as a one-step action plan whose step is an emotion command named
        // after the trigger. PlanId is the first 8 hex digits of a new GUID, and PlanName records
        // the effective trigger.
        IpcClient.Instance.Send("vc_action_plan", new VcActionPlanPayload
        {
            PlanId = Guid.NewGuid().ToString("N")[..8],
            PlanName = $"anim:{effective}",
            Steps =
            [
                new ActionPlanStepPayload
                {
                    CmdType = "emotion",
                    CmdName = effective,
                    Intensity = 1.0f,
                    DelayMs = 0
                }
            ],
            StepIntervalMs = 0,
            TimeoutSec = 5
        });

        Logger.Debug($"[CharPlugin] PlayAnimation trigger={normalized} effective={effective}", "PlayAnimation");
        // Comparing the requested and effective names tells the caller whether the react fallback
        // was used.
        return normalized == effective
            ? $"动画已触发：{normalized}"
            : $"动画已触发（降级）：{normalized} → {effective}（未知 trigger，使用 react）";
    }
}
