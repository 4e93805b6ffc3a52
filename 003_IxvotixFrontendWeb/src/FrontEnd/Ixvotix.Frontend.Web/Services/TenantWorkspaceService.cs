using System.Security.Claims;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Read model and tenant actions for the signed-in member. Single-tenant actions bind
/// the tenant route value to a membership before read or queue work.
/// </summary>
internal sealed partial class TenantWorkspaceService
{
    private async Task<long> AddRequestAsync(
        IxvotixDbContext db, long tenant, long user, string type, string parameters, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var entity = new ExecutionRequest
        {
            IdTenant = tenant,
            IdUser = user,
            ExecutionType = type,
            PlannedExecutionDate = now,
            CreationDate = now,
            Status = "NEU",
            ExecutionParameters = parameters,
        };
        db.ExecutionRequest.Add(entity);
        await db.SaveChangesAsync(ct);

        // the new row is already committed
        await engineConnection.TriggerAsync(tenant, entity.Id);

        return entity.Id;
    }

    public async Task<CatalogPage<MediaItemThumb>?> LinkedMediaItemsAsync(
        ClaimsPrincipal principal, long tenant, string kind, long id, ListQuery query, CancellationToken ct)
    {
        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessForAsync(store, principal, tenant, ct);
            if (access is null)
            {
                return null;
            }

            if (!TagKinds.Contains(kind))
            {
                return CatalogPage<MediaItemThumb>.Unknown;
            }

            var source = MediaItemsForLink(store, tenant, kind, id);

            var filtered = CatalogQuery.Apply(source, x => x.Name, x => x.Event, x => x.Location,
                x => x.Latitude, x => x.Longitude, x => x.CreationDate, query);
            if (filtered is null)
            {
                return CatalogPage<MediaItemThumb>.Invalid;
            }

            var (filter, limit) = filtered.Value;
            var total = await filter.CountAsync(ct);
            var skip = Math.Max(0, query.Skip ?? 0);
            var thumb = kind is "ScanDir" or "Device" ? ThumbKind.Identified : ThumbKind.Person;
            var items = await filter
                .OrderByDescending(x => x.CreationDate).ThenBy(x => x.Id)
                .Skip(skip).Take(limit)
                .Select(x => new MediaItemThumb(
                    x.Id,
                    x.MediaType,
                    x.Name ?? (x.MediaType == "Image" ? "image" : "video"),
                    thumb == ThumbKind.Identified ? x.ScannedFromDir : x.IdDevice,
                    x.HasThumbnail,
                    x.HasThumbnail ? mediaThumbVersion + x.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                    thumb,
                    x.Width,
                    x.Height,
                    x.Duration,
                    x.MediaType == "Image" && x.FaceCount > 0
                        ? x.Persons.Select(p => p.IdPerson)
                            .OrderBy(p => p).Take(MediaItemDetail.MaxPersons + 1)
                        : null))
                .ToListAsync(ct);
            return CatalogPage<MediaItemThumb>.WithItems(
                items, total, limit, await Headers(store, tenant, ct) && access.Value.Item2.Admin);
        }
        finally
        {
            await store.DisposeAsync();
        }
    }

    /// <summary>
    /// Rule sets that include the given catalog entry. Null when the member has no read access.
    /// </summary>
    public async Task<IReadOnlyList<RuleUsage>?> UsageAsync(
        ClaimsPrincipal principal, long tenant, string kind, long id, CancellationToken ct)
    {
        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessForAsync(store, principal, tenant, ct);
            if (access is null)
            {
                return null;
            }

            return await UsagesAsync(store, tenant, kind, id, ct);
        }
        finally
        {
            await store.DisposeAsync();
        }
    }

    private static async Task<List<RuleUsage>> UsagesAsync(
        IxvotixDbContext db, long tenant, string kind, long id, CancellationToken ct)
    {
        var elements = await db.RuleSetElement
            .AsNoTracking()
            .Include(x => x.Rule)
            .Where(x => x.Rule.IdRuleSetNavigation.IdTenant == tenant && x.Rule.IdRuleSetNavigation.State == "EN"
                && (x.Kind == kind || (x.Kind == "Person" && kind == "Identified"))
                && x.CatalogRule != null)
            .OrderBy(x => x.Rule.IdRuleSet).ThenBy(x => x.SortOrder).ThenBy(x => x.Id)
            .Select(x => new { x.Rule.IdRuleSet, Name = x.Rule.IdRuleSetNavigation.Name, x.CatalogRule })
            .ToArrayAsync(ct);

        var sets = new Dictionary<long, (string Name, List<int> Positions)>();
        foreach (var element in elements)
        {
            foreach (var value in JsonValues(element.CatalogRule!))
            {
                if (long.TryParse(value, out var target) && target == id)
                {
                    if (!sets.TryGetValue(element.IdRuleSet, out var entry))
                    {
                        sets[element.IdRuleSet] = entry = (element.Name, []);
                    }

                    var position = entry.Positions.Count == 0 ? 1 : entry.Positions[^1] + 1;
                    entry.Positions.Add(position);
                    break;
                }
            }
        }

        return sets.Select(x => new RuleUsage(x.Key, x.Value.Name, x.Value.Positions)).ToList();
    }

    private static IEnumerable<string> JsonValues(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray()
                    .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.GetRawText())
                    .ToArray()
                : [document.RootElement.ValueKind == JsonValueKind.String
                    ? document.RootElement.GetString()!
                    : document.RootElement.GetRawText()];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public async Task<WorkspaceAction> DeleteCatalogEntryAsync(
        ClaimsPrincipal principal, long tenant, string kind, long id, bool rebase, CancellationToken ct)
    {
        var user = await UserAsync(principal, ct);
        if (user is null)
        {
            return WorkspaceAction.Error(ActionStatus.Forbidden);
        }

        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessAsync(store, tenant, user.Value, ct);
            if (!access.Write)
            {
                return WorkspaceAction.Error(ActionStatus.Forbidden);
            }

            PatchOperation[]? operations;
            if (kind == "Event")
            {
                if (!await store.Event.AnyAsync(x => x.IdTenant == tenant && x.Id == id, ct))
                {
                    return WorkspaceAction.Error(ActionStatus.NotFound);
                }

                if (await store.MediaItem.AsNoTracking().AnyAsync(x => x.IdTenant == tenant && x.IdEvent == id, ct))
                {
                    return new WorkspaceAction(ActionStatus.Conflict,
                    Message: "Event is linked from media items.");
            }
                operations = [PatchOperation.Delete("event", id)];
            }
            else
            {
                string[] sql;
                switch (kind)
                {
                    case "Tag" or "Attribute":
                        sql = ["media_item_tag", "media_item_attribute", "catalog_rule"];
                        break;
                    case "Device":
                        sql = ["media_item", "device_model_catalog"];
                        break;
                    default:
                        return WorkspaceAction.Error(ActionStatus.NotFound);
                }

                foreach (var table in sql)
                {
                    if (await CatalogSql.CountAsync(store.Database, table, tenant, id, ct) > 0)
                    {
                        return new WorkspaceAction(ActionStatus.Conflict,
                        Message: $"{kind} is linked from {table}.");
                }
                }

                var relations = kind switch
                {
                    "Tag" => "entry_rule_to_tag,media_item_tag,rule_set_element_to_tag",
                    "Attribute" => "media_item_attribute,rule_set_element_to_attribute",
                    _ => null,
                };
                if (relations is not null && await ReferencedDeleteAsync(
                    store, tenant, kind, id, relations.Split(','), rebase, ct) is { } referenced)
                {
                    return referenced;
                }

                var table2 = kind switch
                {
                    "Device" => "device_model_catalog",
                    _ => "tag",
                };
                if ((await store.Database.SqlQueryRaw<long>(
                    $"SELECT id AS Value FROM {table2} WHERE id={{0}} AND id_tenant={{1}} FOR UPDATE", id, tenant)
                    .ToListAsync(ct)).Count == 0)
                {
                    return WorkspaceAction.Error(ActionStatus.NotFound);
                }
                operations = [PatchOperation.Delete(kind, id)];
            }

            await store.Database.ExecuteSqlAsync(
                $"SELECT id FROM execution_request WHERE id_tenant={tenant} AND execution_type='PATCH_TENANT' AND status='NEU' FOR UPDATE", ct);
            if (await store.ExecutionRequest.AnyAsync(
                x => x.IdTenant == tenant && x.ExecutionType == "PATCH_TENANT" && x.Status == "NEU", ct))
            {
                return WorkspaceAction.Error(ActionStatus.Conflict);
            }

            var document = new PatchDocument(4, "catalog-delete", DateTime.UtcNow.ToString("O"),
            new PatchBase(tenant), user.Value, [],
                ["tag", "attribute", "device", "event", "media_item_tag", "media_item_attribute",
                 "catalog_rule", "device_model_catalog", "media_item", "event_log"],
                operations);
            await AddRequestAsync(store, tenant, user.Value, "PATCH_TENANT",
            document.Serialize(), ct);
            return WorkspaceAction.Accepted();
        }
        finally
        {
            await store.DisposeAsync();
        }
    }

    public async Task<CatalogPage<RuleSetItem>?> RuleSetsAsync(
        ClaimsPrincipal principal, long tenant, ListQuery query, CancellationToken ct)
    {
        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessForAsync(store, principal, tenant, ct);
            if (access is null)
            {
                return null;
            }

            var source = store.RuleSet.Where(x => x.IdTenant == tenant);
            var filtered = CatalogQuery.Apply(
                source, x => x.Name, x => x.State == "EN" ? "Active" : "Disabled",
                null, null, null, null, null, query);
            if (filtered is null)
            {
                return CatalogPage<RuleSetItem>.Invalid;
            }

            var (filter, limit) = filtered.Value;
            var total = await filter.CountAsync(ct);
            var skip = Math.Max(0, query.Skip ?? 0);
            var items = await filter
                .OrderBy(x => x.State == "EN" ? 0 : 1).ThenBy(x => x.Name)
                .Skip(skip).Take(limit)
                .Select(x => new RuleSetItem(x.Id, x.Name, x.State == "EN"))
                .ToListAsync(ct);
            return CatalogPage<RuleSetItem>.WithItems(items, total, limit, await Headers(store, tenant, ct) && access.Value.Item2.Admin);
        }
        finally { await store.DisposeAsync(); }
    }

    public async Task<RuleSetEditorData?> RuleSetAsync(
        ClaimsPrincipal principal, long tenant, long? id, CancellationToken ct)
    {
        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessForAsync(store, principal, tenant, ct);
            if (access is not { Item2.Admin: true })
            {
                return null;
            }

            var exists = id is null || await store.RuleSet.AnyAsync(x => x.Id == id && x.IdTenant == tenant, ct);
            var devices = await store.DevicesAsync(ct);
            return exists ? new RuleSetEditorData(id, store.RuleSetEditorData(tenant, id, ct), devices) : RuleSetEditorData.Empty with { Options = devices };
        }
        finally { await store.DisposeAsync(); }
    }

    internal static byte[]? MeanVector(IEnumerable<byte[]> vectors)
    {
        var sum = new float[EmbeddingLength];
        var count = 0;
        foreach (var vector in vectors)
        {
            if (vector != null && vector.Length == EmbeddingLength * sizeof(float))
            {
                var values = MemoryMarshal.Cast<byte, float>(vector.AsSpan());
                for (var index = 0; index < EmbeddingLength; index++)
                {
                    sum[index] += values[index];
                }

                count++;
            }
        }

        if (count == 0)
        {
            return null;
        }

        var norm = MathF.Sqrt(sum.Sum(value => value * value));
        if (norm <= 0f)
        {
            return null;
        }

        for (var index = 0; index < EmbeddingLength; index++)
        {
            sum[index] /= norm;
        }

        return MemoryMarshal.AsBytes(sum.AsSpan()).ToArray();
    }

    [GeneratedRegex(@"\G\s*(?<exclude>-)?(?<key>[a-zA-Z_äöüÄÖÜ]+):\s*(?:""(?<value>[^""]+)""|(?<value>[^""\s]+))(?=\s|$)", RegexOptions.CultureInvariant)]
    private static partial Regex SearchTerm();

    [GeneratedRegex(@"(?<=^|\s)(?<exclude>-)?(?<key>[a-zA-Z_äöüÄÖÜ]+):\s*(?:""(?<value>[^""]+)""|(?<value>[^""\s]+))(?=\s|$)", RegexOptions.CultureInvariant)]
    private static partial Regex AnyTerm();

    public async Task<MediaItemSearchPage?> SearchAsync(
        ClaimsPrincipal principal, long tenant, string? input, CancellationToken ct, int skip = 0, string mode = "Standard")
    {
        var user = await UserAsync(principal, ct);
        if (user is null)
        {
            return null;
        }

        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessAsync(store, tenant, user.Value, ct);
            if (!access.Read)
            {
                return null;
            }

            var gps = await store.Config.AnyAsync(x => x.Id == tenant && x.ExtractGps, ct);
            var text = input?.Trim() ?? "";
            if (text.Length > 1000)
            {
                return new MediaItemSearchPage("Invalid", gps, [], 0, 0, mode, null);
            }

            if (mode == "Semantic")
            {
                return await SemanticSearchAsync(store, tenant, text, gps, skip, ct);
            }

            var query = store.MediaItem.AsNoTracking().Where(x => x.IdTenant == tenant);
            var limit = 50;
            if (text.Length > 0 && !text.Contains(':'))
            {
                query = IxvotixText.WhereIgnoreCase(query, store.Provider,
                    x => (x.Name != null && x.Name.Contains(text))
                        || (x.IdEventNavigation != null && x.IdEventNavigation.DisplayName.Contains(text)));
            }
            else
            {
                var (filtered, filteredLimit, error) = ApplyFilters(store, query, text, gps);
                if (error is not null)
                {
                    return new MediaItemSearchPage(error, error != "GpsDisabled" && gps, [], 0, 0, "Standard", null);
                }

                limit = filteredLimit;
                query = filtered;
            }

            var total = await query.CountAsync(ct);
            var ids = await query
                .OrderByDescending(x => x.CreationDate).ThenByDescending(x => x.Id)
                .Skip(Math.Max(0, skip)).Take(limit)
                .Select(x => x.Id)
                .ToListAsync(ct);
            var matches = await MatchesAsync(store, tenant, ids, gps, ct);
            return new MediaItemSearchPage("Ok", gps, matches, total, limit, "Standard", null);
        }
        finally
        {
            await store.DisposeAsync();
        }
    }

    internal static async Task<SemanticCoverage> CoverageAsync(IxvotixDbContext db, long tenant, CancellationToken ct)
    {
        var embedded = await db.MediaItemEmbedding
            .CountAsync(x => x.IdTenant == tenant && x.Model == "clip-vit-b32", ct);
        var images = await db.MediaItem
            .CountAsync(x => x.IdTenant == tenant && x.MediaType == "Image", ct);
        return new SemanticCoverage(embedded, images);
    }

    internal static (IQueryable<MediaItem> Query, int Limit, string? Error) ApplyFilters(
        IxvotixDbContext db, IQueryable<MediaItem> query, string text, bool gps)
    {
        var limit = 50;
        var position = 0;
        var terms = 0;
        var hasLimit = false;
        var needsGps = false;
        while (position < text.Length)
        {
            var match = SearchTerm().Match(text, position);
            if (!match.Success || ++terms > 24)
            {
                return (query, limit, "Invalid");
            }

            position += match.Length;
            var key = match.Groups["key"].Value.ToLowerInvariant();
            var value = match.Groups["value"].Value.Trim();
            var exclude = match.Groups["exclude"].Success;
            if (value.Length is > 200 or 0)
            {
                return (query, limit, "Invalid");
            }

            if (key == "limit")
            {
                if (exclude || hasLimit
                    || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out limit)
                    || limit is < 1 or > 200)
                {
                    return (query, 50, "Invalid");
                }

                hasLimit = true;
            }
            else
            {
                if (key is "gebiet" or "area")
                {
                    needsGps = true;
                }

                var condition = SearchCondition(key, value) ?? FeatureCondition(db, key, value);
                if (condition is null)
                {
                    return (query, limit, "Invalid");
                }

                if (exclude)
                {
                    condition = Expression.Lambda<Func<MediaItem, bool>>(
                        Expression.Not(condition.Body), condition.Parameters);
                }

                query = IxvotixText.WhereIgnoreCase(
                    query, IxvotixDatabase.FromProviderName(db.Database.ProviderName), condition);
            }
        }

        if (needsGps)
        {
            if (!gps)
            {
                return (query, limit, "GpsDisabled");
            }

            query = query.Where(x => x.Latitude != null && x.Longitude != null);
        }

        return (query, limit, null);
    }

    internal static (string Filters, string Free) SplitQuery(string text)
    {
        var filters = string.Join(' ', AnyTerm().Matches(text).Select(x => x.Value.Trim()));
        var free = string.Join(' ', AnyTerm().Replace(text, " ")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return (filters, free);
    }

    internal static async Task<(string Filters, string Free, IReadOnlyList<string> Names)> ResolveNamesAsync(
        IxvotixDbContext db, long tenant, string filters, string free, CancellationToken ct)
    {
        var stored = await db.Person
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant)
            .Select(x => x.DisplayName ?? x.Name)
            .Where(x => x != null && x.Length >= 2)
            .Distinct()
            .ToListAsync(ct);
        var names = stored
            .Select(x => x.Trim())
            .Where(x => x.Length >= 2 && !x.Contains('"'))
            .OrderByDescending(x => x.Length)
            .ToList();

        var found = new List<string>();
        foreach (var name in names)
        {
            var pattern = new Regex(
                "(?<![\\p{L}\\p{N}])" + Regex.Escape(name) + "(?![\\p{L}\\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));
            if (pattern.IsMatch(free))
            {
                found.Add(name);
                filters = (filters + " person:\"" + name + "\"").Trim();
                free = string.Join(' ', pattern.Replace(free, " ")
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        return (filters, free, found);
    }

    public async Task<SearchAvailability?> SearchAvailabilityAsync(
        ClaimsPrincipal principal, long tenant, CancellationToken ct)
    {
        var user = await UserAsync(principal, ct);
        if (user is null)
        {
            return null;
        }

        var store = await dbContextFactory.CreateDbContextAsync(ct);
        try
        {
            var access = await AccessAsync(store, tenant, user.Value, ct);
            if (!access.Read)
            {
                return null;
            }

            var on = SearchSettings.IsOn(await SearchSettings.LoadAsync(store, ct));
            var servers = await aiServerPool.UsableAsync(store, tenant, ct);
            var available = servers.Count > 0;
            var coverage = on ? await CoverageAsync(store, tenant, ct) : null;
            return new SearchAvailability(on, available, coverage, access.Admin);
        }
        finally
        {
            await store.DisposeAsync();
        }
    }
}
