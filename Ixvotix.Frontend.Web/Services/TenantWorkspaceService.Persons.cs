/*
 * Returns one page of a tenant's persons for the given principal, with an optional search on name
 * or display name, and attaches avatars to the page. It checks access first, then counts matches
 * and unnamed persons, then loads and sorts the page.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<CatalogPage<PersonItem>> PersonsAsync(ClaimsPrincipal principal, long tenant, ListQuery query,
        CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessForAsync(db, principal, tenant, ct);
        // When the principal has no access to the tenant, callers get null rather than an
        // exception.
        if (access is null)
            return null!;

        var (skip, take, search) = Paging(query);
        var persons = db.Person.AsNoTracking().Where(x => x.IdTenant == tenant);
        // The search narrows only matches, so the unnamed count below covers every person in the
        // tenant.
        var matches = persons;
        if (search is not null)
            matches = persons.WhereIgnoreCase(db.Provider, x =>
                    (x.Name != null && x.Name.Contains(search)) ||
                    (x.DisplayName != null && x.DisplayName.Contains(search)));
        var total = await matches.CountAsync(ct);
        var unspecifiedCount = await persons.CountAsync(x => x.Name == null || x.Name.Trim() == "", ct);
        var page = await matches
            .OrderBy(x => x.Name == null || x.Name.Trim() == "" ? 0 : 1)
            .ThenBy(x => x.DisplayName ?? x.Name)
            .ThenBy(x => x.Id)
            .Skip(skip).Take(take)
            .Select(x => new PersonItem(x.Id, x.Name, x.DisplayName, x.PersonMediaItem.Count, null))
            .ToListAsync(ct);
        // Avatars are looked up only for ids on this page, and items without one keep a null
        // avatar.
        var avatars = await AvatarsAsync(db, tenant, page.Select(x => x.Id).ToArray(), ct);
        page = page.Select(x => x with { Avatar = avatars.TryGetValue(x.Id, out var avatar) ? avatar : null }).ToList();

        return new CatalogPage<PersonItem>(access.Value.Item2.Create, CanDelete(access.Value.Item2), total, page, unspecifiedCount);
    }
}
