/*
 * Holds one device fingerprint as per-dimension strings, their normalized form, a hash and a VM
 * flag, and scores stored dimension values against the current ones.
 */
using System;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Microsoft.Win32;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>
/// LFV 六维设备指纹计算结果
/// </summary>
public sealed record LfvFingerprintResult(
    string[] DimensionValues,
    string NormalizedString,
    byte[] FingerprintHash,
    bool IsVm)
{
    /// <summary>按维度加权计算相似度（[0.0, 1.0]）</summary>
    public double ComputeSimilarity(string[] storedDimensionValues)
    {
        // Arrays of different length score 0.0 instead of being partly compared.
        if (storedDimensionValues.Length != DimensionValues.Length)
            return 0.0;

        double sum = 0.0;
        for (int i = 0; i < DimensionValues.Length; i++)
        {
            // Each case-insensitive match adds that index's weight; for example, matches at
            // indices 0 and 2 give Weights[0] + Weights[2].
            if (string.Equals(DimensionValues[i], storedDimensionValues[i],
                    StringComparison.OrdinalIgnoreCase))
                sum += LfvDimensionWeights.Weights[i];
        }
        // Rounding to four places keeps scores stable for threshold comparisons.
        return Math.Round(sum, 4);
    }
}
