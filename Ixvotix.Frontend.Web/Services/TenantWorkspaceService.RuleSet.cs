/*
 * Loads and saves a tenant's rule sets. Every call first opens its own context from the factory
 * and resolves the caller's tenant access; without access, loading gives null and saving gives
 * "Forbidden". Loading gathers the tenant's output folders, tags, person names and event names as
 * editor choices, plus the stored set if an id is given. Saving checks the name and the rule text
 * before touching the database, then checks that the output folder and tags belong to the tenant
 * and that the name is free. Only then does it write the set and bring its tag links in line with
 * the input.
 */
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
        // Item2 of the resolved tuple holds the permission flags used below.
        TenantAccess access = resolved.Item2;
        List<NamedOption> outputs = await dbContext.BaseOutputFolder.AsNoTracking().Where(x => x.IdConfig == tenant).OrderBy(x => x.Id)
            .Select(x => new NamedOption(x.Id, x.Name)).ToListAsync(ct);
        List<NamedOption> tags = await dbContext.Tag.AsNoTracking().Where(x => x.IdTenant == tenant).OrderBy(x => x.Name)
            .Select(x => new NamedOption(x.Id, x.Name)).ToListAsync(ct);
        List<string> persons = await dbContext.Person.AsNoTracking().Where(x => x.IdTenant == tenant && x.Name != null)
            .OrderBy(x => x.Name).Select(x => x.Name!).Distinct().ToListAsync(ct);
        List<string> events = await dbContext.Event.AsNoTracking().Where(x => x.IdTenant == tenant)
            .OrderBy(x => x.Name).Select(x => x.Name).Distinct().ToListAsync(ct);
        // A new set starts active, unnamed, with no tags and empty rules, and uses the first
        // folder by id, or null when the tenant has none.
        if (id is null)
        {
            return new RuleSetEditorData(access.Create, CanDelete(access), null, "", true, outputs.FirstOrDefault()?.Id,
                [], RuleFormat.Serialize([]), outputs, tags, persons, events);
        }
        long key = id.Value;
        var set = await dbContext.RuleSet.AsNoTracking().Where(x => x.IdTenant == tenant && x.Id == key)
            .Select(x => new { x.Id, x.Name, x.IsActive, x.IdBaseOutputFolder, x.Rules, Tags = x.RuleSetTag.Select(t => t.IdTag).ToList() })
            .SingleOrDefaultAsync(ct);
        // An id that is not in this tenant returns null, as a denied tenant does.
        return set is null ? null : new RuleSetEditorData(access.Create, CanDelete(access), set.Id, set.Name, set.IsActive,
            set.IdBaseOutputFolder, set.Tags, set.Rules, outputs, tags, persons, events);
    }

    public async Task<WorkspaceAction> SaveRuleSetAsync(ClaimsPrincipal? principal, long tenant, long? id, RuleSetInput input, CancellationToken ct = default)
    {
        string name = input.Name?.Trim() ?? "";
        // Duplicates are removed so the tag count check below can compare counts: input [3, 3, 5]
        // becomes [3, 5], and exactly 2 tenant tags must match.
        long[] tagIds = input.TagIds?.Distinct().ToArray() ?? [];
        if (name.Length is 0 or > 100)
        {
            return new WorkspaceAction("Invalid");
        }
        List<RuleDraft>? rules = RuleFormat.Parse(input.Rules ?? "", out string? problem);
        // A parse failure becomes one problem at index 0. Warnings alone do not block saving.
        IReadOnlyList<RuleProblem> problems = rules is null ? [new RuleProblem(0, null, problem ?? "JsonInvalid")] : RuleFormat.Validate(rules);
        if (rules is null || problems.Any(x => !x.Warning))
        {
            return new WorkspaceAction("Invalid", Problems: problems);
        }
        await using IxvotixDbContext dbContext = await dbContextFactory.CreateDbContextAsync(ct);
        // Editing an existing set also needs the Create flag.
        if (await AccessForAsync(dbContext, principal, tenant, ct) is not (_, { Create: true }))
        {
            return new WorkspaceAction("Forbidden");
        }
        if (!await dbContext.BaseOutputFolder.AnyAsync(x => x.IdConfig == tenant && x.Id == input.OutputFolderId, ct)
            || await dbContext.Tag.CountAsync(x => x.IdTenant == tenant && tagIds.Contains(x.Id), ct) != tagIds.Length)
        {
            return new WorkspaceAction("Invalid");
        }
        // Names are unique per tenant, ignoring case. The set being edited is excluded by its id;
        // a new set compares against id 0.
        if (await IxvotixText.WhereIgnoreCase(dbContext.RuleSet, dbContext.Provider, x => x.IdTenant == tenant && x.Name == name && x.Id != (id ?? 0)).AnyAsync(ct))
        {
            return new WorkspaceAction("NameExists");
        }
        RuleSet? entity = id is { } key
            ? await dbContext.RuleSet.Include(x => x.RuleSetTag).SingleOrDefaultAsync(x => x.IdTenant == tenant && x.Id == key, ct)
            : new RuleSet { IdTenant = tenant };
        if (entity is null)
        {
            return new WorkspaceAction("Invalid");
        }
        (entity.Name, entity.IsActive, entity.IdBaseOutputFolder, entity.Rules) = (name, input.IsActive, input.OutputFolderId, RuleFormat.Serialize(rules));
        // Links to deselected tags are removed, and only tags that are not yet linked get new
        // links.
        dbContext.RuleSetTag.RemoveRange(entity.RuleSetTag.Where(x => !tagIds.Contains(x.IdTag)));
        foreach (long tag in tagIds.Where(tag => entity.RuleSetTag.All(x => x.IdTag != tag)))
        {
            entity.RuleSetTag.Add(new RuleSetTag { IdTenant = tenant, IdTag = tag });
        }
        if (id is null)
        {
            dbContext.RuleSet.Add(entity);
        }
        await dbContext.SaveChangesAsync(ct);
        // For a new set, the id is read after saving, when the database has assigned it.
        return new WorkspaceAction("Saved", entity.Id);
    }

}
