namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>TTS 会话生命周期：合成中 → 已交给播放端（Unity）→ 播放中 → 结束。</summary>
public enum TtsLifecycleState { Synthesizing, DispatchedToPlayer, Playing, Completed }

/// <summary>TtsOutputService 最近一个会话的状态快照。</summary>
public sealed record TtsSessionStatus(string SessionId, TtsLifecycleState State);
