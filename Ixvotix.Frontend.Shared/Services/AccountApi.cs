namespace Ixvotix.Frontend.Shared.Services;

/// <summary>Tenant processing preferences.</summary>
public record TenantPreferences(
    int DetectionWidth,
    int DetectionHeight,
    bool OriginalSize,
    bool ExtractGps,
    bool NightlyMaintenance = true,
    bool Thumbnails = false,
    bool AiBackground = true,
    TimeOnly? AiFrom = null,
    TimeOnly? AiTo = null,
    string? TimeZone = null,
    bool SoundAnalysis = false,
    bool Transcription = false);

/// <summary>Two-factor status of the signed-in user.</summary>
public record TwoFactorStatus(
    bool Enabled,
    bool Required,
    bool SetupRequired,
    int RecoveryCodesLeft,
    DateTime? EnabledSince);

/// <summary>A fresh authenticator setup — secret + otpauth URI for the QR code.</summary>
public record TwoFactorSetup(string Secret, string Uri);

/// <summary>
/// The code string is not checked for format or length here.
/// </summary>
public record TwoFactorConfirm(string Code);
/// <summary>
/// RecoveryCodes defaults to null, not an empty list, so readers must handle null.
/// </summary>
public record TwoFactorCodes(string Code, IReadOnlyList<string>? RecoveryCodes = null);
/// <summary>
/// A record's generated ToString prints its members, so logging this instance writes out the
/// password.
/// </summary>
public record TwoFactorPassword(string Password);
/// <summary>The two-factor requirement toggles for admins.</summary>
public record TwoFactorPolicy(bool IxvotixAdmins, bool TenantAdmins);
