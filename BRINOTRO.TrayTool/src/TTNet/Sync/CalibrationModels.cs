using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Sync
{
    /// <summary>
    /// A single calibration reference point: a screen landmark
    /// with its position on both local and remote screens.
    /// </summary>
    public sealed class CalibrationAnchor
    {
        /// <summary>Local screen normalised X (0-1) of the landmark.</summary>
        [JsonPropertyName("lx")]
        public float LocalNormX { get; set; }

        /// <summary>Local screen normalised Y (0-1) of the landmark.</summary>
        [JsonPropertyName("ly")]
        public float LocalNormY { get; set; }

        /// <summary>Remote screen normalised X (0-1) of the same landmark.</summary>
        [JsonPropertyName("rx")]
        public float RemoteNormX { get; set; }

        /// <summary>Remote screen normalised Y (0-1) of the same landmark.</summary>
        [JsonPropertyName("ry")]
        public float RemoteNormY { get; set; }

        /// <summary>
        /// Logical role of the anchor.
        /// </summary>
        [JsonPropertyName("role")]
        public string AnchorRole { get; set; } = "primary";

        /// <summary>0-1 confidence score for this individual anchor.</summary>
        [JsonPropertyName("conf")]
        public float Confidence { get; set; } = 1.0f;
    }

    /// <summary>
    /// A calibration pair: a screen on local ↔ a screen on remote.
    /// </summary>
    public sealed class CalibrationPair
    {
        /// <summary>
        /// Screen indices on each device. The comment on the profile's Pairs explains how pairs are
        /// keyed.
        /// </summary>
        [JsonPropertyName("localScr")]   public int LocalScreenIndex  { get; set; }
        [JsonPropertyName("remoteScr")]  public int RemoteScreenIndex { get; set; }

        /// <summary>How the two screens are juxtaposed.</summary>
        [JsonPropertyName("localEdge")]  public string LocalEdge  { get; set; } = "Right";
        /// <summary>
        /// The default pairing of local "Right" with remote "Left" places the remote screen to the
        /// right of the local one.
        /// </summary>
        [JsonPropertyName("remoteEdge")] public string RemoteEdge { get; set; } = "Left";

        /// <summary>
        /// Normalised offset along the shared edge. It stays 0 unless calibration sets it.
        /// </summary>
        [JsonPropertyName("offsetNorm")] public float OffsetNorm { get; set; }

        /// <summary>
        /// The default of 1.0 means the two screens use the same scale.
        /// </summary>
        [JsonPropertyName("scaleRatio")] public float ScaleRatio { get; set; } = 1.0f;

        /// <summary>
        /// Null means no affine transform has been computed. The array's length and layout are not
        /// fixed here.
        /// </summary>
        [JsonPropertyName("affineMatrix")] public float[]? AffineMatrix { get; set; }

        /// <summary>Reference anchor points.</summary>
        [JsonPropertyName("anchors")]
        public List<CalibrationAnchor> AnchorPoints { get; set; } = new();

        /// <summary>How the calibration was produced.</summary>
        [JsonPropertyName("method")] public string CalibrationMethod { get; set; } = "quick";

        /// <summary>Whether this pair is active.</summary>
        [JsonPropertyName("active")] public bool IsActive { get; set; } = true;

        /// <summary>epoch-ms of last successful calibration.</summary>
        [JsonPropertyName("calibratedAt")] public long CalibratedAt { get; set; }

        /// <summary>0-1 overall calibration quality.</summary>
        [JsonPropertyName("quality")] public float CalibrationQuality { get; set; }

        /// <summary>snap of remote screen resolution at calibration time, e.g. "2560×1440".</summary>
        [JsonPropertyName("remoteResSnap")] public string RemoteResSnapshot { get; set; } = "";

        /// <summary>Optional remote device TTID for disambiguation.</summary>
        [JsonPropertyName("remoteTtid")] public string RemoteTtid { get; set; } = "";

        /// <summary>Optional remote device alias.</summary>
        [JsonPropertyName("remoteAlias")] public string RemoteAlias { get; set; } = "";
    }

    /// <summary>
    /// Per-device calibration profile.
    /// </summary>
    public sealed class CalibrationProfile
    {
        /// <summary>
        /// The format version is a string, "1.0" by default. It is stored but not checked here.
        /// </summary>
        [JsonPropertyName("version")]  public string Version  { get; set; } = "1.0";

        /// <summary>The TTID that owns this profile.</summary>
        [JsonPropertyName("localTtid")] public string LocalTtid { get; set; } = "";

        [JsonPropertyName("createdAt")]  public long CreatedAt  { get; set; }
        [JsonPropertyName("updatedAt")]  public long UpdatedAt  { get; set; }

        /// <summary>
        /// Keyed by a string the caller chooses. The empty default means a fresh profile holds no
        /// pairs, and no pair has to be present.
        /// </summary>
        [JsonPropertyName("pairs")]
        public Dictionary<string, CalibrationPair> Pairs { get; set; } = new();
    }

    /// <summary>
    /// Lightweight read model of a calibration.
    /// </summary>
    public sealed class CalibrationSummary
    {
        /// <summary>
        /// Init-only fields, so a summary cannot be changed after it is built.
        /// </summary>
        public string  RemoteTtid          { get; init; } = "";
        public string  RemoteAlias         { get; init; } = "";
        public float   Quality             { get; init; }
        public bool    IsActive            { get; init; }
        public string  Method              { get; init; } = "";
        public string  LocalEdge           { get; init; } = "";
        public string  RemoteEdge          { get; init; } = "";
        /// <summary>
        /// Holds only the number of anchors, not the anchors themselves.
        /// </summary>
        public int     AnchorCount         { get; init; }
        public long    CalibratedAt        { get; init; }
    }
}
