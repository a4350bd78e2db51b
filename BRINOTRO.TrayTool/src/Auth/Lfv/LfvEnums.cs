/*
 * Enumerations for the Lfv layer: the evaluated auth status, the device dimensions, the edition
 * and the key state.
 */
namespace BRINOTRO.TrayTool.Auth.Lfv;

// CdKeyVerifyStatus: built from CdKeyProvisionService.cs, which holds the members of both copies.

public enum LfvAuthStatus
{
    /// <summary>
    /// Unknown is the zero value, so an unset status reads as Unknown and not as NotEvaluated.
    /// </summary>
    Unknown = 0,
    LfvActive = 1,
    LfvWarning = 2,
    LfvExpired = 3,
    LfvDeviceDrift = 4,
    LfvDeviceMismatch = 5,
    LfvKeyMissing = 6,
    LfvRevoked = 7,
    LfvChainCorrupted = 8,
    Authorized = 9,
    BornActivated = 10,
    DeviceLimitExhausted = 11,
    DeviceMismatch = 12,
    EditionMismatch = 13,
    VmEnvironment = 14,
    LfvUnsigned = 15,
    NotEvaluated = 16,
}

public enum LfvDimension
{
    MachineGuid = 0,
    MotherboardSerial = 1,
    CpuId = 2,
    OsVersion = 3,
    Username = 4,
    DiskSerial = 5,
    NetworkMac = 6,
}

/// <summary>
/// Stored as a byte, with Unknown at 255, the top of the byte range.
/// </summary>
public enum LfvEdition : byte
{
    /// <summary>
    /// Promo is 0, so a default LfvEdition is Promo and not Unknown.
    /// </summary>
    Promo = 0,
    Standard = 1,
    Pro = 2,
    Enterprise = 3,
    Unknown = 255,
}

public enum LfvKeyState
{
    Present = 0,
    Missing = 1,
    Revoked = 2,
    Corrupted = 3,
}

// LfvLogLevel: built from LfvModels.cs (same members).
