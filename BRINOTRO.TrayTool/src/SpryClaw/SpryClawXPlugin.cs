/*
 * Exposes five named functions that each return a JSON string: one sends a chat message over the
 * OC WebSocket transport, and four report channel, session and kernel state. Discovery goes
 * through the BrinotroFunction and Description attributes. Sending checks the input, the
 * orchestrator status and the transport connection, in that order, before it calls "chat.send".
 * The read functions only shape snapshots from ChannelMonitor, SessionManager, AppState and the
 * configuration into anonymous objects. Any exception inside a function's try block is logged and
 * returned as an {ok:false,error} object instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.SpryClaw
{
    /// <summary>
    /// SpryClawX 插件——暴露 SpryClawX 模块的公共函数：
    /// - <see cref="SendChannelMessageAsync"/>
    /// - <see cref="GetChannelList"/>
    /// - <see cref="GetSessionStatus"/>
    /// - <see cref="GetKernelStatus"/>
    /// - <see cref="ListActiveSessions"/>
    /// </summary>
    public sealed class SpryClawXPlugin
    {
        /// <summary>
        /// Prefix for every log line this class writes, so its entries can be told apart in the
        /// shared logger.
        /// </summary>
        private const string Tag = "[SpryClawXPlugin]";

        // ==========================================
        // 6.1 SendChannelMessageAsync - 向渠道会话发送文本消息
        // ==========================================
        [BrinotroFunction("SendChannelMessage")]
        [Description("Send a text message to an OC channel session by session key. Returns JSON with ok, sessionKey, and a message preview.")]
        public async Task<string> SendChannelMessageAsync(
            [Description("The session key identifying the target OC channel session.")] string sessionKey,
            [Description("The text message to send to the channel.")] string message,
            System.Threading.CancellationToken ct = default)
        {
            // The key is checked before any lookup or network work. On failure a fixed text is
            // returned, not the validator's reason.
            var keyResult = InputSanitizer.ValidateSessionKey(sessionKey);
            if (!keyResult.IsValid)
                return ErrorJson($"invalid sessionKey format");

            // Unlike the key check, the message validator's Reason is passed back to the caller
            // when it has one.
            var msgResult = InputSanitizer.ValidateChannelMessage(message);
            if (!msgResult.IsValid)
                return ErrorJson(msgResult.Reason ?? "message validation failed");

            try
            {
                // Sending needs both gates. The orchestrator must report Connected and the
                // transport must report IsConnected. If either fails, the error is returned and
                // nothing is sent.
                var orch = SpryClawXOrchestrator.Instance;
                if (orch.Status != SpryClawXStatus.Connected)
                {
                    return ErrorJson($"SpryClawX not connected (status={orch.Status})");
                }

                if (!OCWebSocketTransport.Instance.IsConnected)
                {
                    return ErrorJson("Transport not connected");
                }

                // send uses chat.send method on the OC WS transport
                var payload = new JsonObject
                {
                    ["sessionKey"] = sessionKey,
                    ["message"] = message,
                    ["idempotencyKey"] = Guid.NewGuid().ToString("N")
                };

                // The payload carries a new GUID in "N" form (32 hex digits, no hyphens) as its
                // idempotency key, so every call gets a different key. The call's result is
                // discarded, so success means only that CallAsync finished without throwing. A
                // cancellation through ct also ends in the catch block.
                await OCWebSocketTransport.Instance.CallAsync("chat.send", payload, ct: ct)
                    .ConfigureAwait(false);

                // A message of 100 characters becomes its first 60 plus "…", 61 in all. A message
                // of 60 or fewer is kept whole. The cut counts UTF-16 units, so a surrogate pair
                // at position 60 can be split.
                var preview = message.Length > 60 ? message.Substring(0, 60) + "…" : message;
                // Both the key and the preview go through SanitizeForLog before they reach the
                // log.
                SpryLogger.Instance.Info(Tag,
                    $"SendChannelMessage: session={InputSanitizer.SanitizeForLog(sessionKey)} " +
                    $"preview='{InputSanitizer.SanitizeForLog(preview)}'");

                // Only this function wraps success as {"ok":true,"data":{sessionKey,preview}}. The
                // other functions return bare objects or arrays.
                return OkJson(new { sessionKey, preview });
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag,
                    $"SendChannelMessage 失败: session={InputSanitizer.SanitizeForLog(sessionKey)} " +
                    $"err={InputSanitizer.SanitizeForLog(ex.Message)}");
                return ErrorJson(ex.Message);
            }
        }

        // ==========================================
        // 6.4 GetChannelList - 返回所有渠道的 JSON 摘要列表
        // ==========================================
        [BrinotroFunction("GetChannelList")]
        [Description("Get a list of all active OC channels. Returns a JSON array of channel objects with channelId, type, accountId, and status.")]
        public string GetChannelList()
        {
            try
            {
                // With no channel groups the result is the literal JSON "[]", not an error object.
                var snapshot = ChannelMonitor.Instance.GetSnapshot();
                if (snapshot.Count == 0)
                {
                    return JsonSerializer.Serialize(Array.Empty<object>());
                }

                // Each channel group is flattened into one entry per account. The channelId joins
                // type and account with a hyphen. Status takes the first flag that is exactly
                // true, checked in the order Connected, Running, Linked. A null flag counts as
                // false, so Connected null with Running true gives "connecting".
                var result = snapshot.SelectMany(g => g.Accounts.Select(a => new
                {
                    channelId = $"{g.ChannelType}-{a.AccountId}",
                    type = g.ChannelType,
                    accountId = a.AccountId,
                    status = a.Connected == true ? "connected" :
                             a.Running == true ? "connecting" :
                             a.Linked == true ? "linked" : "disconnected"
                })).ToList();

                // The log shows both counts, because a single channel type can hold several
                // accounts.
                SpryLogger.Instance.Debug(Tag,
                    $"GetChannelList: {result.Count} accounts across {snapshot.Count} channel types");

                return JsonSerializer.Serialize(result);
            }
            catch (Exception ex)
            {
                // Here ex.Message is logged without SanitizeForLog, unlike in the send path.
                SpryLogger.Instance.Warn(Tag, $"GetChannelList 失败: {ex.Message}");
                return ErrorJson(ex.Message);
            }
        }

        // ==========================================
        // 6.5 GetSessionStatus - 返回会话元数据和状态 JSON
        // ==========================================
        [BrinotroFunction("GetSessionStatus")]
        [Description("Get the current status of a specific session by session key. Returns JSON with sessionKey, state, messageCount, and idleSeconds.")]
        public string GetSessionStatus(
            [Description("The session key to query.")] string sessionKey)
        {
            // Uses the same key check as sending, so a malformed key never reaches SessionManager.
            var keyResult = InputSanitizer.ValidateSessionKey(sessionKey);
            if (!keyResult.IsValid)
            {
                return ErrorJson("invalid sessionKey format");
            }

            try
            {
                // An unknown key returns "session not found" in the error shape, not null or an
                // empty object.
                var session = SessionManager.Instance.Get(sessionKey);
                if (session is null)
                {
                    return ErrorJson("session not found");
                }

                // Elapsed time is measured against UtcNow and truncated by the int cast, so 90.9
                // seconds gives 90.
                var idleSeconds = (int)(DateTime.UtcNow - session.LastActivityAt).TotalSeconds;
                // The object carries key, stream state name, account, channel type and idle
                // seconds. It has no message count.
                var result = new
                {
                    sessionKey = session.Key,
                    state = session.StreamState.ToString(),
                    accountId = session.AccountId,
                    channelType = session.ChannelType,
                    idleSeconds
                };

                SpryLogger.Instance.Debug(Tag,
                    $"GetSessionStatus: {InputSanitizer.SanitizeForLog(sessionKey)} " +
                    $"state={session.StreamState}");

                return JsonSerializer.Serialize(result);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag,
                    $"GetSessionStatus 失败: {InputSanitizer.SanitizeForLog(ex.Message)}");
                return ErrorJson(ex.Message);
            }
        }

        // ==========================================
        // 6.6 GetKernelStatus - 桥接内核连接状态
        // ==========================================
        [BrinotroFunction("GetKernelStatus")]
        [Description("Get the current connection status of the SpryClawX kernel. Returns JSON with status, ocWsUrl, activeSessions, and lastError.")]
        public string GetKernelStatus()
        {
            try
            {
                var state = AppState.Instance;
                // A missing SpryClawX section falls back to a default config, so RedactUrl still
                // receives that default's OcWsUrl.
                var config = ConfigurationManager.Instance.Current.SpryClawX
                    ?? new SpryClawXConfig();
                // The status comes from AppState, not from the orchestrator instance that
                // SendChannelMessageAsync checks.
                var status = state.SpryClawXStatus;

                return JsonSerializer.Serialize(new
                {
                    status = status.ToString(),
                    ocWsUrl = RedactUrl(config.OcWsUrl),
                    activeSessions = state.SpryClawXActiveSessions,
                    lastError = state.SpryClawXLastError
                });
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, $"GetKernelStatus 失败: {ex.Message}");
                return ErrorJson(ex.Message);
            }
        }

        // ==========================================
        // 6.7 ListActiveSessions - 返回活跃会话列表 JSON
        // ==========================================
        [BrinotroFunction("ListActiveSessions")]
        [Description("List all active SpryClawX sessions with their status summaries. Returns a JSON array of session objects.")]
        public string ListActiveSessions()
        {
            try
            {
                // An empty snapshot list returns "[]", the same as GetChannelList.
                var snapshots = SessionManager.Instance.GetAllSnapshots();
                if (snapshots.Count == 0)
                {
                    return JsonSerializer.Serialize(Array.Empty<object>());
                }

                // Taken once, so every session's idleSeconds is measured against the same instant.
                var now = DateTime.UtcNow;
                var result = snapshots.Select(s => new
                {
                    sessionKey = s.Key,
                    channelType = s.ChannelType,
                    accountId = s.AccountId,
                    messageCount = s.MessageCount,
                    state = s.StreamState.ToString(),
                    idleSeconds = (int)(now - s.LastActivityAt).TotalSeconds
                }).ToList();

                SpryLogger.Instance.Debug(Tag, $"ListActiveSessions: {result.Count} sessions");

                return JsonSerializer.Serialize(result);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, $"ListActiveSessions 失败: {ex.Message}");
                return ErrorJson(ex.Message);
            }
        }

        // ==========================================
        // 私有工具方法
        // ==========================================

        private static string OkJson(object data)
        {
            // A dictionary with object values fixes the key names "ok" and "data".
            // System.Text.Json serializes the anonymous data value by its runtime type.
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["data"] = data
            });
        }

        private static string ErrorJson(string message)
        {
            // Every failure in this class uses this shape: {"ok":false,"error":message}.
            return JsonSerializer.Serialize(new { ok = false, error = message });
        }

        /// <summary>
        /// Keeps only the scheme and host. Port, user info, path and query are all replaced by
        /// "/[redacted]".
        /// </summary>
        private static string RedactUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "(not configured)";
            }

            try
            {
                // A relative or malformed string makes the Uri constructor throw. The catch then
                // returns "[configured]", so no part of the value is echoed.
                var uri = new Uri(url);
                return uri.Scheme + "://" + uri.Host + "/[redacted]";
            }
            catch
            {
                return "[configured]";
            }
        }
    }
}
