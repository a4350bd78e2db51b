using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Auth.Lfv;

namespace BRINOTRO.TrayTool.Auth
{
    /// <summary>激活接口响应体。</summary>
    public sealed record ActivateResponse(
        bool Success,
        string? LicenseToken,
        string? Edition,
        string? CharacterId,
        bool IsNewAccount,
        DeviceSlots? DeviceSlots,
        string? Code,
        string? Message,
        bool IsSoftWarning = false,
        LfvInitMaterials? LfvMaterials = null);
}
