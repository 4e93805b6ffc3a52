/*
 * Immutable positional records that carry settings, invitation and share-link data, with no
 * behaviour of their own.
 */
using System.Text.Json;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Semantic, Translation and Knowledge default to null, so a page can be built without them.
/// </summary>
public record SystemSettingsPage(
    BackupSettings Backup,
    MailSettings Mail,
    IReadOnlyList<string> Engines,
    string LastBackup,
    string LastBackupResult,
    string MailTestResult,
    SemanticSettings? Semantic = null,
    TranslationSettings? Translation = null,
    IReadOnlyList<AiKnowledgeModel>? Knowledge = null);

/// <summary>
/// MaxCandidates stays null when no value is given.
/// </summary>
public record SystemSettingsInput(
    BackupSettings Backup,
    MailSettings Mail,
    TranslationSettings? Translation = null,
    int? MaxCandidates = null);

public record InvitationRequest(string Role, int Days);

public record ShareRequest(int Days);

public record InvitationItem(
    long Id,
    string Role,
    DateTime Created,
    DateTime Expires,
    string CreatedBy);

/// <summary>
/// Token is null unless a caller passes one.
/// </summary>
public record LinkCreated(string Code, string? Token = null);

public record InvitationInfo(bool Valid, string TenantName, string Role, bool SignedIn);
