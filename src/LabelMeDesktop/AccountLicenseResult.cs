/*
 * Result records for a login or licence check, with the licence expiry when one is active.
 */
namespace FenviTro.Licensing;

public sealed record AccountLicenseSession(DateTime? ExpiresAt);

public sealed record AccountLicenseResult(
    bool Authenticated,
    bool LicenseActive,
    string Message,
    AccountLicenseSession? Session = null);
