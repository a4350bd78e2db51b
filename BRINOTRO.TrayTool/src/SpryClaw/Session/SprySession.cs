using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.Session;

/// <summary>Read-only view of a session for lists and status replies.</summary>
public sealed record SprySessionSnapshot(
    string Key,
    string ChannelType,
    string AccountId,
    string? DisplayName,
    StreamingState StreamState,
    string? CurrentRunId,
    int MessageCount,
    string? LastError,
    DateTime CreatedAt,
    DateTime LastActivityAt);

/// <summary>
/// One channel conversation: its message history and the streaming state of the current run
/// (Idle → Thinking on start → Typing on text deltas → Idle on final/abort, Error on failure).
/// </summary>
public sealed class SprySession
{
    private readonly object _lock = new();
    private readonly List<OcRawMessage> _history = new();
    private List<LiveToolStatus> _liveTools = new();
    /// <summary>
    /// Upsert and ReplaceHistory drop the oldest entries beyond this count. Example: 501 messages
    /// keep the newest 500.
    /// </summary>
    private const int MaxHistory = 500;

    public SprySession(string key, string channelType, string accountId)
    {
        Key = key;
        ChannelType = channelType;
        AccountId = accountId;
    }

    public string Key { get; }
    public string ChannelType { get; }
    public string AccountId { get; }
    public string? DisplayName { get; set; }
    public StreamingState StreamState { get; private set; } = StreamingState.Idle;
    public string? CurrentRunId { get; private set; }
    /// <summary>Text streamed so far in the current run.</summary>
    public string StreamingText { get; private set; } = string.Empty;
    public string? LastError { get; private set; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public DateTime LastActivityAt { get; private set; } = DateTime.UtcNow;
    public int MessageCount { get { lock (_lock) return _history.Count; } }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while deltas keep arriving.
    /// </summary>
    public IReadOnlyList<LiveToolStatus> LiveTools { get { lock (_lock) return _liveTools.ToList(); } }

    public IReadOnlyList<OcRawMessage> GetHistory() { lock (_lock) return _history.ToList(); }

    /// <summary>The last <paramref name="turns"/> messages, oldest first.</summary>
    public IReadOnlyList<OcRawMessage> GetContextWindow(int turns)
    {
        // Example: 10 messages with turns 3 skip 7 and return the last 3. turns of 0 or less gives
        // an empty list, and turns above the count gives everything.
        lock (_lock) return _history.Skip(Math.Max(0, _history.Count - Math.Max(0, turns))).ToList();
    }

    public void AppendMessage(OcRawMessage msg) { lock (_lock) { Upsert(msg); Touch(); } }

    public void ReplaceHistory(IEnumerable<OcRawMessage> messages)
    {
        // Keeps the newest MaxHistory messages. Streaming state and the current run are left as
        // they are.
        lock (_lock) { _history.Clear(); _history.AddRange(messages.TakeLast(MaxHistory)); Touch(); }
    }

    public void ClearHistory() { lock (_lock) { _history.Clear(); StreamingText = string.Empty; Touch(); } }

    public void OnRunStarted(string? runId)
    {
        lock (_lock)
        {
            CurrentRunId = runId;
            // A new run clears the previous run's text and error. runId may be null.
            StreamingText = string.Empty;
            LastError = null;
            StreamState = StreamingState.Thinking;
            Touch();
        }
    }

    public void OnDelta(string? chunk, OcRawMessage? message, IReadOnlyList<OcToolStatus>? tools)
    {
        lock (_lock)
        {
            // Only non-empty text moves the state to Typing. Message-only or tool-only deltas
            // leave it at Thinking.
            if (!string.IsNullOrEmpty(chunk)) { StreamingText += chunk; StreamState = StreamingState.Typing; }
            if (message != null) Upsert(message);
            // Null tools leave the list unchanged, while an empty list clears it.
            SetTools(tools);
            Touch();
        }
    }

    /// <summary>Ends the run; a tool-only final keeps the run open for the reply that follows.</summary>
    public void OnFinal(OcRawMessage? message, IReadOnlyList<OcToolStatus>? tools, bool isToolOnly)
    {
        lock (_lock)
        {
            if (message != null) Upsert(message);
            SetTools(tools);
            // A tool-only final keeps CurrentRunId and StreamingText for the reply that follows.
            if (!isToolOnly) { StreamState = StreamingState.Idle; CurrentRunId = null; StreamingText = string.Empty; }
            Touch();
        }
    }

    public void OnError(string error, bool endRun)
    {
        lock (_lock)
        {
            LastError = error;
            // With endRun the session returns to Idle but keeps LastError. Without it the state is
            // Error and the run id stays.
            StreamState = endRun ? StreamingState.Idle : StreamingState.Error;
            if (endRun) CurrentRunId = null;
            Touch();
        }
    }

    public void OnAborted()
    {
        lock (_lock) { StreamState = StreamingState.Idle; CurrentRunId = null; StreamingText = string.Empty; Touch(); }
    }

    public SprySessionSnapshot GetSnapshot()
    {
        lock (_lock)
            return new(Key, ChannelType, AccountId, DisplayName, StreamState, CurrentRunId, _history.Count, LastError, CreatedAt, LastActivityAt);
    }

    private void Upsert(OcRawMessage msg)
    {
        // A message without an id is always appended. A known id is replaced in place, keeping its
        // position.
        int i = msg.Id is null ? -1 : _history.FindIndex(m => m.Id == msg.Id);
        if (i >= 0) _history[i] = msg; else _history.Add(msg);
        if (_history.Count > MaxHistory) _history.RemoveRange(0, _history.Count - MaxHistory);
    }

    private void SetTools(IReadOnlyList<OcToolStatus>? tools)
    {
        if (tools is null) return;
        // Every tool in one update gets the same timestamp.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _liveTools = tools.Select(t => new LiveToolStatus(t.Id, t.Name, t.Status, t.DurationMs, t.Summary, now)).ToList();
    }

    private void Touch() => LastActivityAt = DateTime.UtcNow;
}
