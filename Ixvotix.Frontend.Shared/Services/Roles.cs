/*
 * Defines role name constants shared by authorization checks.
 */
namespace Ixvotix.Frontend.Shared.Services;

/// <summary>Shared names for authorization roles.</summary>
public static class Roles
{
    public const string IxvotixAdmin = "IxvotixAdmin";
    public const string TenantAdmin = "TenantAdmin";
    public const string IxvotixUser = "IxvotixUser";
    public const string Viewer = "Viewer";
    /// <summary>
    /// Lists every role except IxvotixAdmin.
    /// </summary>
    public static readonly IReadOnlyList<string> TenantRoles = [TenantAdmin, IxvotixUser, Viewer];
}
