using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using static Ixvotix.Frontend.Shared.Services.TenantRights;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<PerformanceSummary?> PerformanceAsync(long tenant, IxvotixDbContext db, CancellationToken ct)
    {
        var current = await db.ExecutionRequest.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.ExecutionType == "PerformanceAdjustment" && (x.Status == "NEU" || x.Status == "RestartRequested" || x.Status == "STARTED" && x.Execution.Any(run => run.Id == x.IdExecution && run.EndTime == null && run.RecoveryState == "Processing")))
            .OrderByDescending(x => x.Id).Select(x => new { x.Id, x.Status }).FirstOrDefaultAsync(ct);
        var id = await db.PerformanceResult.AsNoTracking().Where(x => x.IdTenant == tenant).OrderByDescending(x => x.CreationDate).ThenByDescending(x => x.Id).FirstOrDefaultAsync(ct);
        if (id is null && current is null) return null;
        var engine = id?.IdExecutionEngine is { } engineId ? await db.ExecutionEngine.AsNoTracking().Where(x => x.Id == engineId).Select(x => new { x.Name, x.Hardware }).FirstOrDefaultAsync(ct) : null;
        var currentHardware = Hardware(engine?.Hardware);
        var trials = id is null ? [] : await db.PerformanceTrial.AsNoTracking().Where(x => x.IdTenant == tenant && x.IdExecution == id.IdExecution).OrderBy(x => x.Number).ToListAsync(ct);
        var previousHardware = id is null ? null : Hardware(id.Hardware);
        return new(id?.CreationDate, id?.Profile, previousHardware, Settings(id?.PreviousSettings), Settings(id?.Settings), id?.SecondsPerImageBefore, id?.SecondsPerImage, id?.Recall, id?.Applied ?? false, previousHardware is not null && currentHardware is not null && Changed(previousHardware, currentHardware), currentHardware, trials.Select(x => new PerformanceTrialInfo(x.Number, x.Phase, Settings(x.Settings), x.SecondsPerImage, x.CpuAverage, x.MemoryPeak, x.Recall, x.Status, x.Reason)).ToArray(), current is null ? null : current.Status == "STARTED" ? "Running" : "Queued", current?.Id, engine?.Name);
    }
    public async Task<CatalogPage<PersonItem>> PersonsAsync(long tenant, ListQuery query, ClaimsPrincipal principal, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        if (await TenantAccessAsync(tenant, principal, ct) is not { } scope) return new([], 1, PageSize, 0);
        var (_, access) = scope;
        var allowed = AllowedPersonIds(access);
        var readAll = access.IsSa || access.Is(Read) || access.Is(PersonRead);
        if (!readAll && allowed.Count == 0) return new([], 1, PageSize, 0);
        IQueryable<Person> people = db.Person.Where(person => readAll || allowed.Contains(person.Id)).Where(person => string.IsNullOrEmpty(query.Search) || person.Name.Contains(query.Search)).OrderBy(person => person.Name);
        var total = await people.CountAsync(ct);
        var rows = await people.Skip((Math.Max(1, query.Page) - 1) * PageSize).Take(PageSize).ToListAsync(ct);
        var avatars = await AvatarsAsync(tenant, db, principal, rows, ct);
        return new(rows.Select(person => new PersonItem(person.Id, person.Name, person.PictureGuid, person.Fullname, avatars.GetValueOrDefault(person.Id))).ToArray(), query.Page, PageSize, total);
    }
}
