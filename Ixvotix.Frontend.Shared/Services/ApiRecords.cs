/*
 * Immutable records carrying rule set editor data and a certificate listing page, with lists
 * exposed read-only.
 */
using System;
using System.Collections.Generic;

namespace Ixvotix.Frontend.Shared.Services;

#region Rulesets editor shapes

/// <summary>
/// OutputFolderId is nullable here, while the option lists give the choices for folders and tags.
/// </summary>
public record RuleSetEditorData(
    bool CanEdit,
    bool CanDelete,
    long? Id,
    string? Name,
    bool IsActive,
    long? OutputFolderId,
    IReadOnlyList<long> TagIds,
    string? Rules,
    IReadOnlyList<NamedOption> OutputFolders,
    IReadOnlyList<NamedOption> Tags,
    IReadOnlyList<string?> Persons,
    IReadOnlyList<string?> Events);

/// <summary>
/// Unlike the editor data, OutputFolderId is required, so a folder must be chosen before building
/// this input.
/// </summary>
public record RuleSetInput(
    string? Name,
    bool IsActive,
    long OutputFolderId,
    IReadOnlyList<long> TagIds,
    string? Rules);
#endregion

#region Certificates shapes

/// <summary>
/// Ports and served-certificate details are nullable and may be absent.
/// </summary>
public record CertificatesPage(
    IReadOnlyList<CertificateItem> Items,
    bool ManagedByProxy,
    int? HttpPort,
    int? HttpsPort,
    string? ServedSubject,
    DateTime? ServedNotAfter);
#endregion
