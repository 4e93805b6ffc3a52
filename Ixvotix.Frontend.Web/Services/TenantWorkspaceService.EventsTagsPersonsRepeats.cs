/*
 * Reads and writes a tenant's events, tags and persons as paged lists, and works out capture-time
 * offsets for media items. Each public method opens its own context from the factory and resolves
 * the caller through AccessForAsync; with no access, list methods return an empty page and save
 * methods return "Forbidden". List methods filter, count the whole match set, then page it with
 * Skip and Take. Save methods check input before opening the database and report the outcome as a
 * WorkspaceAction code. Learning a person saves the person first so its Id can be written into
 * queued execution requests, and then triggers the engine.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Services;
using System.Numerics;
using System.Security.Claims;
using System.Text.Json;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{

    // The camera's clock and its GPS clock on one media item, in seconds.
    internal static async Task<MediaItemCaptureTime> CaptureTimeAsync(IxvotixDbContext db, long tenant, long picture, CancellationToken ct)
    {
        // Takes the current (History 0) correction for this picture, choosing the one whose
        // execution ran last by ExecutionDateTime.
        var row = await db.TimeCorrection.Join(db.Execution, t => t.IdExecution, x => x.Id,
            (t, x) => new { t, x.ExecutionDateTime, x.Utc })
            .Where(x => x.t.IdTenant == tenant && x.t.History == 0 && x.t.MediaItem == picture)
            .OrderByDescending(x => x.ExecutionDateTime).Select(x => new { x.t, x.Utc })
            .FirstOrDefaultAsync(ct);
        // With no correction, the offset difference is 0 and the GPS difference is absent.
        if (row is null) return new MediaItemCaptureTime(0, null);
        // The scan row is looked up by the correction's MediaItem, which is the same value as
        // picture.
        var info = await db.PictureScan.Where(x => x.IdTenant == tenant && x.Id == row.t.MediaItem).Select(x => new { x.TakenOffset, x.TakenUtc })
            .FirstOrDefaultAsync(ct);
        // If the scan or its TakenOffset is missing, the correction's own offset is subtracted
        // from itself, giving 0. Example: a correction offset of 02:00 and a TakenOffset of 01:00
        // give 3600. The GPS value exists only when both times are present: a correction Utc of
        // 10:00:30 and a TakenUtc of 10:00:00 give 30.
        return new MediaItemCaptureTime(
            (row.t.Offset - (info?.TakenOffset ?? row.t.Offset)).TotalSeconds,
            info?.TakenUtc is { } gps && row.t.Utc is { } utc ? (utc - gps).TotalSeconds : null);
    }

    /// <summary>
    /// Joins on tenant and item id and keeps items whose current correction belongs to the given
    /// execution. Sorting by make, model, serial and offset keeps each camera's items together.
    /// Null text becomes "" so callers can compare camera keys directly.
    /// </summary>
    private static async Task<List<CapturedMediaItem>> ExecutionMediaItemsAsync(IxvotixDbContext db, long tenant, long execution, CancellationToken ct) =>
        await db.TimeCorrection.Join(db.PictureScan, t => new { T = t.IdTenant, I = t.MediaItem }, p => new { T = p.IdTenant, I = p.Id },
            (t, p) => new { t.IdTenant, t.IdExecution, t.History, p.Id, p.Make, p.Model, p.Serial, p.Offset, p.TakenUtc, p.Source, p.Hash })
            .Where(x => x.IdTenant == tenant && x.IdExecution == execution && x.History == 0)
            .OrderBy(x => x.Make).ThenBy(x => x.Model).ThenBy(x => x.Serial).ThenBy(x => x.Offset)
            .Select(x => new CapturedMediaItem(x.Id, x.Make ?? "", x.Model ?? "", x.Serial ?? "", x.Offset, x.TakenUtc, x.Source ?? "", x.Hash))
            .ToListAsync(ct);

    /// <summary>
    /// The HashSet collapses repeated make/model/serial triples, so each camera is queried only
    /// once. An empty input list runs no query and returns an empty list.
    /// </summary>
    private static async Task<List<CapturedMediaItem>> AppMediaItemsAsync(IxvotixDbContext db, long tenant, List<CapturedMediaItem> pictures, CancellationToken ct)
    {
        var groups = new HashSet<(string, string, string)>(pictures.Select(x => (x.Make, x.Model, x.Serial)));
        var apps = new List<CapturedMediaItem>();
        // The query maps null columns to "" to match the "" defaults in CapturedMediaItem. A
        // camera with no make therefore matches rows stored with a null make. Only app-sourced
        // rows that have a GPS time and no offset are returned.
        foreach (var (make, model, serial) in groups)
            apps.AddRange(await db.PictureScan
                .Where(x => x.IdTenant == tenant && x.Source == "IxvotixApp" && x.Offset == null && x.TakenUtc != null
                    && (x.Make == null ? "" : x.Make) == make && (x.Model == null ? "" : x.Model) == model && (x.Serial == null ? "" : x.Serial) == serial)
                .Select(x => new CapturedMediaItem(x.Id, x.Make ?? "", x.Model ?? "", x.Serial ?? "", x.Offset, x.TakenUtc, x.Source ?? "", x.Hash))
                .ToListAsync(ct));
        return apps;
    }

    public async Task<CatalogPage<EventItem>> EventsAsync(ClaimsPrincipal principal, long tenant, ListQuery? query, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var context = await AccessForAsync(db, principal, tenant, ct);
        if (context is null) return new CatalogPage<EventItem>([], 0);
        var state = CatalogStateCode(query?.State) ?? 0;
        var (skip, take, search) = Paging(query);
        // Only negative Ids are handled as events here. State 2 lists child events, and the
        // comparison with 0 is false for a null parent. Any other state lists top-level events
        // only. Search matches the name, the parent id as text, or the id as text.
        var events = Ixvotix.Data.IxvotixText.WhereIgnoreCase(db.Event.Where(x => x.IdTenant == tenant && x.Id < 0 && (state == 2 ? 0 <= x.IdEventParent : x.IdEventParent == null)), db.Provider,
                x => search == null || x.Name != null && x.Name.Contains(search) || x.IdEventParent != null && x.IdEventParent.ToString()!.Contains(search) || x.Id.ToString().Contains(search))
            .Select(x => new { x.Id, x.IdEventParent, x.Name, x.Attention, x.CreationDate })
            .OrderBy(x => x.IdEventParent).ThenBy(x => x.Name).ThenByDescending(x => x.Id);
        // The count is taken before Skip and Take, so total covers every match and not just this
        // page.
        var total = await events.CountAsync(ct);
        var rows = await events.Skip(skip).Take(take).Select(x => new EventItem(x.Id, x.IdEventParent, x.Name ?? "", x.Attention, TenantWorkspaceService.UtcDate(x.CreationDate))).ToListAsync(ct);
        return new(rows, total);
    }

    public async Task<WorkspaceAction> SaveEventAsync(ClaimsPrincipal principal, long tenant, long? id, EventInput input, CancellationToken ct = default)
    {
        // The name must be 1 to 100 characters long.
        if (input.Name is not { Length: > 0 }) return new WorkspaceAction("Invalid");
        if (100 < input.Name.Length) return new WorkspaceAction("Invalid");
        // Only a direct self-parent is rejected; longer parent cycles are not checked here.
        if (id is not null && input.ParentId == id) return new WorkspaceAction("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        if ((await AccessForAsync(db, principal, tenant, ct)) is not { } context) return new WorkspaceAction("Forbidden");
        if (!context.Access.Write(0)) return new WorkspaceAction("Forbidden");
        Event? entity = null;
        if (id is null)
        {
            var now = DateTime.UtcNow;
            // New event ids count down from the smallest negative id: existing ids -1 and -4 give
            // -5, and a tenant with no events gets -1.
            entity = new Event
            {
                Id = (await db.Event.Where(x => x.IdTenant == tenant && x.Id < 0).Select(x => (long?)x.Id).MinAsync(ct) ?? 0) - 1,
                IdTenant = tenant,
                IdEventParent = input.ParentId,
                Name = input.Name,
                Attention = input.Attention,
                CreationDate = now,
                Status = "NEU"
            };
            db.Event.Add(entity);
        }
        else
        {
            // The x.Id < 0 filter means only events from the negative id range can be edited here.
            var found = await db.Event.FirstOrDefaultAsync(x => x.IdTenant == tenant && x.Id == id && x.Id < 0, ct);
            if (found is null) return new WorkspaceAction("NotFound");
            found.IdEventParent = input.ParentId;
            found.Name = input.Name;
            found.Attention = input.Attention;
        }
        await db.SaveChangesAsync(ct);
        // entity stays null on update, so a "Saved" result carries no id.
        return new WorkspaceAction(id is null ? "Created" : "Saved", entity?.Id);
    }

    public async Task<CatalogPage<TagItem>> TagsAsync(ClaimsPrincipal principal, long tenant, ListQuery? query, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var context = await AccessForAsync(db, principal, tenant, ct);
        if (context is null) return new CatalogPage<TagItem>([], 0);
        var state = CatalogStateCode(query?.State) ?? 0;
        var (skip, take, search) = Paging(query);
        // Only positive Ids are handled as tags. State 2 lists rows with Files == 1, and every
        // other state lists rows with Files == 0.
        var tags = Ixvotix.Data.IxvotixText.WhereIgnoreCase(db.Tag.Where(x => x.IdTenant == tenant && x.Id > 0 && (state == 2 ? x.Files == 1 : x.Files == 0)), db.Provider,
                x => search == null || x.Name != null && x.Name.Contains(search) || x.Id.ToString().Contains(search))
            .Select(x => new { x.Id, x.Name, x.Freigabe, x.Creation })
            .OrderBy(x => x.Name).ThenByDescending(x => x.Id);
        var total = await tags.CountAsync(ct);
        // A null Freigabe counts as not public.
        var rows = await tags.Skip(skip).Take(take).Select(x => new TagItem(x.Id, x.Name ?? "", x.Freigabe == true, TenantWorkspaceService.UtcDate(x.Creation))).ToListAsync(ct);
        return new(rows, total);
    }

    /// <summary>
    /// Tags are checked with Write(1), while events use Write(0).
    /// </summary>
    public async Task<WorkspaceAction> SaveTagAsync(ClaimsPrincipal principal, long tenant, long? id, TagInput input, CancellationToken ct = default)
    {
        if (input.Name is not { Length: > 0 }) return new WorkspaceAction("Invalid");
        if (100 < input.Name.Length) return new WorkspaceAction("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        if ((await AccessForAsync(db, principal, tenant, ct)) is not { } context) return new WorkspaceAction("Forbidden");
        if (!context.Access.Write(1)) return new WorkspaceAction("Forbidden");
        Tag? entity = null;
        if (id is null)
        {
            var now = DateTime.UtcNow;
            // New tag ids count up from the largest positive id: existing ids 3 and 7 give 8, and
            // a tenant with no tags gets 1. Files starts at 0, so a new tag shows in the default
            // list state. Owner is set to the calling user.
            entity = new Tag
            {
                Id = (await db.Tag.Where(x => x.IdTenant == tenant && x.Id > 0).Select(x => (long?)x.Id).MaxAsync(ct) ?? 0) + 1,
                IdTenant = tenant,
                Name = input.Name,
                Freigabe = input.Public,
                Creation = now,
                Owner = context.User,
                Files = 0
            };
            db.Tag.Add(entity);
        }
        else
        {
            var found = await db.Tag.FirstOrDefaultAsync(x => x.IdTenant == tenant && x.Id == id && x.Id > 0, ct);
            if (found is null) return new WorkspaceAction("NotFound");
            found.Name = input.Name;
            found.Freigabe = input.Public;
        }
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction(id is null ? "Created" : "Saved", entity?.Id);
    }

    public async Task<CatalogPage<PersonItem>> PersonsAsync(ClaimsPrincipal principal, long tenant, ListQuery? query, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var context = await AccessForAsync(db, principal, tenant, ct);
        if (context is null) return new CatalogPage<PersonItem>([], 0);
        var state = CatalogStateCode(query?.State) ?? 0;
        var (skip, take, search) = Paging(query);
        // State 1 lists positive-Id persons only. Any other state lists a person who has a
        // negative Id, a nonzero photo count, or a link in TagPerson with a positive Id.
        var persons = Ixvotix.Data.IxvotixText.WhereIgnoreCase(db.Person.Where(x => x.IdTenant == tenant
                && (state == 1 ? x.Id > 0 : x.Id < 0 || x.Photos != 0 || db.TagPerson.Any(t => t.IdTenant == tenant && t.IdPerson == x.Id && t.Id > 0))), db.Provider,
                x => search == null || x.Name != null && x.Name.Contains(search) || x.Id.ToString().Contains(search))
            .OrderBy(x => x.Name == null || x.Name == "" ? "ZZZZZZ" : x.Name)
            .Select(x => new { x.Id, x.Name, x.Photos, x.Attention, x.AktualisierungReferenz, x.Ignore, x.UserIgnorePhotos, x.New, x.CreationDate });
        var total = await persons.CountAsync(ct);
        var rows = await persons.Skip(skip).Take(take).Select(x => new PersonItem(x.Id, x.Name ?? "", x.Photos, x.Attention, x.UserIgnorePhotos, x.New, x.AktualisierungReferenz, TenantWorkspaceService.UtcDate(x.Ignore), TenantWorkspaceService.UtcDate(x.CreationDate))).ToListAsync(ct);
        return new(rows, total);
    }

    public async Task<WorkspaceAction> SavePersonAsync(ClaimsPrincipal principal, long tenant, long id, PersonInput input, CancellationToken ct = default)
    {
        // Only the upper length limit is checked, so unlike events and tags, an empty name is
        // accepted.
        if (100 < input.Name.Length) return new WorkspaceAction("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        if ((await AccessForAsync(db, principal, tenant, ct)) is not { } context) return new WorkspaceAction("Forbidden");
        if (!context.Access.Write(1)) return new WorkspaceAction("Forbidden");
        // The id may be positive or negative; any person of this tenant can be updated.
        var found = await db.Person.FirstOrDefaultAsync(x => x.IdTenant == tenant && x.Id == id, ct);
        if (found is null) return new WorkspaceAction("NotFound");
        found.Name = input.Name;
        found.Attention = input.Attention;
        found.AktualisierungReferenz = input.CalculateKey;
        found.New = input.LearnNew;
        found.UserIgnorePhotos = input.IgnorePhotos;
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Saved", id);
    }

    public async Task<WorkspaceAction> LearnPersonAsync(ClaimsPrincipal principal, long tenant, PersonLearn learn, CancellationToken ct = default)
    {
        if (100 < learn.Name.Length) return new("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // The access context is split into the user id and the access object. The user id later
        // becomes the owner and the requester of the queued work.
        if ((await AccessForAsync(db, principal, tenant, ct)) is not (var user, var access)) return new("Forbidden");
        if (!access.Write(1)) return new("Forbidden");
        // The name is checked after trimming, and any problem code is returned as the action
        // result. The length limit above was applied before trimming.
        if (await LearnProblemAsync(db, tenant, learn.Name.Trim(), ct) is { } problem) return new(problem);

        // One timestamp is shared by the person and all requests; TestQualityAdded is set three
        // days after creation.
        var now = DateTime.UtcNow;
        var person = new Person
        {
            IdTenant = tenant,
            Name = learn.Name.Trim(),
            Attention = learn.Attention,
            Deleted = false,
            Photos = 0,
            CreationDate = now,
            Owner = user,
            TestQualityAdded = now.AddDays(3),
            AktualisierungReferenz = learn.CalculateKey,
            New = learn.LearnNew,
            UserIgnorePhotos = learn.IgnorePhotos,
        };
        db.Person.Add(person);
        // Saving here fills in the person's Id, which the requests below serialize into their
        // parameters.
        await db.SaveChangesAsync(ct);

        // Exactly one TrainCreate request is queued for each learn call.
        var work = new ExecutionRequest { IdTenant = tenant, IdUser = user, ExecutionType = "TrainCreate", PlannedExecutionDate = now, CreationDate = now, Status = "NEU", ExecutionParameters = JsonSerializer.Serialize(new { PersonId = person.Id }, IxvotixJson.ComparisonCulture) };
        // When KeepSource is true, each source photo is linked to the new person directly, and no
        // move requests are created.
        var copies = learn.KeepSource
            ? learn.Sources.Select(photo => new PersonPicture { IdTenant = tenant, IdPerson = person.Id, IdPictureScan = photo.Id }).ToList()
            : [];
        // When KeepSource is false, each source gets a MoveFacePhoto request carrying the picture
        // id, person Id and face box instead of a link.
        var moves = !learn.KeepSource
            ? learn.Sources.Select(photo => new ExecutionRequest { IdTenant = tenant, IdUser = user, ExecutionType = "MoveFacePhoto", PlannedExecutionDate = now, CreationDate = now, Status = "NEU", ExecutionParameters = JsonSerializer.Serialize(new { PictureId = photo.Id, person.Id, photo.X, photo.Y, photo.W, photo.H }, IxvotixJson.ComparisonCulture) }).ToList()
            : [];
        // Every source gets a FaceMatch request whatever KeepSource is; with no sources, only the
        // TrainCreate request is queued.
        var naming = learn.Sources.Select(photo => new ExecutionRequest { IdTenant = tenant, IdUser = user, ExecutionType = "FaceMatch", PlannedExecutionDate = now, CreationDate = now, Status = "NEU", ExecutionParameters = JsonSerializer.Serialize(new { PictureId = photo.Id, person.Id, photo.X, photo.Y, photo.W, photo.H }, IxvotixJson.ComparisonCulture) }).ToList();
        db.PersonPicture.AddRange(copies);
        db.ExecutionRequest.Add(work);
        db.ExecutionRequest.AddRange(moves);
        db.ExecutionRequest.AddRange(naming);
        // This second save assigns the request Ids that the engine triggers need.
        await db.SaveChangesAsync(ct);
        // Only the TrainCreate request and the move requests are triggered here. FaceMatch
        // requests are stored but not triggered by this method. The result carries the TrainCreate
        // request's Id, not the person's.
        await engineConnection.TriggerAsync(tenant, work.Id);
        foreach (var move in moves) await engineConnection.TriggerAsync(tenant, move.Id);
        return new WorkspaceAction("Saved", work.Id);
    }
}
