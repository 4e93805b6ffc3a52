/*
 * Serves the administrator pages for search settings, translation, learned AI knowledge and the AI
 * servers, reading and writing the database through one short-lived context per call. Every public
 * method first goes through OpenAsync, which hands back a context only to a signed-in Ixvotix
 * administrator. Setting rows are staged with SearchSettings.SetAsync and written by one
 * SaveChangesAsync at the end of each method, while bulk updates and deletes run straight against
 * the database. Live server activity and evaluation progress come from the injected AiServerPool
 * and AiEvaluationRunner, not from stored rows.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// The search side of <c>/system</c> (semantic search, AI search, translation, learned knowledge)
/// and the AI servers of <c>/ai-servers</c>. Ixvotix administrators only.
/// </summary>
internal sealed class SearchAdminService(
    IDbContextFactory<IxvotixDbContext> contexts,
    IxvotixQueries sessions,
    AiServerPool pool,
    AiEvaluationRunner evaluations)
{
    /// <summary>
    /// Returns an open context only when the session is valid, the NameIdentifier claim parses as a
    /// numeric user id and that user is an Ixvotix administrator; otherwise returns null. The
    /// caller owns the returned context and must dispose it, which every caller does with await
    /// using.
    /// </summary>
    private async Task<IxvotixDbContext?> OpenAsync(ClaimsPrincipal? principal, CancellationToken ct)
    {
        // Any failed check yields null; the public methods turn that into "Forbidden" or a null
        // page.
        if (principal is null || !await sessions.IsSessionValidAsync(principal, ct)
            || !long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var user))
            return null;
        var db = await contexts.CreateDbContextAsync(ct);
        if ((await AccountRoles.LoadAsync(db, user, ct)).IsIxvotixAdmin) return db;
        // The context was already created for the role lookup, so it is disposed here before null
        // is returned to a non-administrator.
        await db.DisposeAsync();
        return null;
    }

    /// <summary>Adds the search sections to the system page that <see cref="AdminService"/> built.</summary>
    public async Task<SystemSettingsPage?> CompleteAsync(ClaimsPrincipal? principal, SystemSettingsPage? page, CancellationToken ct = default)
    {
        // A missing base page ends the call before any database work.
        if (page is null) return null;
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return null;
        var settings = await SearchSettings.LoadAsync(db, ct);
        // A missing or empty web state counts as "None", so only the exact value "Supported" turns
        // on the support flag below.
        var webState = settings.GetValueOrDefault("Semantic.WebState") is { Length: > 0 } state ? state : "None";
        // An engine's stored semantic result is shown only when it was measured with the current
        // SemanticText model or is being checked now; any other engine is reported as "None" with
        // an empty reason and no seconds.
        var engines = (await db.ExecutionEngine.AsNoTracking().OrderBy(x => x.Name).ToListAsync(ct))
            .Select(x => x.SemanticModel == SemanticText.ModelName || x.SemanticState == "Checking"
                ? new SemanticEngineState(x.Name, x.IsEnabled, x.SemanticState ?? "None", x.SemanticReason ?? "", x.SemanticSeconds)
                : new SemanticEngineState(x.Name, x.IsEnabled, "None", "", null))
            .ToList();
        // Counts the stored answers per model, leaving out rows without a model.
        var answers = await db.AiFindingMediaItem.AsNoTracking().Where(x => x.Model != null)
            .GroupBy(x => x.Model).Select(x => new { Model = x.Key, Count = x.Count() }).ToListAsync(ct);
        var descriptions = await db.MediaItemDescription.AsNoTracking()
            .GroupBy(x => x.Model).Select(x => new { Model = x.Key, Count = x.Count() }).ToListAsync(ct);
        // Joins both counts by model name, in name order, with 0 where a model appears in only one
        // table. Example: answers {A: 3} and descriptions {A: 2, B: 5} give (A, 3, 2) and (B, 0,
        // 5).
        var knowledge = answers.Select(x => x.Model).Union(descriptions.Select(x => x.Model)).Order()
            .Select(model => new AiKnowledgeModel(model,
                answers.FirstOrDefault(x => x.Model == model)?.Count ?? 0,
                descriptions.FirstOrDefault(x => x.Model == model)?.Count ?? 0))
            .ToList();
        // The stored API key is not returned: its field is sent as "" and only a flag tells
        // whether one is stored.
        return page with
        {
            Semantic = new SemanticSettings(SearchSettings.IsOn(settings), webState == "Supported", webState,
                settings.GetValueOrDefault("Semantic.WebReason") ?? "", engines, SearchSettings.Candidates(settings)),
            Translation = new TranslationSettings(settings.GetValueOrDefault("Translation.Enabled") == "1",
                settings.GetValueOrDefault("Translation.Address") ?? "", settings.GetValueOrDefault("Translation.Model") ?? "",
                "", !string.IsNullOrEmpty(settings.GetValueOrDefault("Translation.ApiKey")),
                settings.GetValueOrDefault("Translation.SendNames") == "1"),
            Knowledge = knowledge
        };
    }

    /// <summary>Saves the translation service and the AI search's candidate count. A blank key keeps the stored one.</summary>
    public async Task<WorkspaceAction> SaveAsync(ClaimsPrincipal? principal, TranslationSettings? translation, int? maxCandidates, CancellationToken ct = default)
    {
        // Input is checked before the database is opened, so malformed input gets "Invalid" even
        // before the permission check.
        var address = translation?.Address?.Trim() ?? "";
        var model = translation?.Model?.Trim() ?? "";
        // A null candidate count means "leave unchanged"; a given one must lie between 10 and 500.
        // Switching translation on needs both an address and a model, and a non-empty address must
        // be an absolute http or https address.
        if (maxCandidates is < SearchSettings.MinimumCandidates or > SearchSettings.MaximumCandidates
            || translation is not null && (address.Length > 500 || model.Length > 200 || (translation.ApiKey?.Length ?? 0) > 500
                || address.Length > 0 && !Web(address)
                || translation.Enabled && (address.Length == 0 || model.Length == 0)))
            return new WorkspaceAction("Invalid");
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return new WorkspaceAction("Forbidden");
        // The count is stored in invariant culture so that SearchSettings.Candidates can parse it
        // back.
        if (maxCandidates is { } count)
            await SearchSettings.SetAsync(db, "Search.MaxCandidates", count.ToString(CultureInfo.InvariantCulture), ct);
        // A null translation leaves every Translation.* row as it is.
        if (translation is not null)
        {
            await SearchSettings.SetAsync(db, "Translation.Enabled", translation.Enabled ? "1" : "0", ct);
            await SearchSettings.SetAsync(db, "Translation.Address", address, ct);
            await SearchSettings.SetAsync(db, "Translation.Model", model, ct);
            await SearchSettings.SetAsync(db, "Translation.SendNames", translation.SendNames ? "1" : "0", ct);
            // An empty key keeps the stored key.
            if (!string.IsNullOrEmpty(translation.ApiKey))
                await SearchSettings.SetAsync(db, "Translation.ApiKey", translation.ApiKey.Trim(), ct);
        }
        // SetAsync only stages the rows; this single save writes all of them.
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Saved");
    }

    /// <summary>Switches semantic search; on only after the web server's self-test passed.</summary>
    public async Task<WorkspaceAction> SetSemanticAsync(ClaimsPrincipal? principal, bool enabled, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return new WorkspaceAction("Forbidden");
        // Switching off is always allowed; switching on needs the web server's last self-test to
        // have stored "Supported".
        if (enabled && (await SearchSettings.LoadAsync(db, ct)).GetValueOrDefault("Semantic.WebState") != "Supported")
            return new WorkspaceAction("Invalid");
        await SearchSettings.SetAsync(db, "Semantic.Enabled", enabled ? "1" : "0", ct);
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Saved");
    }

    /// <summary>Asks the web server (<see cref="SearchBackground"/>) and the engines to test semantic search again.</summary>
    public async Task<WorkspaceAction> CheckSemanticAsync(ClaimsPrincipal? principal, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return new WorkspaceAction("Forbidden");
        // The request time is stored in round-trip ("O") form so that SearchSettings.Time can
        // parse it back.
        await SearchSettings.SetAsync(db, "Semantic.CheckRequested", SearchSettings.Format(DateTime.UtcNow), ct);
        // ExecuteUpdateAsync writes at once, outside the change tracker; only enabled engines are
        // marked. CompleteAsync shows a "Checking" engine's state whatever its model.
        await db.ExecutionEngine.Where(x => x.IsEnabled)
            .ExecuteUpdateAsync(set => set.SetProperty(x => x.SemanticState, "Checking"), ct);
        // Writes the CheckRequested row staged above.
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Saved");
    }

    /// <summary>
    /// Forgets what one model said: its answers and descriptions. Refused when the counts changed
    /// since the administrator confirmed them. The result's Id is the number of rows removed.
    /// </summary>
    public async Task<WorkspaceAction> DiscardKnowledgeAsync(ClaimsPrincipal? principal, AiKnowledgeDiscard discard, CancellationToken ct = default)
    {
        // A blank model name is rejected before the database is opened.
        if (string.IsNullOrWhiteSpace(discard.Model)) return new WorkspaceAction("Invalid");
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return new WorkspaceAction("Forbidden");
        var answers = db.AiFindingMediaItem.Where(x => x.Model == discard.Model);
        var descriptions = db.MediaItemDescription.Where(x => x.Model == discard.Model);
        // The counts and the deletes run in one transaction; an early return disposes it
        // uncommitted.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // Each count is compared only when the caller sent an expected value. Example: an expected
        // 3 answers against 4 stored now gives "Conflict" and deletes nothing.
        if (discard.ExpectedAnswers is { } expectedAnswers && await answers.CountAsync(ct) != expectedAnswers
            || discard.ExpectedDescriptions is { } expectedDescriptions && await descriptions.CountAsync(ct) != expectedDescriptions)
            return new WorkspaceAction("Conflict");
        // Both deletes run straight against the database; the returned number is the sum of the
        // answer rows and the description rows removed.
        var removed = await answers.ExecuteDeleteAsync(ct) + await descriptions.ExecuteDeleteAsync(ct);
        await transaction.CommitAsync(ct);
        return new WorkspaceAction("Discarded", removed);
    }

    /// <summary>
    /// Lists every AI server for the page, together with all tenants as choices.
    /// </summary>
    public async Task<AiServerPage?> ServersAsync(ClaimsPrincipal? principal, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return null;
        var tenants = await db.Tenant.AsNoTracking().OrderBy(x => x.Name).ThenBy(x => x.Id)
            .Select(x => new TenantOption(x.Id, x.Name)).ToListAsync(ct);
        var servers = await db.AiServer.AsNoTracking().Include(x => x.Tenants).OrderBy(x => x.Name).ThenBy(x => x.Id).ToListAsync(ct);
        return new AiServerPage(servers.Select(x =>
        {
            // The tenant ids are sorted, and the names are taken from the tenant list, so they
            // follow tenant name order; a stored key is reported only as present or absent.
            var ids = x.Tenants.Select(t => t.IdTenant).Order().ToList();
            // A server that has never been probed (null State) shows as "Unknown"; the evaluation
            // summary is read from its stored JSON when there is any.
            return new AiServerItem(x.Id, x.Name, x.Address, x.Interface, x.Model, !string.IsNullOrEmpty(x.ApiKey), x.IsEnabled,
                x.MaxConcurrent, x.State ?? "Unknown", x.StateReason, x.CheckedAt, ids,
                tenants.Where(t => ids.Contains(t.Id)).Select(t => t.Name).ToList(), pool.Active(x.Id),
                x.Profile, AiPrompts.Suggest(x.Model), AiPrompts.Find(x.Profile).Derive,
                x.Evaluation is { Length: > 0 } json ? JsonSerializer.Deserialize<AiEvaluationSummary>(json) : null,
                evaluations.Progress(x.Id));
        }).ToList(), tenants);
    }

    /// <summary>Adds (<paramref name="id"/> null) or changes a server. A blank key keeps the stored one.</summary>
    public async Task<WorkspaceAction> SaveServerAsync(ClaimsPrincipal? principal, long? id, AiServerInput input, CancellationToken ct = default)
    {
        var name = input.Name?.Trim() ?? "";
        var address = input.Address?.Trim().TrimEnd('/') ?? "";
        var model = input.Model?.Trim() ?? "";
        // Without a chosen profile, the one AiPrompts suggests for the model is used.
        var profile = input.Profile is { Length: > 0 } chosen ? chosen : AiPrompts.Suggest(model);
        // Limits: a name of 1–100 characters, an absolute http(s) address of up to 500, a model of
        // 1–200, a known interface, 1–64 concurrent requests, a known profile and a key of up to
        // 500 characters.
        if (name.Length is 0 or > 100 || address.Length > 500 || !Web(address) || model.Length is 0 or > 200
            || !AiInterfaces.All.Contains(input.Interface) || input.MaxConcurrent is < 1 or > 64
            || AiPrompts.All.All(x => x.Id != profile) || (input.ApiKey?.Length ?? 0) > 500)
            return new WorkspaceAction("Invalid");
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return new WorkspaceAction("Forbidden");
        // Duplicate tenant ids are dropped first, so [1, 1, 2] becomes [1, 2], and then both ids
        // must exist as tenants or the input is invalid.
        var tenants = (input.TenantIds ?? []).Distinct().ToList();
        if (await db.Tenant.CountAsync(x => tenants.Contains(x.Id), ct) != tenants.Count) return new WorkspaceAction("Invalid");
        // A given id loads the server with its tenant links; no id adds a new server that starts
        // as "Unknown".
        var server = id is { } existing
            ? await db.AiServer.Include(x => x.Tenants).SingleOrDefaultAsync(x => x.Id == existing, ct)
            : db.AiServer.Add(new AiServer { State = "Unknown", CreationDate = DateTime.UtcNow }).Entity;
        if (server is null) return new WorkspaceAction("NotFound");
        // A changed address, kind or model is unknown until the next probe.
        if (server.Address != address || server.Interface != input.Interface || server.Model != model)
        {
            server.State = "Unknown";
            server.StateReason = null;
        }
        server.Name = name;
        server.Address = address;
        server.Interface = input.Interface;
        server.Model = model;
        server.IsEnabled = input.Enabled;
        server.MaxConcurrent = input.MaxConcurrent;
        server.Profile = profile;
        // Removing the key takes precedence over a newly typed one; with neither, the stored key
        // stays.
        if (input.RemoveKey) server.ApiKey = null;
        else if (!string.IsNullOrEmpty(input.ApiKey)) server.ApiKey = input.ApiKey.Trim();
        // The tenant links are replaced as a whole by the submitted set.
        server.Tenants.Clear();
        foreach (var tenant in tenants) server.Tenants.Add(new AiServerTenant { IdTenant = tenant });
        await db.SaveChangesAsync(ct);
        // After the save, server.Id also holds the id of a newly added server.
        return new WorkspaceAction("Saved", server.Id);
    }

    public async Task<WorkspaceAction> DeleteServerAsync(ClaimsPrincipal? principal, long id, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return new WorkspaceAction("Forbidden");
        // The tenant links are loaded with the server so the context tracks them when the server
        // is removed.
        var server = await db.AiServer.Include(x => x.Tenants).SingleOrDefaultAsync(x => x.Id == id, ct);
        if (server is null) return new WorkspaceAction("NotFound");
        db.AiServer.Remove(server);
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Deleted");
    }

    /// <summary>Tries the typed address and model, with the typed key or else the stored one; saves nothing.</summary>
    public async Task<AiServerTestResult> TestServerAsync(ClaimsPrincipal? principal, long? id, AiServerInput input, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return new AiServerTestResult(false, "Forbidden");
        // The address is trimmed here but keeps its trailing slash, unlike in SaveServerAsync.
        var address = input.Address?.Trim() ?? "";
        if (!Web(address) || !AiInterfaces.All.Contains(input.Interface) || string.IsNullOrWhiteSpace(input.Model))
            return new AiServerTestResult(false, "Invalid");
        // Key order: none when removal is asked, else the typed key, else the key stored for an
        // existing id, else none; an unknown id also gives no key.
        var key = input.RemoveKey ? null
            : !string.IsNullOrEmpty(input.ApiKey) ? input.ApiKey.Trim()
            : id is { } existing ? await db.AiServer.Where(x => x.Id == existing).Select(x => x.ApiKey).SingleOrDefaultAsync(ct)
            : null;
        var result = await AiClient.TestAsync(address, input.Interface, input.Model.Trim(), key, ct);
        return new AiServerTestResult(result.Ok, result.Code, result.Detail);
    }

    /// <summary>Starts an evaluation in the background; the page shows its progress and, later, the result.</summary>
    public async Task<WorkspaceAction> EvaluateServerAsync(ClaimsPrincipal? principal, long id, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(principal, ct);
        if (db is null) return new WorkspaceAction("Forbidden");
        var server = await db.AiServer.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct);
        if (server is null) return new WorkspaceAction("NotFound");
        // Only interfaces for which AiInterfaces.Sees holds can be evaluated.
        if (!AiInterfaces.Sees(server.Interface)) return new WorkspaceAction("Invalid");
        // When the runner cannot start the evaluation, the answer is "InUse"; either way the
        // server id is returned.
        return new WorkspaceAction(evaluations.Start(server) ? "Started" : "InUse", id);
    }

    private static bool Web(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
}
