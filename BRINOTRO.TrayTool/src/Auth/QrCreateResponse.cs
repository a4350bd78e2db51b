namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// POST /qr/create 响应体。headless 版扫码验证（替代 WebView 登录流程）。
///
/// 字段:
///   SessionToken  32-byte base64url，sell-site 端做轮询凭据
///   ExpiresAt     RFC 3339，与 TrayTool 倒计时同步依据
///   TtlSec        默认 300 秒（v0.1.2 决策）
///   QrContent     扫码二维码渲染载荷:
///                   wechatqr:&lt;token&gt;:&lt;device_fingerprint_hash&gt;
///                 hash = SHA256(registration_id||machine_id||os_name||os_version)
///                 hex lower-case 64 chars
///
/// 反序列化规则:
///   - token 字符集严格 [A-Za-z0-9\-_]{16,128},超出即视为 malformed
///   - expires_at 缺失或格式非法 → gateway 转 malformed
///   - ttl_sec 必须 > 0
/// </summary>
public sealed record QrCreateResponse(
    string SessionToken,
    string ExpiresAt,
    int TtlSec,
    string QrContent
);
