/*
 * Builds a millimetre model of the local monitors and of peers' monitors, and uses it to move
 * normalized positions between devices and to find screen edges that touch. Refresh reads the
 * Windows screens into a LocalTopologySnapshot, turning pixel sizes and offsets from the primary
 * screen into millimetres through DPI. Peer snapshots arrive through UpdatePeerTopology, and each
 * arrival recomputes the edge pairs against the current local snapshot. MapToRemoteScreen goes
 * from source-normalized to global mm to destination-normalized; MapToRemoteScreenWithCalibration
 * prefers a per-peer calibration first. The local snapshot and the edge list share one lock, while
 * peer snapshots and calibrations sit in concurrent dictionaries. Initialize should run first so
 * that snapshots and lookups carry the local ID.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Sync
{
    // =========================================================
    // COORDINATE SYSTEM
    //
    //  +--Monitor 0 (Primary)--+--Monitor 1--+
    //  | pxX=0,pxY=0          | pxX=1920    |
    //  | 1920x1080 px         | 2560x1440   |
    //  | globalX=0, globalY=0 |globalX=508mm|
    //  +----------------------+-------------+
    //  ^
    //  | Monitor 2 (Left, taller)
    //  | globalX=-100mm, globalY=-300mm
    //
    // Edge pair: Monitor0.Right <-> Monitor1.Left (same global Y span)
    // Normalized coords: (x_norm * mmW + offset) → same physical space
    //
    // Calibration override (BRINOTRO v6):
    // CalibrationPair mapping is used instead of
    // naive mm subtraction when available for a remote peer.
    // =========================================================

    #region Data models

    public sealed class ScreenInfo
    {
        /// <summary>
        /// Index is the screen's position in Screen.AllScreens at refresh time, and mapping calls
        /// use it for lookup. The mm and global fields are derived in Refresh: global offsets are
        /// millimetres from the primary screen's top-left corner.
        /// </summary>
        [JsonPropertyName("index")] public int Index { get; set; }
        [JsonPropertyName("isPrimary")] public bool IsPrimary { get; set; }
        [JsonPropertyName("pxW")] public int PixelWidth { get; set; }
        [JsonPropertyName("pxH")] public int PixelHeight { get; set; }
        [JsonPropertyName("pxX")] public int PixelX { get; set; }
        [JsonPropertyName("pxY")] public int PixelY { get; set; }
        [JsonPropertyName("mmW")] public float PhysWidthMm { get; set; }
        [JsonPropertyName("mmH")] public float PhysHeightMm { get; set; }
        [JsonPropertyName("dpiX")] public float DpiX { get; set; } = 96f;
        [JsonPropertyName("dpiY")] public float DpiY { get; set; } = 96f;
        [JsonPropertyName("globalX")] public float GlobalOffsetXMm { get; set; }
        [JsonPropertyName("globalY")] public float GlobalOffsetYMm { get; set; }
        [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
    }

    /// <summary>
    /// Ts is set by Refresh to UTC Unix milliseconds. Screens keeps the Screen.AllScreens order, so
    /// list position equals ScreenInfo.Index for snapshots made here.
    /// </summary>
    public sealed class LocalTopologySnapshot
    {
        [JsonPropertyName("ttid")] public string Ttid { get; set; } = "";
        [JsonPropertyName("screens")] public List<ScreenInfo> Screens { get; set; } = new();
        [JsonPropertyName("ts")] public long Ts { get; set; }
        [JsonPropertyName("ver")] public int Ver { get; set; } = 1;
    }

    /// <summary>
    /// The edge fields hold only "Right", "Left", "Top" or "Bottom", and RemoteEdge is always the
    /// opposite of LocalEdge. GapMm is the absolute distance between the two edges. OverlapMm is
    /// the length of their shared span along the other axis.
    /// </summary>
    public sealed class ScreenEdgePair
    {
        public int LocalScreenIndex { get; init; }
        public int RemoteScreenIndex { get; init; }
        public string RemoteTtid { get; init; } = "";
        public string LocalEdge { get; init; } = "";
        public string RemoteEdge { get; init; } = "";
        public float OverlapMm { get; init; }
        public float GapMm { get; init; }
    }

    /// <summary>
    /// From the mm path, NormX and NormY lie in [0, 1] and Scale lies in [0.5, 2]. From the
    /// calibration path they are whatever the mapper returns. TargetScreenIndex echoes the caller's
    /// index, even when it was clamped for lookup.
    /// </summary>
    public sealed record CrossScreenCoord(
        float NormX, float NormY, float Scale, int TargetScreenIndex);

    #endregion

    /// <summary>
    /// Kernel: Screen topology engine.
    ///
    /// Calibration override (BRINOTRO v6):
    /// When a CalibrationPair exists for a remote peer, MapToRemoteScreenWithCalibration
    /// uses the calibration mapping instead of imprecise DPI-based mm math.
    /// </summary>
    public sealed class TTScreenTopology
    {
        private const string Tag = "[TTScreenTopology]";
        private const float InchToMm = 25.4f;

        /// <summary>
        /// These static thresholds apply to every TryBuildEdgePair call. Changing them takes effect
        /// only at the next recalculation, which happens when a peer topology arrives.
        /// </summary>
        public static float GapThreshMm { get; set; } = 40f;
        public static float OverlapThMm { get; set; } = 10f;

        #region State

        private static readonly Lazy<TTScreenTopology> _inst = new(() => new TTScreenTopology());
        public static TTScreenTopology Instance => _inst.Value;

        private string _localTtid = string.Empty;
        private readonly object _lock = new();
        /// <summary>
        /// _snapshot is replaced whole, never mutated, under _lock. Readers therefore get either
        /// the old or the new snapshot.
        /// </summary>
        private LocalTopologySnapshot? _snapshot;

        private readonly ConcurrentDictionary<string, LocalTopologySnapshot> _peerSnapshots = new();
        /// <summary>
        /// _edgePairs is only read or rewritten under _lock. GetEdgePairs hands out copies, so
        /// callers never see the list being cleared and refilled.
        /// </summary>
        private readonly List<ScreenEdgePair> _edgePairs = new();

        /// <summary>
        /// BRINOTRO v6: Per-peer calibration overrides.
        /// Key = remote peer TTID.
        /// When present, MapToRemoteScreenWithCalibration uses the calibration mapping.
        /// </summary>
        private readonly ConcurrentDictionary<string, CalibrationPair> _calibrationOverrides = new();

        private TTScreenTopology() { }

        #endregion

        #region Initialization

        /// <summary>
        /// Stores the ID before refreshing, so that the first snapshot is stamped with it. The
        /// mapping methods also compare against this ID to tell local from peer.
        /// </summary>
        public void Initialize(string localTtid)
        {
            _localTtid = localTtid;
            Refresh();
        }

        public LocalTopologySnapshot Refresh()
        {
            // For each screen, physical size is pixels divided by DPI times 25.4. For example,
            // 1920×1080 at 96 DPI gives 508×285.75 mm.
            var screens = Screen.AllScreens;
            var list = new List<ScreenInfo>(screens.Length);

            for (int i = 0; i < screens.Length; i++)
            {
                var scr = screens[i];
                var dpi = GetScreenDpi(scr);
                list.Add(new ScreenInfo
                {
                    Index = i,
                    IsPrimary = scr.Primary,
                    PixelWidth = scr.Bounds.Width,
                    PixelHeight = scr.Bounds.Height,
                    PixelX = scr.Bounds.X,
                    PixelY = scr.Bounds.Y,
                    DpiX = dpi.x,
                    DpiY = dpi.y,
                    PhysWidthMm = scr.Bounds.Width / dpi.x * InchToMm,
                    PhysHeightMm = scr.Bounds.Height / dpi.y * InchToMm,
                    DeviceName = scr.DeviceName
                });
            }

            // If no screen reports as primary, the origin stays at pixel (0,0).
            float primaryPx = 0, primaryPy = 0;
            foreach (var s in list)
                if (s.IsPrimary) { primaryPx = s.PixelX; primaryPy = s.PixelY; break; }

            foreach (var s in list)
            {
                // Each screen's pixel offset from the primary is converted with that screen's own
                // DPI. A screen at pxX=1920 and 96 DPI gets 1920/96×25.4 = 508 mm, which places it
                // right after a 508 mm-wide primary.
                s.GlobalOffsetXMm = (s.PixelX - primaryPx) / s.DpiX * InchToMm;
                s.GlobalOffsetYMm = (s.PixelY - primaryPy) / s.DpiY * InchToMm;
            }

            var snap = new LocalTopologySnapshot
            {
                Ttid = _localTtid,
                Screens = list,
                Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };

            lock (_lock) _snapshot = snap;

            // When there is no primary screen, Find returns null and the size parts of this
            // message come out empty.
            SpryLogger.Instance.Info(Tag,
                $"Refreshed: {list.Count} screen(s). " +
                $"Primary: {list.Find(s => s.IsPrimary)?.PixelWidth}×{list.Find(s => s.IsPrimary)?.PixelHeight} " +
                $"({list.Find(s => s.IsPrimary)?.PhysWidthMm:F0}×{list.Find(s => s.IsPrimary)?.PhysHeightMm:F0}mm)");

            return snap;
        }

        public LocalTopologySnapshot? GetLocalSnapshot()
        { lock (_lock) return _snapshot; }

        #endregion

        #region Peer topology

        /// <summary>
        /// Overwrites any earlier snapshot for the same peer. It then rebuilds the pairs for all
        /// peers, not only this one.
        /// </summary>
        public void UpdatePeerTopology(string peerTtid, LocalTopologySnapshot snapshot)
        {
            _peerSnapshots[peerTtid] = snapshot;
            SpryLogger.Instance.Debug(Tag,
                $"Peer topology updated: {SafeShort(peerTtid)}… {snapshot.Screens.Count} screen(s).");
            RecalculateEdgePairs();
        }

        public IReadOnlyList<ScreenEdgePair> GetEdgePairs()
        { lock (_lock) return _edgePairs.ToArray(); }

        #endregion

        #region Coordinate mapping

        /// <summary>
        /// Map normalized screen coordinate from one device to another
        /// using DPI-based mm math.
        /// </summary>
        public CrossScreenCoord MapToRemoteScreen(
            float srcNormX, float srcNormY, int srcScreenIndex,
            string srcTtid, string dstTtid, int dstScreenIndex)
        {
            // The local ID selects the locked local snapshot. Any other ID is looked up among
            // peers and yields null if unknown.
            var srcSnap = srcTtid == _localTtid
                ? GetLocalSnapshot()
                : _peerSnapshots.GetValueOrDefault(srcTtid);
            var dstSnap = dstTtid == _localTtid
                ? GetLocalSnapshot()
                : _peerSnapshots.GetValueOrDefault(dstTtid);

            // A missing snapshot, or one without screens, on either side maps to the centre of
            // the target screen at scale 1, so callers still get a usable position.
            if (srcSnap is null || dstSnap is null || srcSnap.Screens.Count == 0 || dstSnap.Screens.Count == 0)
            {
                SpryLogger.Warning(Tag,
                    $"MapToRemoteScreen: snapshot missing for {SafeShort(srcTtid)} or {SafeShort(dstTtid)}");
                return new CrossScreenCoord(0.5f, 0.5f, 1f, dstScreenIndex);
            }

            // Out-of-range screen indexes are clamped to the nearest valid screen.
            var srcScr = srcSnap.Screens[Math.Clamp(srcScreenIndex, 0, srcSnap.Screens.Count - 1)];
            var dstScr = dstSnap.Screens[Math.Clamp(dstScreenIndex, 0, dstSnap.Screens.Count - 1)];

            // Convert source normalized → global mm
            float globalMmX = srcScr.GlobalOffsetXMm + srcNormX * srcScr.PhysWidthMm;
            float globalMmY = srcScr.GlobalOffsetYMm + srcNormY * srcScr.PhysHeightMm;

            // Map to destination normalized
            float dstNormX = (globalMmX - dstScr.GlobalOffsetXMm) / dstScr.PhysWidthMm;
            float dstNormY = (globalMmY - dstScr.GlobalOffsetYMm) / dstScr.PhysHeightMm;

            // Clamp to [0, 1]
            dstNormX = Math.Clamp(dstNormX, 0f, 1f);
            dstNormY = Math.Clamp(dstNormY, 0f, 1f);

            // Scale = visual size ratio (for drawing overlay at correct size)
            float scale = dstScr.PhysHeightMm > 0
                ? Math.Clamp(srcScr.PhysHeightMm / dstScr.PhysHeightMm, 0.5f, 2f)
                : 1f;

            SpryLogger.Instance.Debug(Tag,
                $"MapCoord: ({srcNormX:F3},{srcNormY:F3}) on {SafeShort(srcTtid)}[{srcScreenIndex}] " +
                $"→ ({dstNormX:F3},{dstNormY:F3}) on {SafeShort(dstTtid)}[{dstScreenIndex}] " +
                $"scale={scale:F2}");

            return new CrossScreenCoord(dstNormX, dstNormY, scale, dstScreenIndex);
        }

        // ── BRINOTRO v6: Calibration override ───────────────────────────────────

        /// <summary>
        /// Register a calibration override for a remote peer.
        /// Subsequent MapToRemoteScreenWithCalibration calls to that peer will use it.
        /// </summary>
        public void SetCalibrationOverride(string remoteTtid, CalibrationPair? pair)
        {
            // Passing null clears the override, and clearing an absent ID does nothing.
            if (pair is null)
                _calibrationOverrides.TryRemove(remoteTtid, out _);
            else
                _calibrationOverrides[remoteTtid] = pair;

            SpryLogger.Instance.Debug(Tag,
                $"CalibrationOverride {(pair == null ? "removed" : "set")} for {SafeShort(remoteTtid)}…" +
                $"{(pair != null ? $" quality={pair.CalibrationQuality:P0}" : "")}");
        }

        /// <summary>
        /// Returns the stored pair whether or not it is active. Only the mapping method checks
        /// IsActive.
        /// </summary>
        public CalibrationPair? GetCalibrationOverride(string remoteTtid) =>
            _calibrationOverrides.TryGetValue(remoteTtid, out var p) ? p : null;

        /// <summary>
        /// Enhanced MapToRemoteScreen that uses the calibration mapping when available.
        /// Falls back to DPI-based mm math if no calibration exists for the peer.
        /// </summary>
        public CrossScreenCoord MapToRemoteScreenWithCalibration(
            float srcNormX, float srcNormY, int srcScreenIndex,
            string srcTtid, string dstTtid, int dstScreenIndex)
        {
            // Check for calibration override (v6)
            if (_calibrationOverrides.TryGetValue(dstTtid, out var cal) && cal.IsActive)
            {
                var (dstX, dstY, scale) = CalibrationCoordMapper.Map(cal, srcNormX, srcNormY);

                SpryLogger.Instance.Debug(Tag,
                    $"MapCalibrated: ({srcNormX:F3},{srcNormY:F3}) → " +
                    $"({dstX:F3},{dstY:F3}) scale={scale:F2} [calibrated quality={cal.CalibrationQuality:P0}]");

                return new CrossScreenCoord(dstX, dstY, scale, dstScreenIndex);
            }

            // Fallback to default mm math
            return MapToRemoteScreen(srcNormX, srcNormY, srcScreenIndex, srcTtid, dstTtid, dstScreenIndex);
        }

        #endregion

        #region Edge detection

        /// <summary>
        /// Compares every local screen with every screen of every known peer. Within this class it
        /// runs only from UpdatePeerTopology, so a local Refresh alone leaves the pairs as they
        /// were. With no local snapshot it returns early and keeps the old pairs.
        /// </summary>
        private void RecalculateEdgePairs()
        {
            var local = GetLocalSnapshot();
            if (local is null) return;
            var newPairs = new List<ScreenEdgePair>();

            // The pairs are built outside the lock and swapped in at the end. This keeps the lock
            // short and avoids leaving a partial list visible.
            foreach (var (peerTtid, peer) in _peerSnapshots)
            {
                foreach (var lScr in local.Screens)
                    foreach (var pScr in peer.Screens)
                    {
                        var pair = TryBuildEdgePair(lScr, pScr, peerTtid);
                        if (pair != null) newPairs.Add(pair);
                    }
            }

            lock (_lock) { _edgePairs.Clear(); _edgePairs.AddRange(newPairs); }
            SpryLogger.Instance.Debug(Tag, $"Edge pairs recalculated: {newPairs.Count} pair(s).");
        }

        /// <summary>
        /// The peer's global offsets are compared directly with the local ones, as though both lay
        /// in one mm space. The four edge tests run in the order right, left, bottom, top, and the
        /// first match is returned, so at most one pair comes out per screen pair.
        /// </summary>
        private static ScreenEdgePair? TryBuildEdgePair(ScreenInfo local, ScreenInfo peer, string peerTtid)
        {
            // Edges in mm: lL, lR, lT and lB are the local screen's left, right, top and bottom;
            // pL, pR, pT and pB the peer's.
            float lL = local.GlobalOffsetXMm, lR = local.GlobalOffsetXMm + local.PhysWidthMm;
            float lT = local.GlobalOffsetYMm, lB = local.GlobalOffsetYMm + local.PhysHeightMm;
            float pL = peer.GlobalOffsetXMm, pR = peer.GlobalOffsetXMm + peer.PhysWidthMm;
            float pT = peer.GlobalOffsetYMm, pB = peer.GlobalOffsetYMm + peer.PhysHeightMm;

            // Example: local right edge at 508 mm and peer left edge at 520 mm give a 12 mm gap,
            // under the 40 mm default. With local spanning 0–285.75 mm vertically and peer
            // spanning −50–331 mm, the overlap is 285.75 mm, above 10 mm, so a Right/Left pair is
            // returned.
            if (Math.Abs(lR - pL) < GapThreshMm)
            {
                float ov = Math.Max(lT, pT), ovEnd = Math.Min(lB, pB), overlap = ovEnd - ov;
                if (overlap > OverlapThMm)
                    return new ScreenEdgePair
                    {
                        LocalScreenIndex = local.Index,
                        RemoteScreenIndex = peer.Index,
                        RemoteTtid = peerTtid,
                        LocalEdge = "Right",
                        RemoteEdge = "Left",
                        OverlapMm = overlap,
                        GapMm = Math.Abs(lR - pL)
                    };
            }

            // This test and the two below mirror the right-edge check for the left, bottom and top
            // edges.
            if (Math.Abs(lL - pR) < GapThreshMm)
            {
                float ov = Math.Max(lT, pT), ovEnd = Math.Min(lB, pB), overlap = ovEnd - ov;
                if (overlap > OverlapThMm)
                    return new ScreenEdgePair
                    {
                        LocalScreenIndex = local.Index,
                        RemoteScreenIndex = peer.Index,
                        RemoteTtid = peerTtid,
                        LocalEdge = "Left",
                        RemoteEdge = "Right",
                        OverlapMm = overlap,
                        GapMm = Math.Abs(lL - pR)
                    };
            }

            // Horizontal neighbours are judged by their shared vertical span. Vertical neighbours,
            // here and below, are judged by their shared horizontal span instead.
            if (Math.Abs(lB - pT) < GapThreshMm)
            {
                float ov = Math.Max(lL, pL), ovEnd = Math.Min(lR, pR), overlap = ovEnd - ov;
                if (overlap > OverlapThMm)
                    return new ScreenEdgePair
                    {
                        LocalScreenIndex = local.Index,
                        RemoteScreenIndex = peer.Index,
                        RemoteTtid = peerTtid,
                        LocalEdge = "Bottom",
                        RemoteEdge = "Top",
                        OverlapMm = overlap,
                        GapMm = Math.Abs(lB - pT)
                    };
            }

            if (Math.Abs(lT - pB) < GapThreshMm)
            {
                float ov = Math.Max(lL, pL), ovEnd = Math.Min(lR, pR), overlap = ovEnd - ov;
                if (overlap > OverlapThMm)
                    return new ScreenEdgePair
                    {
                        LocalScreenIndex = local.Index,
                        RemoteScreenIndex = peer.Index,
                        RemoteTtid = peerTtid,
                        LocalEdge = "Top",
                        RemoteEdge = "Bottom",
                        OverlapMm = overlap,
                        GapMm = Math.Abs(lT - pB)
                    };
            }

            return null;
        }

        #endregion

        #region DPI helpers

        /// <summary>
        /// The DPI comes from a Graphics object for window handle zero, not from the given screen,
        /// so Refresh gives every screen the same pair. A zero reading, or any exception, falls
        /// back to 96 DPI.
        /// </summary>
        private static (float x, float y) GetScreenDpi(Screen screen)
        {
            try
            {
                using var g = System.Drawing.Graphics.FromHwnd(nint.Zero);
                float dpiX = g.DpiX, dpiY = g.DpiY;
                return (dpiX > 0 ? dpiX : 96f, dpiY > 0 ? dpiY : 96f);
            }
            catch { return (96f, 96f); }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Case-insensitive names let DeserializeSnapshot accept differently cased keys. Output is
        /// compact, non-indented JSON.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };

        /// <summary>
        /// Without a local snapshot this returns "{}". Deserializing that yields a snapshot with an
        /// empty ID, no screens and Ver 1.
        /// </summary>
        public string SerializeSnapshot()
        {
            var snap = GetLocalSnapshot();
            return snap != null ? JsonSerializer.Serialize(snap, JsonOpts) : "{}";
        }

        /// <summary>
        /// Malformed input, or any other exception, returns null, as does the JSON literal null.
        /// Callers must check before passing the result to UpdatePeerTopology.
        /// </summary>
        public static LocalTopologySnapshot? DeserializeSnapshot(string json)
        {
            try { return JsonSerializer.Deserialize<LocalTopologySnapshot>(json, JsonOpts); }
            catch { return null; }
        }

        #endregion

        /// <summary>
        /// Logs show at most the first 8 characters of an ID. Shorter IDs are shown whole.
        /// </summary>
        private static string SafeShort(string ttid) =>
            ttid.Length >= 8 ? ttid[..8] : ttid;
    }

    // =========================================================
    // WindowPositionPayload
    // =========================================================
    public sealed class WindowPositionPayload
    {
        /// <summary>
        /// Wire payload with short JSON names. The normalized position sits alongside the sender's
        /// monitor and window pixel sizes, so a receiver can size and place the window.
        /// </summary>
        [JsonPropertyName("ttid")] public string Ttid { get; set; } = string.Empty;
        [JsonPropertyName("normX")] public float NormX { get; set; }
        [JsonPropertyName("normY")] public float NormY { get; set; }
        [JsonPropertyName("monW")] public int MonitorWidth { get; set; }
        [JsonPropertyName("monH")] public int MonitorHeight { get; set; }
        [JsonPropertyName("winW")] public int WindowWidth { get; set; }
        [JsonPropertyName("winH")] public int WindowHeight { get; set; }
        [JsonPropertyName("ts")] public long TimestampMs { get; set; }
        [JsonPropertyName("ver")] public int Version { get; set; } = 1;

        // BRINOTRO v7 authority fields
        [JsonPropertyName("authEpoch")] public long AuthEpoch { get; set; }
        [JsonPropertyName("authTtid")] public string AuthTtid { get; set; } = string.Empty;
        [JsonPropertyName("authReason")] public int AuthReason { get; set; }
    }
}
