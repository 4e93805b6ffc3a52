/*
 * Saves a tenant's tag after checking its fields, the caller's create access and that the name is
 * not already taken, and builds the workspace selection of readable tenants with the user's role
 * in the chosen one. Each method opens its own database context and disposes it on return.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Access-resolved data behind the workspace: which tenants the signed-in user
/// can read, their role in the selected one, and the tags kept per tenant.
/// </summary>
internal sealed partial class TenantWorkspaceService
{
    public async Task<WorkspaceAction> SaveTagAsync(ClaimsPrincipal principal, long tenant, long? id, TagInput input,
        CancellationToken ct = default)
    {
        var name = input.Name?.Trim() ?? "";
        var description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim();

        // The trimmed name must have 1 to 100 characters and the description at most 2000. A null
        // description passes because the comparison is false. A missing colour is matched as an
        // empty string.
        if (name.Length is > 100 or 0 || description?.Length > 2000
            || !ColorPattern.IsMatch(input.Color ?? ""))
            return new WorkspaceAction("Invalid");

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);

        if (await AccessForAsync(db, principal, tenant, ct) is not (_, { Create: true }))
            return new WorkspaceAction("Forbidden");

        // Excluding the edited tag's own id lets an update keep its name; a new tag compares
        // against 0.
        var clash = await db.Tag.WhereIgnoreCase(db.Provider, x => x.IdTenant == tenant && x.Name == name
            && x.Id != (id ?? 0)).AnyAsync(ct);
        if (clash)
            return new WorkspaceAction("NameExists");

        var tag = id is { } key
            ? await db.Tag.SingleOrDefaultAsync(x => x.IdTenant == tenant && x.Id == key, ct)
            : new Tag { IdTenant = tenant };
        // An id from another tenant loads as null and returns Invalid, not Forbidden.
        if (tag is null)
            return new WorkspaceAction("Invalid");

        tag.Name = name;
        tag.Description = description;
        tag.Color = input.Color.ToLowerInvariant();
        // Only a new tag needs Add, because a loaded tag is already tracked.
        if (id is null) db.Tag.Add(tag);
        await db.SaveChangesAsync(ct);

        return new WorkspaceAction("Saved", tag.Id);
    }

    public async Task<WorkspaceSelection?> SelectionAsync(ClaimsPrincipal principal, long? selected,
        CancellationToken ct = default)
    {
        var sub = await UserAsync(principal, ct);
        if (sub is null) return null;
        var userId = sub.Value;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);

        var roles = await AccountRoles.LoadAsync(db, userId, ct);
        var tenants = await ReadableTenants(db, roles, ct);
        // An unknown or null selection falls back to the first readable tenant. With none
        // readable, the selected id and role are null.
        var selectedTenant = tenants.FirstOrDefault(b => b.Id == selected) ?? tenants.FirstOrDefault();

        return new WorkspaceSelection(tenants, selectedTenant?.Id,
            roles.IsIxvotixAdmin, selectedTenant is { } b ? roles.RoleIn(b.Id) : null,
            roles.IsIxvotixAdmin,
            IxvotixVersion.Current,
            roles.TwoFactorSetupRequired);
    }
}
