using System;

namespace Ixvotix.Data.Models;

// Role of a user inside one tenant (project). Values: TenantAdmin, IxvotixUser, Viewer.
public partial class TenantRole
{
    public const string TenantAdmin = "TenantAdmin";
    public const string IxvotixUser = "IxvotixUser";
    public const string Viewer = "Viewer";

    public long Id { get; set; }

    public long IdUser { get; set; }

    public long IdTenant { get; set; }

    /// <summary>
    /// Compare with the constants above instead of literals, so the role names stay in one place.
    /// </summary>
    public string Role { get; set; } = null!;

    public DateTime CreationDate { get; set; }

    public virtual User? IdUserNavigation { get; set; } = null!;

    public virtual Tenant? IdTenantNavigation { get; set; } = null!;
}
