/*
 * Runs a tenant's media search and the face-naming and rule-usage actions of the workspace
 * service, each opening its own database context from the factory and checking the caller's tenant
 * access before touching data. Standard search either matches plain text against item and event
 * names or parses `key:value` terms through ApplyFilters, which turns each term into an expression
 * from SearchCondition or FeatureCondition; semantic search is handed off to SemanticSearchAsync.
 * SplitQuery and ResolveNamesAsync split mixed input into filter terms and free text and turn
 * person names found in the free text into `person:` terms. MeanVector turns face embeddings into
 * one unit-length vector for a new person.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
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
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Web;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
	public async Task<WorkspaceAction> NameFacesAsync(ClaimsPrincipal principal, long tenant, FaceNaming input, CancellationToken ct)
	{
		var name = input.Name?.Trim();
		var invalid = new WorkspaceAction("Invalid", null);
		// Exactly one of Cluster or FaceId must be set, and exactly one of PersonId or a non-empty
		// name, with the name at most 50 characters; for example PersonId together with a name, or
		// neither, both return Invalid.
		if ((input.Cluster is null == input.FaceId is null) || input.PersonId is null == string.IsNullOrEmpty(name) || name?.Length > 50)
			return invalid;

		await using var db = await dbContextFactory.CreateDbContextAsync(ct);
		var access = await AccessForAsync(db, principal, tenant, ct);
		// Naming needs the Create right on the tenant; a null access result also fails this
		// pattern.
		if (access is not { Item2.Create: true })
			return new WorkspaceAction("Forbidden", null);

		// Only faces with no person yet are taken, so faces that are already named are skipped and
		// a request that hits none of them returns Invalid.
		var matched = await db.MediaItemFace
			.Where(x => x.IdTenant == tenant &&
				x.IdPerson == null &&
				(input.Cluster != null
					? x.Cluster == input.Cluster
					: x.Id == input.FaceId))
			.ToListAsync(ct);
		if (matched.Count == 0)
			return invalid;
		Person person;
		// An existing person must belong to the same tenant; otherwise no faces are changed.
		if (input.PersonId is { } existing)
		{
			var current = await db.Person.SingleOrDefaultAsync(x => x.Id == existing && x.IdTenant == tenant, ct);
			if (current is null)
				return invalid;
			person = current;
		}
		else
		{
			// A new person's name must not already be used in the tenant.
			var taken = await IxvotixText.WhereIgnoreCase(db.Person, db.Provider, x => x.IdTenant == tenant && x.Name == name).AnyAsync(ct);
			if (taken)
				return new WorkspaceAction("NameExists", null);
			// The new person's face vector is built from the matched faces; if none of them has a
			// vector of the right size, nothing is created.
			var mean = MeanVector(matched.Select(x => x.Vector));
			if (mean is null)
				return new WorkspaceAction("NoFaceVector", null);
			person = new Person
			{
				IdTenant = tenant,
				Name = name!,
				DisplayName = name!,
				FaceVector = mean
			};
			db.Person.Add(person);
			// Saved at once so that person.Id is set before it is written to the faces and links
			// below.
			await db.SaveChangesAsync(ct);
		}
		// Loads the media items already linked to this person so that each item gets at most one
		// PersonMediaItem row.
		var linked = await db.PersonMediaItem
			.Where(x => x.IdTenant == tenant && x.IdPerson == person.Id)
			.Select(x => x.IdMediaItem)
			.ToListAsync(ct);
		foreach (var face in matched)
		{
			face.IdPerson = person.Id;
			// A named face leaves its cluster.
			face.Cluster = null;
			if (!linked.Contains(face.IdMediaItem))
			{
				db.PersonMediaItem.Add(new PersonMediaItem { IdTenant = tenant, IdMediaItem = face.IdMediaItem, IdPerson = person.Id });
				// Recorded here too, so that two matched faces in the same media item add only one
				// link.
				linked.Add(face.IdMediaItem);
			}
		}
		await db.SaveChangesAsync(ct);
		return new WorkspaceAction("FacesNamed", person.Id);
	}

    private async Task<long> AddRequestAsync(
        IxvotixDbContext db, long tenant, long user, string type, string parameters, CancellationToken ct, long? engine = null, string? timeZone = null)
    {
        // The same timestamp serves as both creation and planned execution date, so the request is
        // due right away.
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
            IdExecutionEngine = engine,
            TimeZone = timeZone,
        };
        db.ExecutionRequest.Add(entity);
        await db.SaveChangesAsync(ct);

        // the new row is already committed
        await engineConnection.TriggerAsync(tenant, entity.Id);

        return entity.Id;
    }

    /// <summary>
    /// Rule sets that include the given catalog entry. Null when the member has no read access.
    /// </summary>
    public async Task<IReadOnlyList<RuleUsage>?> UsageAsync(
        ClaimsPrincipal principal, long tenant, string kind, long id, CancellationToken ct)
    {
        // The context is disposed in the finally block on every path, including the early return
        // for missing access.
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

    /// <summary>
    /// Lists every active rule set of the tenant, ordered by id, that refers to the given entry: a
    /// tag linked through RuleSetTag gives a row with field "Tags", and each rule criterion whose
    /// field fits the kind and whose value holds the id gives a row with the rule name. One rule
    /// set can yield several rows.
    /// </summary>
    private static async Task<List<RuleUsage>> UsagesAsync(
        IxvotixDbContext db, long tenant, string kind, long id, CancellationToken ct)
    {
        // Persons can be referred to through two criterion fields; an unknown kind gets no fields
        // and so yields no rows.
        string[] fields = kind switch { "events" => ["Event.ID"], "tags" => ["Tags.ID"], "persons" => ["Persons.ID", "Faces.ID_Person"], _ => [] };
        var elements = await db.RuleSet
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IsActive)
            .OrderBy(x => x.Id)
            .Select(x => new { x.Name, x.Rules, Tagged = kind == "tags" && x.RuleSetTag.Any(t => t.IdTag == id) })
            .ToArrayAsync(ct);

        var usages = new List<RuleUsage>();
        foreach (var element in elements)
        {
            if (element.Tagged)
                usages.Add(new RuleUsage(element.Name, "", "Tags"));
            foreach (var rule in JsonRules(element.Rules))
            {
                foreach (var (field, value) in rule.Criteria)
                {
                    // Criterion values can be a single value or an array, quoted or not; for id 7,
                    // both `7` and `["3","7"]` count as a match.
                    if (fields.Contains(field) && JsonValues(value).Any(x => long.TryParse(x, out var target) && target == id))
                    {
                        usages.Add(new RuleUsage(element.Name, rule.Name, field));
                    }
                }
            }
        }

        return usages;
    }

    /// <summary>
    /// Accepts either a bare array of rules or an object whose Rules property holds that array; any
    /// other shape, or malformed JSON, yields no rules.
    /// </summary>
    private static IEnumerable<(string Name, List<(string Field, string Value)> Criteria)> JsonRules(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Rules", out var rules))
                root = rules;
            // The list is built inside the using block because JsonElement values are only valid
            // while the document is alive; a rule without Name gets "", and criteria without both
            // Field and Value are dropped.
            return root.ValueKind != JsonValueKind.Array ? [] : root.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.Object)
                .Select(x => (x.TryGetProperty("Name", out var name) ? name.ToString() : "",
                    x.TryGetProperty("Criteria", out var criteria) && criteria.ValueKind == JsonValueKind.Array
                        ? criteria.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object && c.TryGetProperty("Field", out _) && c.TryGetProperty("Value", out _))
                            .Select(c => (c.GetProperty("Field").ToString(), c.GetProperty("Value").GetRawText())).ToList()
                        : []))
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Turns a JSON value into strings: an array gives one string per element, a scalar gives one
    /// string, string elements lose their quotes and others keep their raw text, so `[1,"2"]` gives
    /// "1" and "2". Malformed JSON gives nothing.
    /// </summary>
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

    /// <summary>
    /// Adds up the vectors and scales the sum to unit length, which has the same direction as the
    /// mean, so no division by the count is needed.
    /// </summary>
    internal static byte[]? MeanVector(IEnumerable<byte[]> vectors)
    {
        var sum = new float[EmbeddingLength];
        var count = 0;
        foreach (var vector in vectors)
        {
            // Vectors of any other byte length, and null entries, are skipped rather than failing
            // the whole set.
            if (vector != null && vector.Length == EmbeddingLength * sizeof(float))
            {
                // Reads the bytes as floats in the platform's native byte order; the result below
                // is written back the same way.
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

        // Euclidean length of the sum; a sum of (3, 4) gives 5 and becomes (0.6, 0.8).
        var norm = MathF.Sqrt(sum.Sum(value => value * value));
        // A zero sum, for example from opposite vectors cancelling out, has no direction and gives
        // null.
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

    /// <summary>
    /// Anchored with \G so that each match must start exactly where the previous one ended; any
    /// text that is not a term makes parsing stop. A term is an optional minus, a key of letters,
    /// underscores or umlauts, a colon and a quoted or unquoted value followed by whitespace or the
    /// end, as in `-tag:"beach trip"`.
    /// </summary>
    [GeneratedRegex(@"\G\s*(?<exclude>-)?(?<key>[a-zA-Z_äöüÄÖÜ]+):\s*(?:""(?<value>[^""]+)""|(?<value>[^""\s]+))(?=\s|$)", RegexOptions.CultureInvariant)]
    private static partial Regex SearchTerm();

    /// <summary>
    /// Same term shape as SearchTerm, but it may start anywhere after whitespace or at the start,
    /// so it finds terms mixed with free text.
    /// </summary>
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

            // GPS filtering is allowed only when the tenant's Config row has ExtractGps set.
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
            // Text without a colon is a plain search over item names and event display names;
            // empty text goes to ApplyFilters, which adds no filter and keeps the limit of 50.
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
                    // When the error is GpsDisabled the page reports GPS as off.
                    return new MediaItemSearchPage(error, error != "GpsDisabled" && gps, [], 0, 0, "Standard", null);
                }

                limit = filteredLimit;
                query = filtered;
            }

            // The total counts all matches before paging; the page is ordered newest first, with
            // the id breaking ties, and a negative skip is treated as 0.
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

    /// <summary>
    /// Consumes the text term by term and adds one filter per term, with at most 24 terms; for
    /// example `year:2020 limit:10` filters by year and sets the page size to 10. Any term that
    /// cannot be parsed or understood makes the whole search Invalid.
    /// </summary>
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
            // Values must have between 1 and 200 characters after trimming.
            if (value.Length is > 200 or 0)
            {
                return (query, limit, "Invalid");
            }

            if (key == "limit")
            {
                // The limit may appear once, cannot be excluded and must be a plain integer from 1
                // to 200; NumberStyles.None rejects signs and spaces.
                if (exclude || hasLimit
                    || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out limit)
                    || limit is < 1 or > 200)
                {
                    // 50 is returned explicitly because a failed TryParse has already overwritten
                    // limit.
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

                // Keys not known to SearchCondition are tried as feature keys; a known key with an
                // unusable value also ends up as null.
                var condition = SearchCondition(key, value) ?? FeatureCondition(db, key, value);
                if (condition is null)
                {
                    return (query, limit, "Invalid");
                }

                if (exclude)
                {
                    // A leading minus negates the condition while keeping its parameter, so the
                    // body still binds to the same lambda.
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

            // Any area term, even an excluded one, also limits results to items with both
            // coordinates, so `-area:` returns only located items outside the box.
            query = query.Where(x => x.Latitude != null && x.Longitude != null);
        }

        return (query, limit, null);
    }

    private static Expression<Func<MediaItem, bool>>? SearchCondition(string key, string value)
    {
        // Both parses are done for every key, but only the year and area branches use them.
        var number = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : (double?)null;
        var area = value.Split(',').Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
        // Accepts a single date or a `from..to` range; with one date both ends are the same.
        if (key is "datum" or "date" && value.Split("..") is var range && range.Length <= 2
            && DateTime.TryParse(range[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
            && DateTime.TryParse(range[^1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
        {
            // The end date counts in full: `2021-03-01..2021-03-31` keeps items from 1 March up to
            // but not including 1 April.
            var until = to.AddDays(1);
            return x => x.CreationDate >= from && x.CreationDate < until;
        }
        // Returns null for unknown keys and for year or area values that do not parse, which the
        // caller treats as Invalid.
        return key switch
        {
            "person" or "personen" or "people" => x => x.PersonMediaItem.Any(p => p.Person.Name == value || p.Person.DisplayName == value),
            "tag" or "tags" or "schlagwort" => x => x.MediaItemTag.Any(t => t.Tag.Name == value),
            "ereignis" or "event" => x => x.IdEventNavigation != null && (x.IdEventNavigation.Name == value || x.IdEventNavigation.DisplayName == value),
            "name" or "datei" or "file" => x => x.Name.Contains(value),
            "typ" or "type" => x => x.MediaType == value,
            "jahr" or "year" when number is { } year => x => x.CreationDate.Year == (int)year,
            "dauer" or "duration" => DurationCondition(value),
            "gebiet" or "area" when area.Length == 4 && !area.Any(double.IsNaN) =>
                x => x.Latitude >= Math.Min(area[0], area[2]) && x.Latitude <= Math.Max(area[0], area[2])
                    && x.Longitude >= Math.Min(area[1], area[3]) && x.Longitude <= Math.Max(area[1], area[3]),
            _ => null
        };
    }

    private static Expression<Func<MediaItem, bool>>? FeatureCondition(IxvotixDbContext db, string key, string value)
    {
        // -1 marks a value that is not a plain non-negative integer, so the faces key rejects it.
        var count = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
        return key switch
        {
            "problem" or "probleme" or "problems" when ProblemCodes.TryGetValue(value, out var code)
                && ProblemCodes.Where(c => c.Value == code).Select(c => c.Key).Append(code).ToList() is var stored =>
                x => db.MediaItemProblem.Any(p => p.IdMediaItem == x.Id && stored.Contains(p.Code) && !p.Acknowledged),
            "gesichter" or "faces" when count >= 0 => x => db.MediaItemFeature.Any(f => f.IdMediaItem == x.Id && f.FaceCount == count),
            "ausrichtung" or "orientation" => x => db.MediaItemFeature.Any(f => f.IdMediaItem == x.Id && f.Orientation == value),
            "graustufen" or "grayscale" => x => db.MediaItemFeature.Any(f => f.IdMediaItem == x.Id && f.Grayscale == (value != "0" && value != "nein" && value != "no")),
            _ => null
        };
    }

    internal static (string Filters, string Free) SplitQuery(string text)
    {
        // Filters are all `key:value` terms joined by single spaces; the free text is what remains
        // with whitespace collapsed, so `beach tag:sea  sunset` gives "tag:sea" and "beach
        // sunset".
        var filters = string.Join(' ', AnyTerm().Matches(text).Select(x => x.Value.Trim()));
        var free = string.Join(' ', AnyTerm().Replace(text, " ")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return (filters, free);
    }

    internal static async Task<(string Filters, string Free, IReadOnlyList<string> Names)> ResolveNamesAsync(
        IxvotixDbContext db, long tenant, string filters, string free, CancellationToken ct)
    {
        // Uses the display name where set, otherwise the name, and skips short names before
        // trimming.
        var stored = await db.Person
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant)
            .Select(x => x.DisplayName ?? x.Name)
            .Where(x => x != null && x.Length >= 2)
            .Distinct()
            .ToListAsync(ct);
        // Names containing a quote are dropped because they could not be put inside a quoted
        // person term; longer names come first so that a longer name is taken out before a shorter
        // name it contains.
        var names = stored
            .Select(x => x.Trim())
            .Where(x => x.Length >= 2 && !x.Contains('"'))
            .OrderByDescending(x => x.Length)
            .ToList();

        var found = new List<string>();
        foreach (var name in names)
        {
            // Matches the name case-insensitively as a whole word, not next to letters or digits;
            // a match taking longer than one second throws.
            var pattern = new Regex(
                "(?<![\\p{L}\\p{N}])" + Regex.Escape(name) + "(?![\\p{L}\\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));
            if (pattern.IsMatch(free))
            {
                found.Add(name);
                // Each found name becomes a `person:"..."` filter and is removed from the free
                // text so that shorter names cannot match it again.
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

            // Coverage counts are loaded only when semantic search is switched on; otherwise they
            // are null.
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
