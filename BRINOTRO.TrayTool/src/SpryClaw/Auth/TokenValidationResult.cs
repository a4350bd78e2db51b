namespace BRINOTRO.TrayTool.SpryClaw.Auth;

/// <summary>
/// Valid is the zero value, so an unset result reads as Valid.
/// </summary>
public enum TokenValidationResult { Valid, NotFound, Expired, Corrupted }
