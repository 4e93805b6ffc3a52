/*
 * Builds one page of a tenant's rule-set listing: it opens a short-lived database context, checks
 * the caller's tenant access, counts the filtered rows, then fetches one ordered page and maps
 * each row into a catalog item with the caller's create and delete rights.
 */
using System.Security.Claims;

using Microsoft.EntityFrameworkCore;

using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services
{
    internal sealed partial class TenantWorkspaceService
    {
        /// <summary>
        /// Loads one page of the tenant's rule sets, optionally filtered by a
        /// case-insensitive name search. Returns <c>null</c> when the caller
        /// has no access to the tenant.
        /// </summary>
        public async Task<CatalogPage<RuleSetItem>?> RuleSetsAsync(ClaimsPrincipal principal, long tenant, ListQuery query, CancellationToken ct)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(ct);

            var access = await AccessForAsync(db, principal, tenant, ct);
            if (access is null)
            {
                return null;
            }

            var (skip, take, search) = Paging(query);

            var ruleSets = db.RuleSet.AsNoTracking().Where(x => x.IdTenant == tenant);
            if (search != null)
            {
                ruleSets = IxvotixText.WhereIgnoreCase(ruleSets, db.Provider, x => x.Name.Contains(search));
            }

            // Counted on the filtered query before paging, so the total covers every matching rule
            // set, not just this page.
            var total = await ruleSets.CountAsync(ct);

            // Ordering by Id gives Skip and Take a stable order, so consecutive pages neither
            // overlap nor drop rows; each row's tags are sorted by name.
            var rows = await ruleSets
                .OrderBy(x => x.Id)
                .Skip(skip)
                .Take(take)
                .Select(x => new
                {
                    x.Id,
                    x.Name,
                    x.IsActive,
                    x.IdBaseOutputFolder,
                    Folder = x.BaseOutputFolder.Name,
                    x.Rules,
                    Tags = x.RuleSetTag.OrderBy(t => t.Tag.Name).Select(t => t.Tag.Name).ToList(),
                })
                .ToListAsync(ct);

            var tenantAccess = access.Value.Access;
            // The rule count comes from parsing the stored rules text in memory after the query,
            // and is 0 when parsing returns null.
            return new CatalogPage<RuleSetItem>(
                tenantAccess.Create,
                CanDelete(tenantAccess),
                total,
                rows.Select(x => new RuleSetItem(
                    x.Id,
                    x.Name,
                    x.IsActive,
                    x.IdBaseOutputFolder,
                    x.Folder,
                    RuleFormat.Parse(x.Rules, out _)?.Count ?? 0,
                    x.Tags)).ToArray(),
                0);
        }
    }
}
