using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.TTNet.Diagnostics;

namespace BRINOTRO.TrayTool.TTNet.Sync
{
    // ══════════════════════════════════════════════════════════════════════════
    // CalibrationProtocol.cs
    // Wire-level message handling for calibration P2P protocol (msgType 120–125).
    // ══════════════════════════════════════════════════════════════════════════

    // ── Payloads ──────────────────────────────────────────────────────────────

    internal sealed class CalibrationSessionStartPayload
    {
        /// <summary>
        /// Each payload carries its own msgType constant (120–125). A receiver tells them apart by
        /// this field, so these defaults must stay unique.
        /// </summary>
        [JsonPropertyName("msgType")]    public int MsgType        { get; set; } = TTScreenCalibrationService.MsgSessionStart;
        [JsonPropertyName("sessionId")]  public string SessionId   { get; set; } = "";
        [JsonPropertyName("initiator")]  public string InitiatorTtid { get; set; } = "";
        [JsonPropertyName("snapJson")]   public string SnapJson    { get; set; } = "";
        /// <summary>
        /// Defaults are "quick" mode with 2 anchors. FitAffineMatrix needs at least 3 anchors, so
        /// the affine path is not reached with these defaults.
        /// </summary>
        [JsonPropertyName("mode")]       public string Mode        { get; set; } = "quick";
        [JsonPropertyName("anchors")]    public int AnchorCount    { get; set; } = 2;
    }

    internal sealed class CalibrationSessionAckPayload
    {
        [JsonPropertyName("msgType")]    public int MsgType       { get; set; } = TTScreenCalibrationService.MsgSessionAck;
        [JsonPropertyName("sessionId")]  public string SessionId  { get; set; } = "";
        [JsonPropertyName("accepted")]   public bool Accepted     { get; set; }
        [JsonPropertyName("snapJson")]   public string SnapJson   { get; set; } = "";
        [JsonPropertyName("reason")]     public string Reason     { get; set; } = "";
    }

    internal sealed class CalibrationAnchorCollectPayload
    {
        [JsonPropertyName("msgType")]    public int MsgType          { get; set; } = TTScreenCalibrationService.MsgAnchorCollect;
        [JsonPropertyName("sessionId")]  public string SessionId     { get; set; } = "";
        [JsonPropertyName("idx")]        public int AnchorIndex      { get; set; }
        [JsonPropertyName("total")]      public int TotalAnchors     { get; set; }
        [JsonPropertyName("lx")]         public float HighlightNormX { get; set; }
        [JsonPropertyName("ly")]         public float HighlightNormY { get; set; }
        [JsonPropertyName("label")]      public string Label         { get; set; } = "";
        [JsonPropertyName("scrIdx")]     public int ScreenIndex      { get; set; }
    }

    internal sealed class CalibrationAnchorReportPayload
    {
        [JsonPropertyName("msgType")]    public int MsgType       { get; set; } = TTScreenCalibrationService.MsgAnchorReport;
        [JsonPropertyName("sessionId")]  public string SessionId  { get; set; } = "";
        [JsonPropertyName("idx")]        public int AnchorIndex   { get; set; }
        [JsonPropertyName("rx")]         public float ClickedNormX { get; set; }
        [JsonPropertyName("ry")]         public float ClickedNormY { get; set; }
        /// <summary>
        /// Confidence defaults to full (1.0) when the sender omits it.
        /// </summary>
        [JsonPropertyName("conf")]       public float Confidence  { get; set; } = 1.0f;
        [JsonPropertyName("scrIdx")]     public int ScreenIndex   { get; set; }
    }

    internal sealed class CalibrationDataSyncPayload
    {
        [JsonPropertyName("msgType")]  public int MsgType    { get; set; } = TTScreenCalibrationService.MsgDataSync;
        [JsonPropertyName("pairJson")] public string PairJson { get; set; } = "";
    }

    internal sealed class CalibrationDataQueryPayload
    {
        [JsonPropertyName("msgType")]     public int MsgType       { get; set; } = TTScreenCalibrationService.MsgDataQuery;
        [JsonPropertyName("requester")]   public string RequesterTtid { get; set; } = "";
    }

    // ── State changed event args ──────────────────────────────────────────────

    /// <summary>Raised when a remote agent's calibration state changes.</summary>
    public sealed class CalibrationStateChangedEventArgs : EventArgs
    {
        public string          RemoteTtid { get; init; } = "";
        public CalibrationState OldState  { get; init; }
        public CalibrationState NewState  { get; init; }
        public string          Message    { get; init; } = "";
    }

    /// <summary>Fired when remote requests TrayTool to overlay-collect an anchor point.</summary>
    public sealed class AnchorCollectRequestEventArgs : EventArgs
    {
        public int   AnchorIndex       { get; init; }
        public int   TotalAnchors      { get; init; }
        public float HighlightNormX    { get; init; }
        public float HighlightNormY    { get; init; }
        public string Label            { get; init; } = "";
    }

    /// <summary>Fired when calibration completes successfully (or fails).</summary>
    public sealed class CalibrationCompletedEventArgs : EventArgs
    {
        public string RemoteTtid { get; init; } = "";
        public bool   Success    { get; init; }
        public float  Quality    { get; init; }
        public string Method     { get; init; } = "";
    }

    // ── CalibrationTestResult ──────────────────────────────────────────────────

    /// <summary>Result of a virtual cursor cross-machine test.</summary>
    public sealed record CalibrationVirtualTestResult(bool Success, string Detail);

    // ── CalibrationCoordMapper ────────────────────────────────────────────────

    /// <summary>
    /// Maps a normalized coordinate (normX, normY) on the local screen to
    /// a normalized coordinate on the remote screen using the stored CalibrationPair.
    ///
    /// Supports both edge-based (quick: none|top|bottom|left|right) and
    /// freeform (affine matrix 3-anchor) layouts.
    /// </summary>
    public static class CalibrationCoordMapper
    {
        /// <summary>
        /// Map local normalized (normX, normY) to remote normalized coordinates.
        /// </summary>
        public static (float remoteNormX, float remoteNormY, float remoteScale)
            Map(CalibrationPair pair, float normX, float normY)
        {
            // The returned scale is the pair's ratio unchanged. Only MapInverse reciprocates it.
            float scale = pair.ScaleRatio;

            // ── Affine matrix mapping (freeform anchor-based) ──
            var m = pair.AffineMatrix;
            // A matrix of any length other than 6 is ignored and the edge mapping is used instead.
            if (m != null && m.Length == 6)
            {
                // Affine: [a, b, tx, d, e, ty]
                float rx = m[0] * normX + m[1] * normY + m[2];
                float ry = m[3] * normX + m[4] * normY + m[5];
                // The result is clamped to [0..1], so points that map off the remote screen stick
                // to its border.
                return (Math.Clamp(rx, 0f, 1f), Math.Clamp(ry, 0f, 1f), scale);
            }

            // ── Edge-based linear mapping ───────────────────────────────
            // LocalEdge describes where the REMOTE screen is relative to local.
            // "Right" = remote is to the Right → remote left edge touches local right
            // Then remote X is pinned to the touching edge and local normY maps
            // linearly onto remote normY (normY * scale + OffsetNorm).

            float remoteX, remoteY;
            // Edge names are compared case-sensitively. Any value other than "Right" or "Left",
            // including "none" or lowercase, falls to the top/bottom branch.
            bool isVertActually = pair.LocalEdge == "Right" || pair.LocalEdge == "Left";

            if (isVertActually)
            {
                // Remote is Left or Right of local → normY maps to remote normY
                remoteX = pair.LocalEdge == "Right" ? 0f : 1f;  // edge: remote at our Right → their Left edge
                // For example, with ScaleRatio 0.5 and OffsetNorm 0.25, local normY 0.6 maps to
                // remote 0.55, pinned at remote X 0.
                remoteY = normY * pair.ScaleRatio + pair.OffsetNorm;
            }
            else
            {
                // Remote is Top or Bottom of local → normX maps to remote normX
                remoteX = normX * pair.ScaleRatio + pair.OffsetNorm;
                // Only "Bottom" pins remote Y to 0. Every other non-vertical edge, including "Top"
                // or unset, pins it to 1.
                remoteY = pair.LocalEdge == "Bottom" ? 0f : 1f;  // their Top or Bottom edge
            }

            return (
                Math.Clamp(remoteX, 0f, 1f),
                Math.Clamp(remoteY, 0f, 1f),
                scale
            );
        }

        /// <summary>
        /// Inverse: map remote normalized coords back to local normalized coords.
        /// Used when remote machine sends us a position in their normalized space.
        /// </summary>
        public static (float localNormX, float localNormY, float localScale)
            MapInverse(CalibrationPair pair, float remoteNormX, float remoteNormY)
        {
            // A ratio at or below 0.0001 is treated as 1 so the division cannot blow up. The same
            // guard is used for the coordinate maths below.
            float scale = pair.ScaleRatio > 0.0001f ? 1f / pair.ScaleRatio : 1f;

            // ── Affine matrix inverse mapping ──
            var m = pair.AffineMatrix;
            if (m != null && m.Length == 6)
            {
                // Solve: remote = M * local  →  local = M^{-1} * remote
                // M = [[a,b,tx],[d,e,ty],[0,0,1]]
                // M^{-1} = (1/det) * [[e, -b, b*ty-e*tx], [-d, a, d*tx-a*ty], [0,0,det]]
                float det = m[0] * m[4] - m[1] * m[3];
                // A near-singular matrix skips the affine inverse and falls back to the edge
                // inverse, even though an affine matrix is present.
                if (Math.Abs(det) > 1e-6f)
                {
                    float invDet = 1f / det;
                    // This is the closed-form 2×2 inverse applied after subtracting the
                    // translation. For example, with M=[2,0,0.1, 0,2,0.1], remote (0.5,0.5) gives
                    // local (0.2,0.2).
                    float lx = (m[4] * (remoteNormX - m[2]) - m[1] * (remoteNormY - m[5])) * invDet;
                    float ly = (-m[3] * (remoteNormX - m[2]) + m[0] * (remoteNormY - m[5])) * invDet;
                    return (Math.Clamp(lx, 0f, 1f), Math.Clamp(ly, 0f, 1f), scale);
                }
            }

            // ── Edge-based inverse ──
            bool isVert = pair.LocalEdge == "Right" || pair.LocalEdge == "Left";

            if (isVert)
            {
                float localY = pair.ScaleRatio > 0.0001f
                    ? (remoteNormY - pair.OffsetNorm) / pair.ScaleRatio
                    : remoteNormY;
                // The pinned edge axis is passed through unchanged rather than inverted, because
                // the forward map discarded it.
                return (
                    Math.Clamp(remoteNormX, 0f, 1f),
                    Math.Clamp(localY, 0f, 1f),
                    scale
                );
            }
            else
            {
                float localX = pair.ScaleRatio > 0.0001f
                    ? (remoteNormX - pair.OffsetNorm) / pair.ScaleRatio
                    : remoteNormX;
                return (
                    Math.Clamp(localX, 0f, 1f),
                    Math.Clamp(remoteNormY, 0f, 1f),
                    scale
                );
            }
        }

        /// <summary>
        /// 3-point least-squares affine transform fit (for freeform 3-anchor calibration).
        /// Returns row-major 2×3 affine matrix [a, b, tx, d, e, ty] or null if degenerate.
        /// </summary>
        public static float[]? FitAffineMatrix(List<CalibrationAnchor> anchors)
        {
            // Fewer than 3 anchors cannot determine 3 unknowns per row. Three or more collinear
            // anchors are also rejected later by the pivot check.
            if (anchors.Count < 3) return null;

            // Solve two separate least-squares problems:
            //   remoteNormX = a*lx + b*ly + tx
            //   remoteNormY = d*lx + e*ly + ty

            double[]? ax = SolveRow(anchors, false);
            // X and Y are fitted independently with the same local inputs, so each row is its own
            // 3-unknown solve.
            double[]? ay = SolveRow(anchors, true);

            if (ax == null || ay == null) return null;

            return new float[] {
                (float)ax[0], (float)ax[1], (float)ax[2],
                (float)ay[0], (float)ay[1], (float)ay[2]
            };
        }

        private static double[]? SolveRow(List<CalibrationAnchor> anchors, bool getY)
        {
            // Build augmented matrix [A | b] where A = [lx ly 1] and b = target normX or normY
            var M = new double[3, 3]; // A^T * A
            var v = new double[3];    // A^T * b

            foreach (var a in anchors)
            {
                double lx = a.LocalNormX, ly = a.LocalNormY;
                double[] row = { lx, ly, 1.0 };
                double target = getY ? a.RemoteNormY : a.RemoteNormX;

                // This accumulates the normal equations AᵀA. The matrix is symmetric, and M[2,2]
                // ends up equal to the anchor count.
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        M[i, j] += row[i] * row[j];
                v[1] += row[1] * target;
                v[0] += row[0] * target;
                v[2] += row[2] * target;
            }

            return Solve3x3(M, v);
        }

        private static double[]? Solve3x3(double[,] a, double[] b)
        {
            // Gaussian elimination for 3x3 system Ax = b
            var aug = new double[3, 4];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) aug[i, j] = a[i, j];
                aug[i, 3] = b[i];
            }

            for (int col = 0; col < 3; col++)
            {
                // Partial pivot
                int pivot = col;
                for (int row = col + 1; row < 3; row++)
                    if (Math.Abs(aug[row, col]) > Math.Abs(aug[pivot, col]))
                        pivot = row;
                for (int j = 0; j <= 3; j++)
                    (aug[col, j], aug[pivot, j]) = (aug[pivot, j], aug[col, j]);

                double diag = aug[col, col];
                // A pivot near zero after partial pivoting means the anchors do not span the
                // plane, such as duplicates or points on one line, and the fit returns null.
                if (Math.Abs(diag) < 1e-12) return null; // degenerate

                // Each pivot row is normalized so the diagonal becomes 1, which leaves the
                // solution in column 3 without back-substitution.
                for (int j = col; j <= 3; j++) aug[col, j] /= diag;

                for (int row = 0; row < 3; row++)
                {
                    if (row == col) continue;
                    double factor = aug[row, col];
                    for (int j = col; j <= 3; j++)
                        aug[row, j] -= factor * aug[col, j];
                }
            }

            return new double[] { aug[0, 3], aug[1, 3], aug[2, 3] };
        }

        /// <summary>
        /// Compute mean reprojection error (L2 distance) between predicted and remote-based coords across anchors.
        /// Lower is better. Typical good quality: &lt;0.02 normalized.
        /// </summary>
        public static float ComputeReprojectionError(List<CalibrationAnchor> anchors, float[]? affineMatrix)
        {
            // An empty anchor list reports 1, the maximum-looking error, instead of dividing by
            // zero.
            if (anchors.Count == 0) return 1f;

            float totalErr = 0f;
            foreach (var a in anchors)
            {
                float predX, predY;
                if (affineMatrix != null && affineMatrix.Length == 6)
                {
                    float[] m = affineMatrix;
                    predX = m[0] * a.LocalNormX + m[1] * a.LocalNormY + m[2];
                    predY = m[3] * a.LocalNormX + m[4] * a.LocalNormY + m[5];
                }
                else
                {
                    // Without a valid matrix the prediction equals the target, so the error is
                    // always 0. This does not measure edge-mode quality.
                    predX = a.RemoteNormX;
                    predY = a.RemoteNormY;
                }

                float dx = predX - a.RemoteNormX, dy = predY - a.RemoteNormY;
                totalErr += MathF.Sqrt(dx * dx + dy * dy);
            }
            // This is the mean, not the RMS, of the per-anchor distances. For example, distances
            // 0.01 and 0.03 give 0.02.
            return totalErr / anchors.Count;
        }
    }
}
