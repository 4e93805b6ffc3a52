/*
 * Lists a tenant's people one page at a time, filtered by the caller's person rights and a name
 * search, with each row given its avatar.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using static Ixvotix.Frontend.Shared.Services.TenantRights;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<CatalogPage<PersonItem>> PersonsAsync(long tenant, ListQuery query, ClaimsPrincipal principal, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Without tenant access the caller gets an empty first page instead of an error.
        if (await TenantAccessAsync(tenant, principal, ct) is not { } scope) return new([], 1, PageSize, 0);
        var (_, access) = scope;
        var allowed = AllowedPersonIds(access);
        var readAll = access.IsSa || access.Is(Read) || access.Is(PersonRead);
        // Without a broad read right, only allowed person ids are visible, so an empty set leaves
        // nothing to show.
        if (!readAll && allowed.Count == 0) return new([], 1, PageSize, 0);
        IQueryable<Person> people = db.Person.Where(person => readAll || allowed.Contains(person.Id)).Where(person => string.IsNullOrEmpty(query.Search) || person.Name.Contains(query.Search)).OrderBy(person => person.Name);
        var total = await people.CountAsync(ct);
        // Page is clamped to at least 1, so page 3 skips two full pages.
        var rows = await people.Skip((Math.Max(1, query.Page) - 1) * PageSize).Take(PageSize).ToListAsync(ct);
        var avatars = await AvatarsAsync(tenant, db, principal, rows, ct);
        // People missing from the avatar map get the default value.
        return new(rows.Select(person => new PersonItem(person.Id, person.Name, person.PictureGuid, person.Fullname, avatars.GetValueOrDefault(person.Id))).ToArray(), query.Page, PageSize, total);
    }
}
