/*
 * Renames an existing person in one tenant after checking the input, the caller's create
 * permission and that no other person in the tenant has the same name, ignoring case; each outcome
 * is returned as a WorkspaceAction status.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<WorkspaceAction> SavePersonAsync(ClaimsPrincipal principal, long tenant, long id, PersonInput input, CancellationToken ct = default)
    {
        var name = input.Name?.Trim() ?? "";
        // A blank display name falls back to the trimmed name, so "  Ann " with no display name
        // stores "Ann" for both.
        var displayName = string.IsNullOrWhiteSpace(input.DisplayName) ? name : input.DisplayName.Trim();
        if (name.Length is 0 or > 50 || displayName.Length > 200)
            return new WorkspaceAction("Invalid");

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessForAsync(db, principal, tenant, ct);
        if (access is not (_, { Create: true }))
            return new WorkspaceAction("Forbidden");

        // Excluding the person's own id lets an unchanged name save without a NameExists result.
        if (await IxvotixText.WhereIgnoreCase(db.Person, db.Provider, x => x.IdTenant == tenant && x.Name == name && x.Id != id).AnyAsync(ct))
            return new WorkspaceAction("NameExists");

        // Filtering by tenant makes an id from another tenant come back as Invalid.
        var person = await db.Person.SingleOrDefaultAsync(x => x.Id == id && x.IdTenant == tenant, ct);
        if (person is null)
            return new WorkspaceAction("Invalid");

        person.Name = name;
        person.DisplayName = displayName;
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Saved", person.Id);
    }
}
