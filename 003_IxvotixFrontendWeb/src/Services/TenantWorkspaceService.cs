using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Security.Claims;

namespace Ixvotix.Frontend.Web.Services;

// Loads the rule-set editor for one tenant. The requested tenant is checked against the signed-in
// user's access; every lookup repeats the tenant restriction.
internal sealed partial class TenantWorkspaceService
{
    public async Task<RuleSetEditorData?> RuleSetAsync(ClaimsPrincipal? principal, long tenant, long? id, CancellationToken ct = default)
    {
        await using IxvotixDbContext dbContext = await dbContextFactory.CreateDbContextAsync(ct);
        if (await AccessForAsync(dbContext, principal, tenant, ct) is not { } resolved)
        {
            return null;
        }
        TenantAccess access = resolved.Item2;
        List<NamedOption> outputs = await dbContext.BaseOutputFolder.AsNoTracking().Where(x => x.IdConfig == tenant).OrderBy(x => x.Id)
            .Select(x => new NamedOption(x.Id, x.Name)).ToListAsync(ct);
        List<NamedOption> tags = await dbContext.Tag.AsNoTracking().Where(x => x.IdTenant == tenant).OrderBy(x => x.Name)
            .Select(x => new NamedOption(x.Id, x.Name)).ToListAsync(ct);
        List<string> persons = await dbContext.Person.AsNoTracking().Where(x => x.IdTenant == tenant && x.Name != null)
            .OrderBy(x => x.Name).Select(x => x.Name!).Distinct().ToListAsync(ct);
        List<string> events = await dbContext.Event.AsNoTracking().Where(x => x.IdTenant == tenant)
            .OrderBy(x => x.Name).Select(x => x.Name).Distinct().ToListAsync(ct);
        if (id is null)
        {
            return new RuleSetEditorData(access.Create, CanDelete(access), null, "", true, outputs.FirstOrDefault()?.Id,
                [], RuleFormat.Serialize([]), outputs, tags, persons, events);
        }
        long key = id.Value;
        var set = await dbContext.RuleSet.AsNoTracking().Where(x => x.IdTenant == tenant && x.Id == key)
            .Select(x => new { x.Id, x.Name, x.IsActive, x.IdBaseOutputFolder, x.Rules, Tags = x.RuleSetTag.Select(t => t.IdTag).ToList() })
            .SingleOrDefaultAsync(ct);
        return set is null ? null : new RuleSetEditorData(access.Create, CanDelete(access), set.Id, set.Name, set.IsActive,
            set.IdBaseOutputFolder, set.Tags, set.Rules, outputs, tags, persons, events);
    }
}
