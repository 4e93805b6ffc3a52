/*
 * Validates and saves a tenant's event, adding a row when no id is given and otherwise updating
 * that tenant's existing row. Checks run in order: input limits, create permission,
 * case-insensitive name uniqueness, then overlap with the tenant's other events. Each failed check
 * returns a WorkspaceAction code instead of throwing.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<WorkspaceAction> SaveEventAsync(
        ClaimsPrincipal principal, long tenant, long? id, EventInput input, CancellationToken ct = default)
    {
        var name = input.Name?.Trim() ?? "";
        var displayName = string.IsNullOrWhiteSpace(input.DisplayName) ? name : input.DisplayName.Trim();
        // The trimmed name must be 1 to 50 characters, and End may equal Start.
        if (name.Length is > 50 or 0 || displayName.Length > 250 || input.End < input.Start)
            return new WorkspaceAction("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessForAsync(db, principal, tenant, ct);
        if (access is not { Item2.Create: true }) return new WorkspaceAction("Forbidden");
        // Using id ?? 0 keeps the row being edited from clashing with itself.
        if (await IxvotixText.WhereIgnoreCase(db.Event, db.Provider, x => x.IdTenant == tenant &&
                                         x.Name == name && x.Id != (id ?? 0)).AnyAsync(ct))
            return new WorkspaceAction("NameExists");
        // Only partial overlaps conflict, while nesting in either direction is allowed. With an
        // existing event from 10 to 14, an input from 12 to 16 conflicts, but 11 to 13 or 9 to 15
        // does not.
        if (await db.Event.AsNoTracking().Where(x => x.IdTenant == tenant &&
                x.Id != (id ?? 0) && x.StartTime < input.End && input.Start < x.EndTime &&
                !(x.StartTime <= input.Start && input.End <= x.EndTime) &&
                !(input.Start <= x.StartTime && x.EndTime <= input.End))
            .Select(x => (long?)x.Id).FirstOrDefaultAsync(ct) is { } conflict)
            return new WorkspaceAction("EventOverlap", conflict);
        var row = id is { } key
            ? await db.Event.SingleOrDefaultAsync(x => x.IdTenant == tenant && x.Id == key, ct)
            : new Event { IdTenant = tenant };
        // An id that doesn't belong to this tenant yields Invalid.
        if (row is null) return new WorkspaceAction("Invalid");
        (row.Name, row.DisplayName) = (name, displayName);
        (row.StartTime, row.EndTime) = (input.Start, input.End);
        if (id is null)
        {
            // The time zone is set only on creation, so updates keep the stored zone.
            row.TimeZone = ValidZone(input.TimeZone) ?? "Europe/Berlin";
            db.Event.Add(row);
        }
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Saved", row.Id);
    }
}
