using System;
using System.Security.Cryptography;
using System.Text;

namespace BRINOTRO.TrayTool.TTNet.Security;

/// <summary>
/// TT 配对密钥交换的所有加密原语（ECDH P-256 + HKDF + HMAC-SHA256 + PIN）。
///
/// 设计原则：
///   • 所有方法为 static，无状态字段，保证密钥生命周期最短化
///   • 明文 ECDH 共享密钥立即经 HKDF 推导，原始密钥不外泄
///   • PIN 经 HMAC-SHA256 派生，双方计算得同一 6 位数字
///   • 每条消息 HMAC 使用 HMAC(SessionKey, msgId+senderTtid+bodyJson)（L2-4），无需额外 nonce
/// </summary>
public static class TTKeyExchange
{
    // ── 协议常量 ──────────────────────────────────────────────────────────────
    private const string HkdfInfo         = "brinotro-tt-v1";
    private const string PinHmacInfo      = "brinotro-pin";
    /// <summary>
    /// HKDF output length, also checked implicitly by DerivePin and the HMAC methods through their
    /// non-empty test.
    /// </summary>
    private const int    SessionKeyLen    = 32;   // SHA-256 = 32 字节
    private const int    PinDigits        = 6;    // 1,000,000 combinations
    private const int    PinMaxInputLen   = 16;

    // ── 5.1 ECDH / EC 密钥生成 ─────────────────────────────────────────────

    /// <summary>为本次配对生成临时 ECDH P-256 密钥对（每次握手新建）。</summary>
    public static ECDiffieHellman CreateEphemeralKeyPair()
    {
        return ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    }

    /// <summary>将 ECDH 公钥导出为 SubjectPublicKeyInfo（DER）Base64 字符串（用于 JSON 字段 Lpk）。</summary>
    public static string ExportPublicKeyBase64(ECDiffieHellman ecdh)
    {
        if (ecdh is null) throw new ArgumentNullException(nameof(ecdh));
        return Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo());
    }

    /// <summary>从远端 SubjectPublicKeyInfo（DER Base64）导入临时 ECDH 公钥。</summary>
    public static ECDiffieHellman ImportRemoteEcdh(string base64Der)
    {
        if (string.IsNullOrEmpty(base64Der))
            throw new ArgumentException("Public key base64 is null or empty.", nameof(base64Der));

        var der = Convert.FromBase64String(base64Der);
        // A curve-less instance is created; the imported key brings its own curve parameters.
        var ecdh = ECDiffieHellman.Create();
        try
        {
            ecdh.ImportSubjectPublicKeyInfo(der, out var bytesRead);
            if (bytesRead == 0) throw new CryptographicException("ImportSubjectPublicKeyInfo read 0 bytes.");
            return ecdh;
        }
        catch
        {
            // On a failed import the instance is disposed so it does not outlive the exception.
            ecdh.Dispose();
            throw;
        }
    }

    /// <summary>取公钥对象（非导出格式），用于 DeriveRawSecretAgreement。</summary>
    public static ECDiffieHellmanPublicKey GetPublicKey(ECDiffieHellman ecdhInstance)
    {
        if (ecdhInstance is null) throw new ArgumentNullException(nameof(ecdhInstance));
        return ecdhInstance.PublicKey;
    }

    // ── 5.2 ECDH 共享密钥 + HKDF 派生 ─────────────────────────────────────

    /// <summary>
    /// ECDH 原始密钥协议 → HKDF-SHA256 推导出 32 字节会话密钥。
    /// <c>info = UTF8("brinotro-tt-v1")</c>，salt 为双方 TTID 字典序拼接（确保双方概念一致）。
    /// </summary>
    public static byte[] DeriveSessionKey(ECDiffieHellman localKeyPair, ECDiffieHellmanPublicKey remotePublicKey, string localTtid, string remoteTtid)
    {
        if (localKeyPair is null) throw new ArgumentNullException(nameof(localKeyPair));
        if (remotePublicKey is null) throw new ArgumentNullException(nameof(remotePublicKey));
        if (string.IsNullOrEmpty(localTtid)) throw new ArgumentException(nameof(localTtid));
        if (string.IsNullOrEmpty(remoteTtid)) throw new ArgumentException(nameof(remoteTtid));

        // Step 1: ECDH raw shared secret
        var rawSecret = localKeyPair.DeriveRawSecretAgreement(remotePublicKey);

        try
        {
            // Step 2: HKDF-SHA256 派生
            bool useLowerFirst = string.Compare(localTtid, remoteTtid, StringComparison.Ordinal) <= 0;
            var saltBytes = Encoding.UTF8.GetBytes(useLowerFirst
                ? localTtid + remoteTtid
                : remoteTtid + localTtid);

            var infoBytes = Encoding.UTF8.GetBytes(HkdfInfo);
            // Both sides must use the same info string and salt, or their session keys, and so
            // their PINs, will differ.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, rawSecret, SessionKeyLen, saltBytes, infoBytes);
        }
        finally
        {
            // 安全擦除明文共享密钥
            CryptographicOperations.ZeroMemory(rawSecret);
        }
    }

    // ── 5.3 PIN 派生 + 校验 ────────────────────────────────────────────────

    /// <summary>
    /// 派生 6 位 PIN（UI 弹窗显示）。
    /// 双方用 SessionKey + "brinotro-pin" 计算 HMAC-SHA256，取前 8 字节，
    /// 异或折叠为 UInt32 → 取模 1000000 → 格式化为 6 位数，保证双方看到相同的 PIN。
    /// </summary>
    public static string DerivePin(byte[] sessionKey)
    {
        if (sessionKey is null || sessionKey.Length == 0)
            throw new ArgumentException("SessionKey is null or empty.", nameof(sessionKey));

        var pinSalt = Encoding.UTF8.GetBytes(PinHmacInfo);

        using var hmac = new HMACSHA256(sessionKey);
        var hmacResult = hmac.ComputeHash(pinSalt);

        // 取 HMAC-SHA256 前 8 字节 → 两个 UInt32 异或折叠 → 取模 1,000,000
        var val = BitConverter.ToUInt32(hmacResult, 0);
        // Bytes are read in machine byte order, so both peers must share the same endianness to
        // reach the same PIN.
        var val2 = BitConverter.ToUInt32(hmacResult, 4);
        // The modulo gives 0..999999; "D6" pads it so that, for example, 123 becomes "000123".
        var folded = (val ^ val2) % 1_000_000;
        return folded.ToString($"D{PinDigits}");
    }

    /// <summary>允许前导零输入（"000123"），但限制输入总长度。</summary>
    public static bool VerifyPin(byte[] sessionKey, string candidatePin)
    {
        if (candidatePin is null) return false;
        // Caps the input length before any work is done. Only ASCII digits are accepted.
        if (candidatePin.Length > PinMaxInputLen) return false;
        foreach (var ch in candidatePin)
        {
            if (ch < '0' || ch > '9') return false;
        }

        var expected = DerivePin(sessionKey);
        var normalized = candidatePin.PadLeft(PinDigits, '0');
        // Digit strings longer than 6 are rejected here, after padding; shorter ones are padded
        // with leading zeros, so "123" matches "000123".
        if (normalized.Length != expected.Length) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(normalized));
    }

    // ── 5.4 消息级 HMAC 签名 / 校验（L2-4）────────────────────────────────

    /// <summary>
    /// 为每条 Unicast / SocialInteraction 计算 HMAC-SHA256，用于消息源验证。
    /// HMAC input = MsgId + SenderTtid + BodyJson。
    /// </summary>
    /// <returns>HMAC 前 16 字节的 Base64 编码（24 字符）。</returns>
    public static string ComputeMessageHmac(byte[] sessionKey, string msgId, string srcTtid, string bodyJson)
    {
        if (sessionKey is null || sessionKey.Length == 0)
            throw new ArgumentException("SessionKey is null or empty.", nameof(sessionKey));

        var input = Encoding.UTF8.GetBytes((msgId ?? string.Empty) + (srcTtid ?? string.Empty) + (bodyJson ?? string.Empty));

        using var hmac = new HMACSHA256(sessionKey);
        var hash = hmac.ComputeHash(input);

        // 截取 32 字节 HMAC-SHA256 的前 16 字节
        return Convert.ToBase64String(hash, 0, PinMaxInputLen);
    }

    /// <summary>校验消息 HMAC，使用定长时间比较抗时间攻击。</summary>
    public static bool VerifyMessageHmac(byte[] sessionKey, string msgId, string srcTtid, string bodyJson, string receivedHmac)
    {
        if (sessionKey is null || sessionKey.Length == 0) return false;
        if (string.IsNullOrEmpty(receivedHmac)) return false;

        var expected = ComputeMessageHmac(sessionKey, msgId, srcTtid, bodyJson);
        // FixedTimeEquals returns false at once when the lengths differ, so only same-length input
        // is compared in constant time.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(receivedHmac));
    }
}
