/*
 * License states, with NotActivated as the zero default.
 */
namespace BRINOTRO.TrayTool.Auth;

public enum LicenseStatus
{
    NotActivated = 0,
    Valid = 1,
    SoftWarning = 2,
    Frozen = 3,
    Checking = 4,
    Offline = 5,
}
