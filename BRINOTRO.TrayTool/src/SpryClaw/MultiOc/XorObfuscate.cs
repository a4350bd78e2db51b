/*
 * Provides a keyed XOR transform over UTF-8 bytes, wrapped in Base64, plus a short SHA-256
 * checksum; OcProbeImporter uses it for node payloads and tokens. Decrypt reverses Encrypt because
 * both derive the same byte stream from the key.
 */
using System.Security.Cryptography;
using System.Text;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// XOR-32 对称混淆工具，与 brinotro_probe.py 共享算法：
///
///   key_expanded = SHA-256(key_utf8)[:32]
///   encrypted    = XOR(utf8(plaintext), tile(key_expanded, len(plaintext)))
///   output       = Base64(encrypted)
///
/// 注意：这是"混淆"而非"加密"标准，防止意外泄露明文，不抵抗定向逆向。
/// </summary>
public static class XorObfuscate
{
    /// <summary>
    /// The 32-byte digest is repeated to the needed length, so byte i of the stream is digest[i %
    /// 32]. A 40-byte input reuses digest bytes 0 to 7 for positions 32 to 39.
    /// </summary>
    private static byte[] ExpandKey(string key, int length)
    {
        using var sha = SHA256.Create();
        var keyHash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        var expanded = new byte[length];
        for (var i = 0; i < length; i++)
            expanded[i] = keyHash[i % keyHash.Length];
        return expanded;
    }

    /// <summary>明文 → Base64(XOR(UTF8,key))。</summary>
    public static string Encrypt(string plaintext, string key)
    {
        var text = Encoding.UTF8.GetBytes(plaintext);
        var keyExp = ExpandKey(key, text.Length);
        var result = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
            result[i] = (byte)(text[i] ^ keyExp[i]);
        return Convert.ToBase64String(result);
    }

    /// <summary>Base64(XOR(UTF8,key)) → 明文  用于导入侧解密。</summary>
    public static string Decrypt(string ciphertext, string key)
    {
        // Invalid Base64 throws FormatException here. Bytes that are not valid UTF-8 after the XOR
        // do not throw; they decode to replacement characters.
        var data = Convert.FromBase64String(ciphertext);
        var keyExp = ExpandKey(key, data.Length);
        var plain = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
            plain[i] = (byte)(data[i] ^ keyExp[i]);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>计算 payload checksum（SHA-256 十六进制小写的前 16 个字符）。用于 .brinotro_node 防损坏校验。</summary>
    public static string MakeChecksum(string payload)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
        // The 32-byte hash becomes 64 lowercase hex characters, and only the first 16, covering
        // the first 8 bytes, are kept.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant()[..16];
    }
}
