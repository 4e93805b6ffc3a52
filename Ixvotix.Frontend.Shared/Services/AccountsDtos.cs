/*
 * Immutable records carrying account, tenant-member and profile data; the optional trailing
 * parameters default to null or false.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record AccountsPage(
    AccountInfo Me,
    string TenantName,
    bool CanManageMembers,
    IReadOnlyList<TenantMember> Members,
    IReadOnlyList<AccountInfo> Accounts);

/// <summary>
/// When omitted, Email is null and TwoFactor is false, so callers may stop after Tenants.
/// </summary>
public record AccountInfo(
    long Id,
    string Username,
    string Firstname,
    string Lastname,
    bool IsIxvotixAdmin,
    int Tenants,
    string? Email = null,
    bool TwoFactor = false);

public record TenantMember(long UserId, string Username, string Name, string Role, bool IsIxvotixAdmin);

/// <summary>
/// Only Username and Role are required; the names and password default to null.
/// </summary>
public record MemberInput(string Username, string Role, string? Firstname = null, string? Lastname = null, string? Password = null);

public record AccountInput(
    string Username,
    string Firstname,
    string Lastname,
    string Password,
    bool IsIxvotixAdmin,
    string? Email = null);

public record ProfileInput(string Firstname, string Lastname, string Email);
