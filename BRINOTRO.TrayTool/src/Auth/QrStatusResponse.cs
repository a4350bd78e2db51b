namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// POST /qr/status 响应体,headless 版轮询状态。
///
/// sell-site 扫码 → license_library 写入 / dte UI 调 verify_token syscall
/// → 返回此响应(含 license_token)。tray_tool 收到 found=true 且 status=verified
/// 后即视为 QR 验证通过,关闭 15 分钟定时器。
///
/// 状态语义(D1 §3.2):
///   pending      等待扫码
///   verified     已验证通过(此时 found=true, license_token 非空)
///   expired      超时未扫码(此时 found=false)
///   unknown      session_token 已不存在 / 异常
///
/// 不变量:
///   Found == true  ⇒ LicenseToken 非空(gateway 校验后强制 found 与 token 同存)
///   Found == false ⇒ LicenseToken 必为空字符串,Edition / CharacterId 必为空
/// </summary>
public sealed record QrStatusResponse(
    bool Found,
    string Status,
    string LicenseToken,
    string Edition,
    string CharacterId
);
