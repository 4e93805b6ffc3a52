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
    // Tenant-scoped time correction: an ExecutionRequest carrying the camera's signature, handed to the Engine.
    public async Task<WorkspaceAction> StartTimeCorrectionAsync(
        ClaimsPrincipal principal, long tenant, long execution,
        TimeCorrectionInput input, string timeZone, CancellationToken ct = default)
    {
        if ((await UserAsync(principal, ct)) is not { } user)
            return new WorkspaceAction("Forbidden");
        if (Math.Abs((long)input.Correction) > 3660L * 24 * 60 * 60) // ±10 years bounds the applied offset
            return new WorkspaceAction("Invalid");
        if (ValidateLength(input.Make) == false) return new WorkspaceAction("Invalid");
        if (ValidateLength(input.Model) == false) return new WorkspaceAction("Invalid");
        if (ValidateLength(input.Serial) == false) return new WorkspaceAction("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user, ct);
        if (!access.Create) return new WorkspaceAction("Forbidden");
        if (!await db.Execution.AnyAsync(x => x.Id == execution && x.IdTenant == tenant && x.ExecutionType == "Work", ct))
            return new WorkspaceAction("NotFound");
        var rows = await ExecutionMediaItemsAsync(db, tenant, execution, ct);
        if (!rows.Any(x => Corrects(x, input)))
            return new WorkspaceAction("NoMediaItems");
        var now = DateTime.UtcNow;
        var entity = new ExecutionRequest
        {
            IdTenant = tenant, IdUser = user, ExecutionType = "TimeCorrection",
            PlannedExecutionDate = now, CreationDate = now, Status = "NEU",
            TimeZone = ValidZone(timeZone),
            ExecutionParameters = JsonSerializer.Serialize(new { ScanId = execution, Make = NullIfEmpty(input.Make), Model = NullIfEmpty(input.Model), Serial = NullIfEmpty(input.Serial), input.Correction })
        };
        db.ExecutionRequest.Add(entity);
        await db.SaveChangesAsync(ct);
        await engineConnection.TriggerAsync(tenant, entity.Id);
        return new WorkspaceAction("Saved", entity.Id);
    }

    // The camera's clock and its GPS clock on one media item, in seconds.
    internal static async Task<MediaItemCaptureTime> CaptureTimeAsync(IxvotixDbContext db, long tenant, long picture, CancellationToken ct)
    {
        var row = await db.TimeCorrection.Join(db.Execution, t => t.IdExecution, x => x.Id,
            (t, x) => new { t, x.ExecutionDateTime, x.Utc })
            .Where(x => x.t.IdTenant == tenant && x.t.History == 0 && x.t.MediaItem == picture)
            .OrderByDescending(x => x.ExecutionDateTime).Select(x => new { x.t, x.Utc })
            .FirstOrDefaultAsync(ct);
        if (row is null) return new MediaItemCaptureTime(0, null);
        var info = await db.PictureScan.Where(x => x.IdTenant == tenant && x.Id == row.t.MediaItem).Select(x => new { x.TakenOffset, x.TakenUtc })
            .FirstOrDefaultAsync(ct);
        return new MediaItemCaptureTime(
            (row.t.Offset - (info?.TakenOffset ?? row.t.Offset)).TotalSeconds,
            info?.TakenUtc is { } gps && row.t.Utc is { } utc ? (utc - gps).TotalSeconds : null);
    }

    internal static bool Corrects(CapturedMediaItem picture, TimeCorrectionInput input)
        => picture.Source != "IxvotixApp" && picture.Make == Null(input.Make) && picture.Model == Null(input.Model) && picture.Serial == Null(input.Serial);

    private static string? Null(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static async Task<List<CapturedMediaItem>> ExecutionMediaItemsAsync(IxvotixDbContext db, long tenant, long execution, CancellationToken ct) =>
        await db.TimeCorrection.Join(db.PictureScan, t => new { T = t.IdTenant, I = t.MediaItem }, p => new { T = p.IdTenant, I = p.Id },
            (t, p) => new { t.IdTenant, t.IdExecution, t.History, p.Id, p.Make, p.Model, p.Serial, p.Offset, p.TakenUtc, p.Source, p.Hash })
            .Where(x => x.IdTenant == tenant && x.IdExecution == execution && x.History == 0)
            .OrderBy(x => x.Make).ThenBy(x => x.Model).ThenBy(x => x.Serial).ThenBy(x => x.Offset)
            .Select(x => new CapturedMediaItem(x.Id, x.Make ?? "", x.Model ?? "", x.Serial ?? "", x.Offset, x.TakenUtc, x.Source ?? "", x.Hash))
            .ToListAsync(ct);

    private static async Task<List<CapturedMediaItem>> AppMediaItemsAsync(IxvotixDbContext db, long tenant, List<CapturedMediaItem> pictures, CancellationToken ct)
    {
        var groups = new HashSet<(string, string, string)>(pictures.Select(x => (x.Make, x.Model, x.Serial)));
        var apps = new List<CapturedMediaItem>();
        foreach (var (make, model, serial) in groups)
            apps.AddRange(await db.PictureScan
                .Where(x => x.IdTenant == tenant && x.Source == "IxvotixApp" && x.Offset == null && x.TakenUtc != null
                    && (x.Make == null ? "" : x.Make) == make && (x.Model == null ? "" : x.Model) == model && (x.Serial == null ? "" : x.Serial) == serial)
                .Select(x => new CapturedMediaItem(x.Id, x.Make ?? "", x.Model ?? "", x.Serial ?? "", x.Offset, x.TakenUtc, x.Source ?? "", x.Hash))
                .ToListAsync(ct));
        return apps;
    }

    internal static List<TimeSuggestion> Suggestions(IReadOnlyList<CapturedMediaItem> camera, IReadOnlyList<CapturedMediaItem> apps, SemanticIndex.Entry? vectors)
    {
        var suggestions = new List<TimeSuggestion>();
        var clock = camera.Where(x => x.Utc != null).Select(x => (x.Utc!.Value - x.CameraUtc!.Value).TotalSeconds).ToList();
        if (clock.Count > 0) suggestions.Add(new TimeSuggestion("Clock", (int)Math.Round(Median(clock)), clock.Count));
        var gps = camera.Where(x => x.Utc != null).Select(x => (x.Utc!.Value - x.CameraUtc!.Value).TotalSeconds).ToList();
        if (gps.Count > 0) suggestions.Add(new TimeSuggestion("Gps", (int)Math.Round(Median(gps)), gps.Count));
        var pairs = Pairs(camera, apps, vectors);
        if (pairs is not null) suggestions.Add(pairs);
        return suggestions;
    }

    // Pairs each camera capture with its most similar unused app upload; the longest run of pairs
    // whose offsets lie within PairSpread of each other gives the suggested offset.
    internal static TimeSuggestion? Pairs(IReadOnlyList<CapturedMediaItem> camera, IReadOnlyList<CapturedMediaItem> apps, SemanticIndex.Entry? vectors)
    {
        if (apps.Count == 0) return null;
        var positions = vectors is null ? new Dictionary<long, int>()
            : vectors.Ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        var used = new HashSet<long>();
        var recorded = new List<SuggestionPair>();
        foreach (var picture in camera.Where(x => x.CameraUtc is not null && x.Utc is not null).OrderBy(x => x.CameraUtc))
        {
            var pairs = apps.Where(x => x.Utc is not null && !used.Contains(x.Id));
            var best = pairs.Select(x => (picture: x, similarity: Similarity(picture, x, vectors, positions))).Where(x => x.similarity is not null)
                .OrderByDescending(x => x.similarity).FirstOrDefault();
            if (best.picture is not null)
            {
                used.Add(best.picture.Id);
                recorded.Add(new SuggestionPair(picture.Id, best.picture.Id, (int)Math.Round((best.picture.Utc!.Value - picture.CameraUtc!.Value).TotalSeconds)));
            }
        }
        if (recorded.Count < 3) return null;
        var byGps = recorded.OrderBy(x => x.Seconds).ToList();
        var (start, length) = (0, 0);
        var first = 0;
        for (var end = 0; end < byGps.Count; end++)
        {
            while (byGps[end].Seconds - byGps[first].Seconds > PairSpread) first++;
            if (end - first + 1 > length) (start, length) = (first, end - first + 1);
        }
        if (length < 3) return null;
        var run = byGps.Skip(start).Take(length).ToList();
        return new TimeSuggestion("Pairs", (int)Math.Round(Median(run.Select(x => (double)x.Seconds).ToList())), run.Count, run.Take(5).ToArray());
    }

    private static float? Similarity(CapturedMediaItem a, CapturedMediaItem b, SemanticIndex.Entry? vectors, Dictionary<long, int> positions)
    {
        if (a.Hash is { } hashA && b.Hash is { } hashB && BitOperations.PopCount((ulong)(hashA ^ hashB)) <= 4) return 2;
        if (vectors is null || !positions.TryGetValue(a.Id, out var indexA) || !positions.TryGetValue(b.Id, out var indexB)) return null;
        var similarity = SemanticText.Dot(vectors.Vectors.AsSpan(indexA * EmbeddingLength, EmbeddingLength), vectors.Vectors.AsSpan(indexB * EmbeddingLength, EmbeddingLength));
        return similarity >= PairSimilarity ? similarity : null;
    }

    private static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.Order().ToList();
        return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }

    private static (int Skip, int Take, string? Search) Paging(ListQuery? query)
    {
        query ??= new ListQuery(0, 25, null);
        var take = Math.Clamp(query.Take, 1, 200);
        var search = string.IsNullOrWhiteSpace(query.Search) ? null : query.Search.Trim();
        return (Math.Max(0, query.Skip), take, search is { Length: > 100 } ? search[..100] : search);
    }

    private async Task<(long User, TenantAccess Access)?> AccessForAsync(IxvotixDbContext db, ClaimsPrincipal principal, long tenant, CancellationToken ct)
    {
        if ((await UserAsync(principal, ct)) is not { } user) return null;
        var access = await AccessAsync(db, tenant, user, ct);
        return access.Read ? (user, access) : null;
    }

    private static bool CanDelete(TenantAccess access) => access.Create && access.Cancel;

    public async Task<CatalogPage<EventItem>> EventsAsync(ClaimsPrincipal principal, long tenant, ListQuery? query, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var context = await AccessForAsync(db, principal, tenant, ct);
        if (context is null) return new CatalogPage<EventItem>([], 0);
        var state = CatalogStateCode(query?.State) ?? 0;
        var (skip, take, search) = Paging(query);
        var events = Ixvotix.Data.IxvotixText.WhereIgnoreCase(db.Event.Where(x => x.IdTenant == tenant && x.Id < 0 && (state == 2 ? 0 <= x.IdEventParent : x.IdEventParent == null)), db.Provider,
                x => search == null || x.Name != null && x.Name.Contains(search) || x.IdEventParent != null && x.IdEventParent.ToString()!.Contains(search) || x.Id.ToString().Contains(search))
            .Select(x => new { x.Id, x.IdEventParent, x.Name, x.Attention, x.CreationDate })
            .OrderBy(x => x.IdEventParent).ThenBy(x => x.Name).ThenByDescending(x => x.Id);
        var total = await events.CountAsync(ct);
        var rows = await events.Skip(skip).Take(take).Select(x => new EventItem(x.Id, x.IdEventParent, x.Name ?? "", x.Attention, TenantWorkspaceService.UtcDate(x.CreationDate))).ToListAsync(ct);
        return new(rows, total);
    }

    public async Task<WorkspaceAction> SaveEventAsync(ClaimsPrincipal principal, long tenant, long? id, EventInput input, CancellationToken ct = default)
    {
        if (input.Name is not { Length: > 0 }) return new WorkspaceAction("Invalid");
        if (100 < input.Name.Length) return new WorkspaceAction("Invalid");
        if (id is not null && input.ParentId == id) return new WorkspaceAction("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        if ((await AccessForAsync(db, principal, tenant, ct)) is not { } context) return new WorkspaceAction("Forbidden");
        if (!context.Access.Write(0)) return new WorkspaceAction("Forbidden");
        Event? entity = null;
        if (id is null)
        {
            var now = DateTime.UtcNow;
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
            var found = await db.Event.FirstOrDefaultAsync(x => x.IdTenant == tenant && x.Id == id && x.Id < 0, ct);
            if (found is null) return new WorkspaceAction("NotFound");
            found.IdEventParent = input.ParentId;
            found.Name = input.Name;
            found.Attention = input.Attention;
        }
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction(id is null ? "Created" : "Saved", entity?.Id);
    }

    internal static string? ValidZone(string? name)
    {
        if (name is null || 64 < name.Length || string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(name.Trim());
            return zone.HasIanaId ? zone.Id
                : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : null;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }

    public async Task<CatalogPage<TagItem>> TagsAsync(ClaimsPrincipal principal, long tenant, ListQuery? query, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var context = await AccessForAsync(db, principal, tenant, ct);
        if (context is null) return new CatalogPage<TagItem>([], 0);
        var state = CatalogStateCode(query?.State) ?? 0;
        var (skip, take, search) = Paging(query);
        var tags = Ixvotix.Data.IxvotixText.WhereIgnoreCase(db.Tag.Where(x => x.IdTenant == tenant && x.Id > 0 && (state == 2 ? x.Files == 1 : x.Files == 0)), db.Provider,
                x => search == null || x.Name != null && x.Name.Contains(search) || x.Id.ToString().Contains(search))
            .Select(x => new { x.Id, x.Name, x.Freigabe, x.Creation })
            .OrderBy(x => x.Name).ThenByDescending(x => x.Id);
        var total = await tags.CountAsync(ct);
        var rows = await tags.Skip(skip).Take(take).Select(x => new TagItem(x.Id, x.Name ?? "", x.Freigabe == true, TenantWorkspaceService.UtcDate(x.Creation))).ToListAsync(ct);
        return new(rows, total);
    }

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
        if (100 < input.Name.Length) return new WorkspaceAction("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        if ((await AccessForAsync(db, principal, tenant, ct)) is not { } context) return new WorkspaceAction("Forbidden");
        if (!context.Access.Write(1)) return new WorkspaceAction("Forbidden");
        var found = await db.Person.FirstOrDefaultAsync(x => x.IdTenant == tenant && x.Id == id, ct);
        if (found is null) return new WorkspaceAction("NotFound");
        found.Attention = input.Attention;
        found.AktualisierungReferenz = input.CalculateKey;
        found.New = input.LearnNew;
        found.UserIgnorePhotos = input.IgnorePhotos;
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Saved", id);
    }

    private static async Task<string?> LearnProblemAsync(IxvotixDbContext db, long tenant, string name, CancellationToken ct)
    {
        if (await db.Person.AnyAsync(x => x.IdTenant == tenant && (x.Name == null || x.Name.Trim() == ""), ct)) return "UnnamedPersons";
        if (await Ixvotix.Data.IxvotixText.WhereIgnoreCase(db.Person, db.Provider, x => x.IdTenant == tenant && x.Name == name).AnyAsync(ct)) return "NameExists";
        return null;
    }

    public async Task<WorkspaceAction> LearnPersonAsync(ClaimsPrincipal principal, long tenant, PersonLearn learn, CancellationToken ct = default)
    {
        if (100 < learn.Name.Length) return new("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        if ((await AccessForAsync(db, principal, tenant, ct)) is not (var user, var access)) return new("Forbidden");
        if (!access.Write(1)) return new("Forbidden");
        if (await LearnProblemAsync(db, tenant, learn.Name.Trim(), ct) is { } problem) return new(problem);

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
        await db.SaveChangesAsync(ct);

        var work = new ExecutionRequest { IdTenant = tenant, IdUser = user, ExecutionType = "TrainCreate", PlannedExecutionDate = now, CreationDate = now, Status = "NEU", ExecutionParameters = JsonSerializer.Serialize(new { PersonId = person.Id }, IxvotixJson.ComparisonCulture) };
        var copies = learn.KeepSource
            ? learn.Sources.Select(photo => new PersonPicture { IdTenant = tenant, IdPerson = person.Id, IdPictureScan = photo.Id }).ToList()
            : [];
        var moves = !learn.KeepSource
            ? learn.Sources.Select(photo => new ExecutionRequest { IdTenant = tenant, IdUser = user, ExecutionType = "MoveFacePhoto", PlannedExecutionDate = now, CreationDate = now, Status = "NEU", ExecutionParameters = JsonSerializer.Serialize(new { PictureId = photo.Id, person.Id, photo.X, photo.Y, photo.W, photo.H }, IxvotixJson.ComparisonCulture) }).ToList()
            : [];
        var naming = learn.Sources.Select(photo => new ExecutionRequest { IdTenant = tenant, IdUser = user, ExecutionType = "FaceMatch", PlannedExecutionDate = now, CreationDate = now, Status = "NEU", ExecutionParameters = JsonSerializer.Serialize(new { PictureId = photo.Id, person.Id, photo.X, photo.Y, photo.W, photo.H }, IxvotixJson.ComparisonCulture) }).ToList();
        db.PersonPicture.AddRange(copies);
        db.ExecutionRequest.Add(work);
        db.ExecutionRequest.AddRange(moves);
        db.ExecutionRequest.AddRange(naming);
        await db.SaveChangesAsync(ct);
        await engineConnection.TriggerAsync(tenant, work.Id);
        foreach (var move in moves) await engineConnection.TriggerAsync(tenant, move.Id);
        return new WorkspaceAction("Saved", work.Id);
    }
}
