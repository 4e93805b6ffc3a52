/*
 * Immutable records that carry account setup state, login and token-refresh requests, tenant
 * choices and the aggregated dashboard snapshot.
 */
using System.Collections.Generic;

namespace Ixvotix.Frontend.Shared.Services;

public record SetupStatus(bool Required);

/// <summary>
/// TenantId defaults to null, so callers may pass only a result.
/// </summary>
public record SetupResponse(SetupResult Result, long? TenantId = null);

public record LoginRequest(string Username, string Password);

public record RefreshRequest(string RefreshToken);

public record TenantOption(long Id, string Name);

/// <summary>
/// SelectedTenant may be null; Role and AiTrends are trailing optional parameters defaulting to
/// null, so construction can omit them.
/// </summary>
public record DashboardData(
    string DisplayName,
    IReadOnlyList<TenantOption> Tenants,
    long? SelectedTenant,
    int MediaItems,
    int ActiveRuns,
    int PendingRequests,
    RegistrationCounts Registrations,
    IReadOnlyList<RecentRequest> RecentRequests,
    IReadOnlyList<RecentRun> RecentRuns,
    IReadOnlyList<UpcomingEvent> UpcomingEvents,
    IReadOnlyList<PersonFrequency> TopPeople,
    IReadOnlyList<SystemLogEntry> SystemLog,
    string? Role = null,
    AiTrendSummary? AiTrends = null);
