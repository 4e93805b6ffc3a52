/*
 * Maps the browser cookie sign-in routes and a bearer-token mobile API, along with the helpers
 * both use. Password login goes through AuthenticateAsync; when that returns a pending two-factor
 * sign-in, the pending data is serialized to JSON and protected with a time limit. It then travels
 * to the client as a cookie (web) or a JSON ticket (mobile), and the code step reads it back with
 * ReadPending before calling CompleteAsync. On the web, a trust cookie whose protected value
 * matches the pending user, stamp and clearance time lets login skip the code step. Protected
 * mobile routes pass through group filters that recheck the account on every request, turn
 * Forbidden workspace actions into 403, and flag tenant-scoped requests for inline thumbnails.
 * Database failures mostly become 503 responses or an "unavailable" login redirect instead of
 * escaping as exceptions.
 */
using System.Data.Common;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Authentication;
using System.Threading.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Ixvotix.Frontend.Shared.Services;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Cookie session and minimal stateless mobile API endpoints.</summary>
internal static class SessionEndpoints
{
    /// <summary>
    /// Bearer authentication scheme name. It appears in Results.SignIn, in the protected group's
    /// authorization policy and in the options lookup for the refresh token protector, so all three
    /// resolve the same registered scheme.
    /// </summary>
    internal const string MobileScheme = "Ixvotix.Mobile";

    /// <summary>
    /// Rate limiter policy name. RequireRateLimiting looks policies up by this exact string, so a
    /// policy must be registered under it. It covers both login steps, refresh, setup, password
    /// change and the two-factor confirm, disable and recovery-code routes.
    /// </summary>
    internal const string LoginLimit = "ixvotix-login";

    /// <summary>
    /// Shared by the web and mobile storage tests, the source image listing and the certificate
    /// domain check.
    /// </summary>
    internal const string StorageTestLimit = "ixvotix-storage-test";

    /// <summary>
    /// Applied to the original, zip, shared-thumbnail and shared-original media routes. The stream
    /// and signed-in thumbnail routes carry no limit.
    /// </summary>
    internal const string MediaItemLimit = "ixvotix-picture";

    /// <summary>Claim carrying the absolute session expiry ticks.</summary>
    internal const string ExpiryClaim = "ixvotix:session-ends";

    /// <summary>
    /// Holds the Base64 SHA-256 value produced by Stamp; MatchesStamp recomputes it from the
    /// account's current data and compares.
    /// </summary>
    internal const string StampClaim = "ixvotix:session-stamp";

    /// <summary>
    /// The __Host- prefix makes browsers accept the cookie only when it is Secure, has Path "/" and
    /// has no Domain. SecureCookie supplies exactly that.
    /// </summary>
    private const string PendingCookie = "__Host-Ixvotix-2fa";

    /// <summary>
    /// Stores a protected TrustValue string. It uses the same __Host- rules as the pending cookie.
    /// </summary>
    private const string TrustCookie = "__Host-Ixvotix-Trust";

    /// <summary>
    /// Data protection purpose for pending tickets. A payload protected under one purpose cannot be
    /// unprotected under another, so a trust cookie can never be replayed as a pending ticket, and
    /// the reverse also fails.
    /// </summary>
    private const string PendingPurpose = "Ixvotix.TwoFactor.Pending";

    /// <summary>
    /// Purpose string that isolates trust cookie payloads from pending tickets.
    /// </summary>
    private const string TrustPurpose = "Ixvotix.TwoFactor.Trust";

    internal static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(8);

    internal static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Used both as the protector expiry and as the cookie MaxAge, so the browser drops the cookie
    /// about when its payload stops unprotecting.
    /// </summary>
    internal static readonly TimeSpan TrustLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Five minutes, applied to both the ticket's protected expiry and the pending cookie's MaxAge.
    /// Past that point ReadPending returns null, so the web code step redirects with error=expired
    /// and the mobile code step answers 410.
    /// </summary>
    internal static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(5);

    /// <summary>Verifies a pending sign-in ticket, or <see langword="null"/> when it is tampered, stale, or missing.</summary>
    internal static PendingSignIn? ReadPending(IDataProtectionProvider protection, string? ticket)
    {
        // Null or empty tickets, and anything longer than 4096 characters, are rejected before any
        // cryptographic or JSON work is done.
        if (string.IsNullOrEmpty(ticket) || ticket.Length > 4096)
        {
            return null;
        }

        // Only the two expected failure kinds are swallowed; any other exception propagates to the
        // caller.
        try
        {
            // The time-limited protector's Unprotect throws CryptographicException for a payload
            // that is tampered, from a different purpose or past its expiry, and the catch below
            // maps each of those to null.
            var protector = protection.CreateProtector(PendingPurpose).ToTimeLimitedDataProtector();
            // A ticket whose protected JSON is the literal null also deserializes to null, so
            // callers see it the same way as a rejected ticket.
            return JsonSerializer.Deserialize<PendingSignIn>(protector.Unprotect(ticket));
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Signs a pending sign-in ticket for the redirect/JSON round trip.</summary>
    internal static string WritePending(IDataProtectionProvider protection, PendingSignIn pending)
    {
        // Serializes the whole PendingSignIn and seals it with PendingLifetime. The same string
        // goes into the web cookie and the mobile TwoFactorChallenge body, and ReadPending is the
        // only reader.
        var protector = protection.CreateProtector(PendingPurpose).ToTimeLimitedDataProtector();
        return protector.Protect(JsonSerializer.Serialize(pending), PendingLifetime);
    }

    /// <summary>Binds the trust cookie to the current security stamp, clearance window, and account.</summary>
    private static string TrustValue(PendingSignIn pending) =>
        FormattableString.Invariant($"{pending.User}|{pending.Stamp}|{pending.TwoFactorSince.Ticks}");

    /// <summary>
    /// Returns true only when the trust cookie unprotects to exactly TrustValue(pending). A change
    /// in user, stamp or TwoFactorSince changes that string, so an older cookie no longer matches
    /// and the code step is required again.
    /// </summary>
    private static bool IsTrusted(HttpContext context, IDataProtectionProvider protection, PendingSignIn pending)
    {
        var ticket = context.Request.Cookies[TrustCookie];
        // A missing cookie fails this pattern, and so does one of 4096 characters or more; only
        // lengths 1 through 4095 go on to unprotecting.
        if (ticket is not { Length: > 0 and < 4096 })
        {
            return false;
        }

        try
        {
            var protector = protection.CreateProtector(TrustPurpose).ToTimeLimitedDataProtector();
            // Plain ordinal string equality between the decrypted value and the freshly built one;
            // the comparison is only reached after the payload has passed authenticated
            // decryption.
            return protector.Unprotect(ticket) == TrustValue(pending);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shared options for both cookies. It is also passed with TimeSpan.Zero when deleting, so the
    /// deletion carries the same Path, Secure and SameSite attributes as the original and the
    /// browser replaces the right cookie.
    /// </summary>
    private static CookieOptions SecureCookie(TimeSpan lifetime) => new()
    {
        HttpOnly = true,
        Secure = true,
        SameSite = SameSiteMode.Strict,
        Path = "/",
        MaxAge = lifetime,
        IsEssential = true
    };

    /// <summary>Whether a cookie session still falls inside its absolute lifetime.</summary>
    internal static bool IsCurrent(this ClaimsPrincipal principal)
    {
        // A null Identity or an unauthenticated one short-circuits to false before any claim is
        // read.
        if (principal.Identity?.IsAuthenticated != true)
        {
            return false;
        }

        // The expiry claim is parsed as a long and compared with the current Unix time in seconds,
        // so it must be written in seconds. A missing or non-numeric claim fails TryParse and
        // counts as expired, and an expiry equal to the current second is already past because the
        // test is strictly greater.
        return long.TryParse(principal.FindFirstValue(ExpiryClaim), out var ends)
            && ends > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>Derives the session stamp from the account's security stamp and password hash.</summary>
    internal static string Stamp(string securityStamp, string passwordHash) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(securityStamp + "\n" + passwordHash)));

    /// <summary>Whether the principal's stamp claim matches the account's current stamp.</summary>
    internal static bool MatchesStamp(ClaimsPrincipal principal, string securityStamp, string passwordHash)
    {
        // A principal without the stamp claim never matches.
        var claimed = principal.FindFirstValue(StampClaim);
        // FixedTimeEquals takes the same time wherever the bytes first differ and returns false
        // outright for unequal lengths; a genuine stamp is always 44 Base64 characters, the length
        // of an encoded SHA-256 digest.
        return claimed is not null
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(claimed),
                Encoding.ASCII.GetBytes(Stamp(securityStamp, passwordHash)));
    }

    /// <summary>Revokes suspended or removed accounts during cookie validation.</summary>
    internal static async Task ValidateCookieAsync(CookieValidatePrincipalContext context)
    {
        // Resolved from the request's services on each validation, because this static callback
        // has no constructor to receive it.
        var queries = context.HttpContext.RequestServices.GetRequiredService<IxvotixQueries>();
        try
        {
            // A null principal skips the query and falls through to rejection, as does any
            // principal IsSessionValidAsync declines.
            if (context.Principal is { } principal && await queries.IsSessionValidAsync(principal, context.HttpContext.RequestAborted))
            {
                // The session stays valid and the cookie is left untouched.
                return;
            }
        }
        catch (DbException)
        {
            // The account is not revoked for an unreadable database.
            return;
        }

        // RejectPrincipal only discards the principal for this request; SignOutAsync also clears
        // the cookie, so later requests do not carry it again.
        context.RejectPrincipal();
        await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    }

    /// <summary>Registers login, two-factor, logout, dashboard, and bearer-token endpoints.</summary>
    public static void MapIxvotixSessions(this WebApplication app)
    {
        // Both web login steps read form posts and share the login rate limit with the mobile
        // login routes.
        app.MapPost("/session/login", WebLoginAsync).RequireRateLimiting(LoginLimit);
        app.MapPost("/session/login/code", WebCodeAsync).RequireRateLimiting(LoginLimit);
        app.MapPost("/session/setup", WebFirstSetupAsync).RequireRateLimiting(LoginLimit);
        app.MapPost("/session/storage/test", WebStorageTestAsync).RequireRateLimiting(StorageTestLimit);
        // Tenant and picture ids are bound from the route as longs, so a non-numeric segment does
        // not match this route at all.
        app.MapGet("/media/original/{tenant:long}/{picture:long}", (long tenant, long picture, HttpContext context, MediaItemFiles files) =>
            files.OriginalAsync(context, tenant, picture)).RequireRateLimiting(MediaItemLimit);
        // The optional token query value is passed through unchanged, and this route has no rate
        // limit.
        app.MapGet("/media/stream/{tenant:long}/{item:long}", (long tenant, long item, string? token, HttpContext context, MediaItemFiles files) =>
            files.StreamAsync(context, tenant, item, token));
        // ids is a required query string; a request without it fails parameter binding with 400
        // before ZipAsync runs.
        app.MapGet("/media/zip/{tenant:long}", (long tenant, string ids, HttpContext context, MediaItemFiles files) =>
            files.ZipAsync(context, tenant, ids)).RequireRateLimiting(MediaItemLimit);
        app.MapGet("/media/thumbnail/{tenant:long}/{picture:long}", (long tenant, long picture,
            HttpContext context, MediaItemFiles files) => files.ThumbnailAsync(context, tenant, picture));
        // Share routes take a token from the path instead of a tenant and are handed to
        // MediaItemFiles together with the raw token.
        app.MapGet("/share/{token}/thumbnail/{picture:long}",
            (string token, long picture, HttpContext context, MediaItemFiles files) =>
                files.SharedThumbnailAsync(context, token, picture)).RequireRateLimiting(MediaItemLimit);
        app.MapGet("/share/{token}/original/{picture:long}",
            (string token, long picture, HttpContext context, MediaItemFiles files) =>
                files.SharedOriginalAsync(context, token, picture)).RequireRateLimiting(MediaItemLimit);
        // The antiforgery check runs first, so a cross-site post changes nothing and gets 400.
        app.MapPost("/session/logout", async (HttpContext context, IAntiforgery antiforgery, IxvotixQueries queries, ILogger<IxvotixQueries> logger) =>
        {
            if (!await antiforgery.IsRequestValidAsync(context))
            {
                return Results.BadRequest();
            }

            // The RevokeAsync result is ignored here: the cookie is signed out and the browser
            // redirected even when the database could not record the revocation.
            await RevokeAsync(context, queries, logger);
            await context.SignOutAsync("Cookies");
            return Results.LocalRedirect($"{context.Request.PathBase}/login");
        });
        // Login, code, refresh and setup status sit directly on this group and need no bearer
        // token.
        var mobile = app.MapGroup("/api/mobile");
        mobile.MapPost("/login", MobileLoginAsync).RequireRateLimiting(LoginLimit);
        mobile.MapPost("/login/code", MobileCodeAsync).RequireRateLimiting(LoginLimit);
        mobile.MapPost("/refresh", MobileRefreshAsync).RequireRateLimiting(LoginLimit);
        // Setup status can be asked before any account exists.
        mobile.MapGet("/setup/status", GetSetupStatusAsync);
        // Only the MobileScheme bearer handler authenticates this group, so a browser cookie
        // session alone does not satisfy it. The trailing underscore exists because protected is a
        // C# keyword.
        var protected_ = mobile.MapGroup("").RequireAuthorization(policy => policy
            .AddAuthenticationSchemes(MobileScheme)
            .RequireAuthenticatedUser());
        // Group filters run in the order they are added, with the first outermost, so this account
        // check runs before the Forbidden mapping and before every handler in this group and in
        // the nested scoped group. A database error here answers 503 instead of letting the
        // request through.
        protected_.AddEndpointFilter(async (invocation, next) =>
        {
            // A refresh token must not outlive a suspended or removed account.
            var http = invocation.HttpContext;
            var queries = http.RequestServices.GetRequiredService<IxvotixQueries>();
            try
            {
                if (!await queries.IsSessionValidAsync(http.User, http.RequestAborted))
                {
                    return Results.Unauthorized();
                }
            }
            catch (DbException)
            {
                return Results.StatusCode(503);
            }

            return await next(invocation);
        });
        protected_.MapGet("/dashboard", MobileDashboardAsync);
        // With no tenant given, the choice of workspace is left to SelectionAsync; a null
        // selection becomes 403 through WorkspaceResult.
        protected_.MapGet("/workspace", async (long? tenant, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.SelectionAsync(context.User, tenant, context.RequestAborted)));
        // Inner filter that looks at the handler's returned object. A WorkspaceAction whose Code
        // is "Forbidden" is resent as JSON with status 403 and the same body, and every other
        // result passes through unchanged. Because it sits inside the account check, the 401 and
        // 503 answers from that check never reach it.
        protected_.AddEndpointFilter(async (invocation, next) =>
        {
            var result = await next(invocation);
            return result is WorkspaceAction { Code: "Forbidden" } denied
                ? Results.Json(denied, statusCode: StatusCodes.Status403Forbidden)
                : result;
        });
        // Every route below receives the tenant id from this prefix and inherits the group's
        // authorization and both filters.
        var scoped = protected_.MapGroup("/workspace/{tenant:long}");
        scoped.AddEndpointFilter(async (invocation, next) =>
        {
            // Sets the flag on the TenantWorkspaceService taken from this request's services
            // before the handler runs. It reaches the handler only when the handler's injected
            // parameter resolves to that same instance.
            invocation.HttpContext.RequestServices.GetRequiredService<TenantWorkspaceService>().InlineThumbnails = true;
            return await next(invocation);
        });
        // requestId and jobId are optional query values passed through to ActivityAsync, null when
        // absent.
        scoped.MapGet("/activity", async (long tenant, long? requestId, long? jobId, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.ActivityAsync(context.User, tenant, requestId, jobId, context.RequestAborted)));
        scoped.MapPost("/requests", (long tenant, NewExecution request, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.CreateAsync(context.User, tenant, request, context.RequestAborted));
        scoped.MapPost("/requests/{requestId:long}/cancel", (long tenant, long requestId,
                HttpContext context, TenantWorkspaceService workspace) =>
            workspace.CancelAsync(context.User, tenant, requestId, context.RequestAborted));
        // Absent query and skip become an empty string and 0. Only the exact, case-sensitive mode
        // "Semantic" selects semantic search; "semantic", absent or any other text becomes
        // "Standard".
        scoped.MapGet("/media-items", async (long tenant, string? query, int? skip, string? mode,
                HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.SearchAsync(context.User, tenant, query ?? "",
                context.RequestAborted, skip ?? 0, mode == "Semantic" ? "Semantic" : "Standard")));
        scoped.MapGet("/search/modes", async (long tenant, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.SearchAvailabilityAsync(context.User, tenant, context.RequestAborted)));
        // The started search is reported through WorkspaceResult, so a null answer from
        // StartAiSearchAsync becomes 403. The id in the follow-up routes is a free string rather
        // than a long.
        scoped.MapPost("/ai-searches", async (long tenant, AiSearchRequest request,
                HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.StartAiSearchAsync(context.User, tenant, request, context.RequestAborted)));
        scoped.MapGet("/ai-searches/{id}", async (long tenant, string id, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.AiSearchAsync(context.User, tenant, id, context.RequestAborted)));
        scoped.MapPost("/ai-searches/{id}/cancel", async (long tenant, string id,
                HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.CancelAiSearchAsync(context.User, tenant, id, context.RequestAborted)));
        // Returns the service result directly, so a Forbidden WorkspaceAction is turned into 403
        // by the group filter instead of by WorkspaceResult.
        scoped.MapPut("/ai-findings/{finding:long}/media-items/{picture:long}", (long tenant, long finding, long picture,
                AiFindingCorrection correction, HttpContext context, TenantWorkspaceService workspace) =>
            workspace.CorrectAiFindingAsync(context.User, tenant, finding, picture, correction, context.RequestAborted));
        scoped.MapGet("/executions/{execution:long}/devices", async (long tenant, long execution,
                HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.CaptureDevicesAsync(context.User, tenant, execution, context.RequestAborted)));
        // Preview and start take the same TimeCorrectionInput body; only the start route also
        // requires a timeZone query string, whose absence fails binding with 400.
        scoped.MapPost("/executions/{execution:long}/time-correction/preview", async (long tenant, long execution,
                TimeCorrectionInput input, HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.TimeCorrectionPreviewAsync(context.User, tenant, execution, input, context.RequestAborted)));
        scoped.MapPost("/executions/{execution:long}/time-correction", (long tenant, long execution,
                TimeCorrectionInput input, string timeZone, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.StartTimeCorrectionAsync(context.User, tenant, execution, input, timeZone, context.RequestAborted));
        scoped.MapGet("/ai-findings", async (long tenant, HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.AiFindingsAsync(context.User, tenant, context.RequestAborted)));
        scoped.MapPut("/ai-findings/{finding:long}", (long tenant, long finding, AiFindingFlags flags,
                HttpContext context, TenantWorkspaceService workspace) =>
            workspace.SetAiFindingAsync(context.User, tenant, finding, flags, context.RequestAborted));
        scoped.MapPost("/media-items/tag", (long tenant, MediaItemTagging input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.TagMediaItemsAsync(context.User, tenant, input, context.RequestAborted));
        // A null group list means the caller may not see this tenant and becomes 403; otherwise
        // the sequence is copied into an array before serializing.
        scoped.MapGet("/faces/groups", async (long tenant, HttpContext context,
                TenantWorkspaceService workspace) =>
            (await workspace.FaceGroupsAsync(context.User, tenant, context.RequestAborted)) is { } groups
                ? Results.Ok(groups.ToArray())
                : Results.StatusCode(StatusCodes.Status403Forbidden));
        scoped.MapPost("/faces/name", (long tenant, FaceNaming input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.NameFacesAsync(context.User, tenant, input, context.RequestAborted));
        // skip defaults to 0 when the query value is absent.
        scoped.MapGet("/problems", async (long tenant, int? skip, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.ProblemsAsync(context.User, tenant, skip ?? 0, context.RequestAborted)));
        // Acknowledge and delete take the same MediaItemSelection body.
        scoped.MapPost("/problems/acknowledge", (long tenant, MediaItemSelection selection,
                HttpContext context, TenantWorkspaceService workspace) =>
            workspace.AcknowledgeProblemsAsync(context.User, tenant, selection, context.RequestAborted));
        scoped.MapGet("/media-items/{picture:long}", async (long tenant, long picture,
                HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.MediaItemDetailsAsync(context.User, tenant, picture, context.RequestAborted)));
        scoped.MapPost("/media-items/delete", (long tenant, MediaItemSelection selection,
                HttpContext context, TenantWorkspaceService workspace) =>
            workspace.DeleteMediaItemsAsync(context.User, tenant, selection, context.RequestAborted));
        scoped.MapGet("/settings", async (long tenant, HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.SettingsAsync(context.User, tenant, context.RequestAborted)));
        scoped.MapPut("/settings", (long tenant, TenantPreferences settings, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.SaveSettingsAsync(context.User, tenant, settings, context.RequestAborted));
        // Paging and search values go through BuildListQuery so that absent values get the shared
        // defaults.
        scoped.MapGet("/events", async (long tenant, int? skip, int? take, string? search, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.EventsAsync(context.User, tenant, BuildListQuery(skip, take, search), context.RequestAborted)));
        // Create and update share SaveEventAsync: POST passes a null id to add a new event, PUT
        // passes the route id. Tags and rule sets follow the same pattern.
        scoped.MapPost("/events", (long tenant, EventInput input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.SaveEventAsync(context.User, tenant, null, input, context.RequestAborted));
        scoped.MapPut("/events/{id:long}", (long tenant, long id, EventInput input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.SaveEventAsync(context.User, tenant, id, input, context.RequestAborted));
        scoped.MapGet("/tags", async (long tenant, int? skip, int? take, string? search, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.TagsAsync(context.User, tenant, BuildListQuery(skip, take, search), context.RequestAborted)));
        scoped.MapPost("/tags", (long tenant, TagInput input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.SaveTagAsync(context.User, tenant, null, input, context.RequestAborted));
        scoped.MapPut("/tags/{id:long}", (long tenant, long id, TagInput input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.SaveTagAsync(context.User, tenant, id, input, context.RequestAborted));
        scoped.MapGet("/persons", async (long tenant, int? skip, int? take, string? search, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.PersonsAsync(context.User, tenant, BuildListQuery(skip, take, search), context.RequestAborted)));
        scoped.MapPut("/persons/{id:long}", (long tenant, long id, PersonInput input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.SavePersonAsync(context.User, tenant, id, input, context.RequestAborted));
        scoped.MapPost("/persons/learn", (long tenant, PersonLearn input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.LearnPersonAsync(context.User, tenant, input, context.RequestAborted));
        scoped.MapGet("/rulesets", async (long tenant, int? skip, int? take, string? search, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.RuleSetsAsync(context.User, tenant, BuildListQuery(skip, take, search), context.RequestAborted)));
        // id is optional, so the editor can be requested without an existing rule set.
        scoped.MapGet("/rulesets/editor", async (long tenant, long? id, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.RuleSetAsync(context.User, tenant, id, context.RequestAborted)));
        scoped.MapPost("/rulesets", (long tenant, RuleSetInput input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.SaveRuleSetAsync(context.User, tenant, null, input, context.RequestAborted));
        scoped.MapPut("/rulesets/{id:long}", (long tenant, long id, RuleSetInput input, HttpContext context,
                TenantWorkspaceService workspace) =>
            workspace.SaveRuleSetAsync(context.User, tenant, id, input, context.RequestAborted));
        // kind is any single path segment and is handed on unchecked; because literal segments
        // outrank parameters in routing, fixed routes such as /events/{id} still win for their own
        // paths.
        scoped.MapGet("/{kind}/{id:long}/media-items", async (long tenant, string kind, long id,
                int? skip, int? take, string? search, HttpContext context, TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.LinkedMediaItemsAsync(context.User, tenant, kind, id,
                BuildListQuery(skip, take, search), context.RequestAborted)));
        scoped.MapGet("/{kind}/{id:long}/usage", async (long tenant, string kind, long id,
                HttpContext context, TenantWorkspaceService workspace) =>
            (await workspace.UsageAsync(context.User, tenant, kind, id, context.RequestAborted)) is { } usage
                ? Results.Ok(usage.ToArray())
                : Results.StatusCode(StatusCodes.Status403Forbidden));
        // rebase is true only when the query explicitly says true; an absent or false value passes
        // false.
        scoped.MapDelete("/{kind}/{id:long}", (long tenant, string kind, long id, bool? rebase,
                HttpContext context, TenantWorkspaceService workspace) =>
            workspace.DeleteCatalogEntryAsync(context.User, tenant, kind, id, rebase == true, context.RequestAborted));
        // Shares the storage test rate limit.
        scoped.MapGet("/sources/images", async (long tenant, HttpContext context,
                TenantWorkspaceService workspace) =>
            WorkspaceResult(await workspace.SourceImagesAsync(context.User, tenant, context.RequestAborted)))
                .RequireRateLimiting(StorageTestLimit);
        protected_.MapGet("/engines", async (HttpContext context, EngineService engines) =>
            WorkspaceResult(await engines.PageAsync(context.User, context.RequestAborted)));
        // Unlike the WorkspaceResult routes, this always answers 200 with whatever SupportAsync
        // returns, null included.
        protected_.MapGet("/engines/support", async (long? tenant, HttpContext context, EngineService engines) =>
            Results.Ok(await engines.SupportAsync(context.User, tenant, context.RequestAborted)));
        protected_.MapGet("/engines/{id:long}", async (long id, HttpContext context, EngineService engines) =>
            WorkspaceResult(await engines.DetailsAsync(context.User, id, context.RequestAborted)));
        protected_.MapPut("/engines/{id:long}", (long id, EngineChange change, HttpContext context,
                EngineService engines) => engines.SaveAsync(context.User, id, change, context.RequestAborted));
        protected_.MapDelete("/engines/{id:long}", (long id, HttpContext context,
                EngineService engines) => engines.DeleteAsync(context.User, id, context.RequestAborted));
        // no-store keeps the test result out of caches. The session is checked again here even
        // though the group filter already checked it, and only callers who manage at least one
        // tenant may run a test.
        protected_.MapPost("/storage/test", async (StorageTestRequest request, HttpContext context,
                IxvotixQueries queries,
                EngineConnection engine, ILogger<EngineConnection> logger) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            try
            {
                var cancellation = context.RequestAborted;
                if (!await queries.IsSessionValidAsync(context.User, cancellation))
                {
                    return Results.Unauthorized();
                }

                if (!await queries.ManagesAnyTenantAsync(context.User, cancellation))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                // The test runs against the connection details built from the body by ToStorage;
                // CountImages is passed along as the request sets it.
                return Results.Ok(await engine.TestAsync(request.ToStorage(), cancellation, request.CountImages));
            }
            catch (DbException exception)
            {
                logger.LogError(exception, "Ixvotix storage test failed.");
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
        }).RequireRateLimiting(StorageTestLimit);
        // Bearer tokens have no cookie to clear, so the answer only reports whether
        // RevokeSessionsAsync succeeded: 204 on success, 503 when the database failed.
        protected_.MapPost("/logout", async (HttpContext context, IxvotixQueries queries, ILogger<IxvotixQueries> logger) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return await RevokeAsync(context, queries, logger) ? Results.NoContent() : Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        });
        protected_.MapGet("/accounts", async (long? tenant, HttpContext context, AccountService accounts) =>
            WorkspaceResult(await accounts.PageAsync(context.User, tenant, context.RequestAborted)));
        // POST passes a null id to create an account; PUT passes the route id to update one
        // through the same SaveAccountAsync.
        protected_.MapPost("/accounts", (AccountInput input, HttpContext context, AccountService accounts) =>
            accounts.SaveAccountAsync(context.User, null, input, context.RequestAborted));
        protected_.MapPut("/accounts/{id:long}", (long id, AccountInput input, HttpContext context, AccountService accounts) =>
            accounts.SaveAccountAsync(context.User, id, input, context.RequestAborted));
        protected_.MapDelete("/accounts/{id:long}", (long id, HttpContext context, AccountService accounts) =>
            accounts.DeleteAccountAsync(context.User, id, context.RequestAborted));
        // Schedules, invitations and shares hang off the scoped group, so they get the tenant from
        // the path and the inline-thumbnail flag.
        scoped.MapGet("/schedules", async (long tenant, HttpContext context, AdminService admin) =>
            WorkspaceResult(await admin.SchedulesAsync(context.User, tenant, context.RequestAborted)));
        scoped.MapPost("/schedules", (long tenant, ScheduleInput input, HttpContext context, AdminService admin) =>
            admin.SaveScheduleAsync(context.User, tenant, null, input, context.RequestAborted));
        scoped.MapPut("/schedules/{id:long}", (long tenant, long id, ScheduleInput input, HttpContext context, AdminService admin) =>
            admin.SaveScheduleAsync(context.User, tenant, id, input, context.RequestAborted));
        scoped.MapDelete("/schedules/{id:long}", (long tenant, long id, HttpContext context, AdminService admin) =>
            admin.DeleteScheduleAsync(context.User, tenant, id, context.RequestAborted));
        scoped.MapGet("/invitations", async (long tenant, HttpContext context, AdminService admin) =>
            (await admin.InvitationsAsync(context.User, tenant, context.RequestAborted)) is { } invitations
                ? Results.Ok(invitations.ToArray())
                : Results.StatusCode(StatusCodes.Status403Forbidden));
        // The body's Role and Days are passed to the service as separate values.
        scoped.MapPost("/invitations", (long tenant, InvitationRequest request, HttpContext context, AdminService admin) =>
            admin.CreateInvitationAsync(context.User, tenant, request.Role, request.Days, context.RequestAborted));
        scoped.MapDelete("/invitations/{id:long}", (long tenant, long id, HttpContext context, AdminService admin) =>
            admin.RevokeInvitationAsync(context.User, tenant, id, context.RequestAborted));
        scoped.MapGet("/events/{eventId:long}/shares", async (long tenant, long eventId, HttpContext context, AdminService admin) =>
            (await admin.ShareLinksAsync(context.User, tenant, eventId, context.RequestAborted)) is { } links
                ? Results.Ok(links.ToArray())
                : Results.StatusCode(StatusCodes.Status403Forbidden));
        // Share links are created per event but revoked by share id under the same tenant prefix.
        scoped.MapPost("/events/{eventId:long}/shares", (long tenant, long eventId, ShareRequest request, HttpContext context, AdminService admin) =>
            admin.CreateShareLinkAsync(context.User, tenant, eventId, request.Days, context.RequestAborted));
        scoped.MapDelete("/shares/{id:long}", (long tenant, long id, HttpContext context, AdminService admin) =>
            admin.RevokeShareLinkAsync(context.User, tenant, id, context.RequestAborted));
        // The admin system page is loaded first and then passed through
        // SearchAdminService.CompleteAsync, which returns the final value; a null from
        // CompleteAsync becomes 403.
        protected_.MapGet("/system", async (HttpContext context, AdminService admin, SearchAdminService search) =>
            WorkspaceResult(await search.CompleteAsync(context.User,
                await admin.SystemAsync(context.User, context.RequestAborted),
                context.RequestAborted)));
        // Saves in two stages: backup and mail first, then translation and candidate settings only
        // when the first stage returns Code "Saved". A failure in the first stage is returned as
        // is and skips the second; a failure in the second stage leaves the first one saved.
        protected_.MapPut("/system", async (SystemSettingsInput input, HttpContext context,
                AdminService admin, SearchAdminService search) =>
        {
            var saved = await admin.SaveSystemAsync(context.User, input.Backup, input.Mail,
                context.RequestAborted);
            return saved.Code == "Saved"
                ? await search.SaveAsync(context.User, input.Translation, input.MaxCandidates,
                    context.RequestAborted)
                : saved;
        });
        protected_.MapPut("/system/semantic", (SemanticSwitch input, HttpContext context,
                SearchAdminService search) =>
            search.SetSemanticAsync(context.User, input.Enabled, context.RequestAborted));
        protected_.MapPost("/system/semantic/check", (HttpContext context, SearchAdminService search) =>
            search.CheckSemanticAsync(context.User, context.RequestAborted));
        protected_.MapPost("/system/ai-knowledge/discard", (AiKnowledgeDiscard discard, HttpContext context,
                SearchAdminService search) =>
            search.DiscardKnowledgeAsync(context.User, discard, context.RequestAborted));
        // Reports the server's current UTC time as Unix milliseconds.
        protected_.MapGet("/time", () => Results.Ok(
            new ServerTime(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
        protected_.MapGet("/ai-servers", async (HttpContext context, SearchAdminService search) =>
            WorkspaceResult(await search.ServersAsync(context.User, context.RequestAborted)));
        protected_.MapPost("/ai-servers", (AiServerInput input, HttpContext context, SearchAdminService search) =>
            search.SaveServerAsync(context.User, null, input, context.RequestAborted));
        protected_.MapPut("/ai-servers/{id:long}", (long id, AiServerInput input, HttpContext context,
                SearchAdminService search) => search.SaveServerAsync(context.User, id, input, context.RequestAborted));
        protected_.MapDelete("/ai-servers/{id:long}", (long id, HttpContext context, SearchAdminService search) =>
            search.DeleteServerAsync(context.User, id, context.RequestAborted));
        // id is an optional query value, so a server can be tested from its form input before it
        // is saved.
        protected_.MapPost("/ai-servers/test", (long? id, AiServerInput input, HttpContext context,
                SearchAdminService search) => search.TestServerAsync(context.User, id, input,
            context.RequestAborted));
        protected_.MapPost("/ai-servers/{id:long}/evaluate", (long id, HttpContext context,
                SearchAdminService search) => search.EvaluateServerAsync(context.User, id,
            context.RequestAborted));
        protected_.MapPost("/system/mailtest", (HttpContext context, AdminService admin) =>
            admin.RequestTestMailAsync(context.User, context.RequestAborted));
        protected_.MapPut("/account/profile", (ProfileInput input, HttpContext context, AccountService accounts) =>
            accounts.SaveProfileAsync(context.User, input, context.RequestAborted));
        // The password change uses the login rate limit, like the other credential-checking
        // routes.
        protected_.MapPost("/account/password", (PasswordChange change, HttpContext context,
            AccountService accounts) =>
                accounts.ChangePasswordAsync(context.User, change, context.RequestAborted))
            .RequireRateLimiting(LoginLimit);
        protected_.MapGet("/account/two-factor", async (HttpContext context, TwoFactorService twoFactor) =>
            WorkspaceResult(await twoFactor.StatusAsync(context.User, context.RequestAborted)));
        // no-store because the setup answer may carry enrollment secrets that must not be cached.
        protected_.MapPost("/account/two-factor/setup", async (HttpContext context, TwoFactorService twoFactor) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return WorkspaceResult(await twoFactor.BeginAsync(context.User, context.RequestAborted));
        });
        // Confirming, disabling and renewing recovery codes all check a secret the user supplies,
        // so they share the login limit; confirm and renew also forbid caching.
        protected_.MapPost("/account/two-factor/confirm", async (TwoFactorConfirm input, HttpContext context,
            TwoFactorService twoFactor) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return await twoFactor.ConfirmAsync(context.User, input, context.RequestAborted);
        }).RequireRateLimiting(LoginLimit);
        protected_.MapPost("/account/two-factor/disable", (TwoFactorPassword input, HttpContext context,
            TwoFactorService twoFactor) => twoFactor.DisableAsync(context.User, input, context.RequestAborted))
            .RequireRateLimiting(LoginLimit);
        protected_.MapPost("/account/two-factor/recovery-codes", async (TwoFactorPassword input,
            HttpContext context, TwoFactorService twoFactor) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return await twoFactor.RenewCodesAsync(context.User, input, context.RequestAborted);
        }).RequireRateLimiting(LoginLimit);
        // Resets two-factor on the account given by the route id, not on the caller's own account.
        protected_.MapDelete("/accounts/{id:long}/two-factor", (long id, HttpContext context,
            TwoFactorService twoFactor) => twoFactor.ResetAsync(context.User, id, context.RequestAborted));
        protected_.MapGet("/system/certificates", async (HttpContext context, CertificateService certificates) =>
            WorkspaceResult(await certificates.PageAsync(context.User, context.RequestAborted)));
        protected_.MapPost("/system/certificates", (CertificateRequestInput input, HttpContext context, CertificateService certificates) =>
            certificates.RequestAsync(context.User, input, context.RequestAborted));
        // Domain checks share the storage test rate limit.
        protected_.MapPost("/system/certificates/check",
            async (CertificateCheckRequest input, HttpContext context, CertificateService certificates) =>
            WorkspaceResult(await certificates.CheckAsync(context.User, input.Domains, context.RequestAborted)))
            .RequireRateLimiting(StorageTestLimit);
        protected_.MapPost("/system/certificates/upload", (CertificateUpload input, HttpContext context, CertificateService certificates) =>
            certificates.UploadAsync(context.User, input, context.RequestAborted));
        protected_.MapPost("/system/certificates/{id:long}/renew", (long id, HttpContext context, CertificateService certificates) =>
            certificates.RenewAsync(context.User, id, context.RequestAborted));
        protected_.MapPut("/system/certificates/{id:long}/auto-renew", (long id, CertificateAutoRenew input, HttpContext context, CertificateService certificates) =>
            certificates.SetAutoRenewAsync(context.User, id, input.Enabled, context.RequestAborted));
        protected_.MapPost("/system/certificates/{id:long}/activate", (long id, HttpContext context, CertificateService certificates) =>
            certificates.ActivateAsync(context.User, id, context.RequestAborted));
        // The default certificate is activated by passing a null id to the same ActivateAsync used
        // for stored certificates.
        protected_.MapPost("/system/certificates/default/activate", (HttpContext context, CertificateService certificates) =>
            certificates.ActivateAsync(context.User, null, context.RequestAborted));
        protected_.MapDelete("/system/certificates/{id:long}", (long id, HttpContext context, CertificateService certificates) =>
            certificates.DeleteAsync(context.User, id, context.RequestAborted));
        protected_.MapGet("/system/certificates/{id:long}/download", async (long id, HttpContext context, CertificateService certificates) =>
            WorkspaceResult(await certificates.DownloadAsync(context.User, id, context.RequestAborted)));
        protected_.MapGet("/system/two-factor", async (HttpContext context, TwoFactorService twoFactor) =>
            WorkspaceResult(await twoFactor.LoadPolicyAsync(context.User, context.RequestAborted)));
        protected_.MapPut("/system/two-factor", (TwoFactorPolicy policy, HttpContext context, TwoFactorService twoFactor) =>
            twoFactor.SavePolicyAsync(context.User, policy, context.RequestAborted));
        // Membership changes are tenant-scoped and go through AccountService rather than
        // AdminService.
        scoped.MapPut("/members", (long tenant, MemberInput input, HttpContext context, AccountService accounts) =>
            accounts.SaveMemberAsync(context.User, tenant, input, context.RequestAborted));
        scoped.MapDelete("/members/{member:long}", (long tenant, long member, HttpContext context, AccountService accounts) =>
            accounts.RemoveMemberAsync(context.User, tenant, member, context.RequestAborted));
        // Same OriginalAsync handler as /media/original, but reached through bearer authentication
        // and the group filters.
        scoped.MapGet("/media-items/{picture:long}/original", (long tenant, long picture,
            HttpContext context, MediaItemFiles files) =>
                files.OriginalAsync(context, tenant, picture)).RequireRateLimiting(MediaItemLimit);
        // Creates a further tenant for a signed-in caller: firstRun is false and context.User is
        // passed for the service to check.
        protected_.MapPost("/tenants", (SetupDraft draft, HttpContext context, IxvotixSetup setup, ILogger<IxvotixSetup> logger)
            => SaveSetupAsync(draft, context, setup, logger, firstRun: false));
    }

    /// <summary>
    /// Shared mapping for service calls that return null to deny access: null becomes 403 and any
    /// other value 200 with that value as JSON.
    /// </summary>
    private static IResult WorkspaceResult<T>(T? value) where T : class =>
        value is null ? Results.StatusCode(StatusCodes.Status403Forbidden) : Results.Ok(value);

    /// <summary>Revokes the account's sessions; tolerates an unreachable database.</summary>
    private static async Task<bool> RevokeAsync(HttpContext context, IxvotixQueries queries, ILogger logger)
    {
        // DbUpdateException does not derive from DbException, so both are named to cover failures
        // in raw database access and in saving through Entity Framework.
        try
        {
            await queries.RevokeSessionsAsync(context.User, context.RequestAborted);
            return true;
        }
        catch (Exception exception) when (exception is DbException or DbUpdateException)
        {
            // Logs the failure and returns false; the web logout ignores that result, while the
            // mobile logout turns it into 503.
            logger.LogError(exception, "Ixvotix sessions could not be revoked.");
            return false;
        }
    }

    /// <summary>First-account setup from the bare login page; allowed only where first setup access permits it.</summary>
    private static async Task<IResult> WebFirstSetupAsync(
        SetupDraft draft,
        HttpContext context,
        FirstSetupAccess access,
        IAntiforgery antiforgery,
        IxvotixSetup setup,
        ILogger<IxvotixSetup> logger)
    {
        // FirstSetupAccess is checked before antiforgery, so a blocked caller receives the Blocked
        // JSON with 403 whatever token it sends.
        if (!access.Allows(context))
        {
            return Results.Json(new SetupResponse(SetupResult.Blocked), statusCode: StatusCodes.Status403Forbidden);
        }

        if (!await antiforgery.IsRequestValidAsync(context))
        {
            return Results.BadRequest();
        }

        // firstRun true lets SaveSetupAsync treat this as the initial setup from the login page.
        return await SaveSetupAsync(draft, context, setup, logger, firstRun: true);
    }

    private static async Task<IResult> WebStorageTestAsync(
        StorageTestRequest request,
        HttpContext context,
        IAntiforgery antiforgery,
        FirstSetupAccess access,
        IxvotixSetup setup,
        IxvotixQueries queries,
        EngineConnection engine,
        ILogger<EngineConnection> logger)
    {
        // The antiforgery check comes first; the database is only touched after it passes.
        if (!await antiforgery.IsRequestValidAsync(context))
        {
            return Results.BadRequest();
        }

        try
        {
            var cancellation = context.RequestAborted;
            // IsSessionValidAsync decides whether this is a signed-in caller or an anonymous
            // first-setup caller.
            var signedIn = await queries.IsSessionValidAsync(context.User, cancellation);
            // An anonymous caller is allowed only when FirstSetupAccess permits it and setup is
            // still required; IsRequiredAsync is queried only after the access check passes. For
            // example, once an account exists setup is no longer required, so a signed-out caller
            // gets SignedOut and 403.
            if (!signedIn
                && (!access.Allows(context) || !await setup.IsRequiredAsync(cancellation)))
            {
                return Results.Json(
                    new StorageTestResult(false, "SignedOut", null, null, null, null),
                    statusCode: StatusCodes.Status403Forbidden);
            }

            // A signed-in caller must also manage at least one tenant, otherwise Forbidden and
            // 403.
            if (signedIn && !await queries.ManagesAnyTenantAsync(context.User, cancellation))
            {
                return Results.Json(
                    new StorageTestResult(false, "Forbidden", null, null, null, null),
                    statusCode: StatusCodes.Status403Forbidden);
            }

            return Results.Ok(await engine.TestAsync(request.ToStorage(), cancellation, request.CountImages));
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException)
        {
            // Database errors and InvalidOperationException from the engine both answer
            // EngineUnavailable with 503.
            logger.LogError(exception, "Ixvotix storage test failed.");
            return Results.Json(
                new StorageTestResult(false, "EngineUnavailable", null, null, null, null),
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>Cookie login from the bare-bones page: antiforgery-protected, answering with a redirect to the dashboard or an error code.</summary>
    private static async Task<IResult> WebLoginAsync(
        HttpContext context,
        IAntiforgery antiforgery,
        IxvotixQueries queries,
        TwoFactorService twoFactor,
        IDataProtectionProvider protection,
        ILogger<IxvotixQueries> logger)
    {
        // Invalid or missing antiforgery tokens answer 400 before the form is read.
        if (!await antiforgery.IsRequestValidAsync(context))
        {
            return Results.BadRequest();
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        // Absent form fields become empty strings rather than null, so AuthenticateAsync always
        // receives two strings.
        var login = new LoginRequest(form["username"].ToString(), form["password"].ToString());
        // Literal cookie scheme name, used both for AuthenticateAsync and for SignInAsync so the
        // principal is built for the scheme that signs it in.
        const string scheme = "Cookies";
        // PathBase is put in front of every redirect so the app still works when hosted under a
        // sub-path.
        var root = context.Request.PathBase;
        try
        {
            // The triple holds a principal for a finished sign-in, a lockout flag, and a pending
            // two-factor state when a code is still needed.
            var (principal, locked, pending) = await queries.AuthenticateAsync(login, scheme, context.RequestAborted);
            // A valid trust cookie stands in for the code: CompleteAsync is called with a null
            // code, and its triple replaces all three values.
            if (pending is not null && IsTrusted(context, protection, pending))
            {
                (principal, locked, pending) = await queries.CompleteAsync(pending, null, twoFactor, scheme,
                    context.RequestAborted);
            }

            // Still pending, either because no trust cookie applied or because CompleteAsync did
            // not finish the sign-in. The sealed ticket is stored in the pending cookie and the
            // browser is sent to the code step.
            if (pending is not null)
            {
                context.Response.Cookies.Append(PendingCookie, WritePending(protection, pending), SecureCookie(PendingLifetime));
                return Results.LocalRedirect($"{root}/login?step=code");
            }

            // No principal and no pending state: locked selects error=locked, anything else
            // error=credentials.
            if (principal is null)
            {
                var reason = locked ? "locked" : "credentials";
                return Results.LocalRedirect($"{root}/login?error={reason}");
            }

            // Signing in writes the authentication cookie; the redirect then goes to the app root
            // under PathBase.
            await context.SignInAsync(scheme, principal);
            return Results.LocalRedirect($"{root}/");
        }
        catch (DbException exception)
        {
            // The database error is logged and the user only sees error=unavailable.
            logger.LogError(exception, "Ixvotix web login query failed.");
            return Results.LocalRedirect($"{root}/login?error=unavailable");
        }
    }

    private static async Task<IResult> WebCodeAsync(
        HttpContext context,
        IAntiforgery antiforgery,
        IxvotixQueries queries,
        TwoFactorService twoFactor,
        IDataProtectionProvider protection,
        ILogger<IxvotixQueries> logger)
    {
        // Same antiforgery gate as the password step.
        if (!await antiforgery.IsRequestValidAsync(context))
        {
            return Results.BadRequest();
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        var root = context.Request.PathBase;
        // The pending state comes only from the cookie set by WebLoginAsync. A missing, tampered
        // or expired cookie ends the flow with error=expired.
        var pending = ReadPending(protection, context.Request.Cookies[PendingCookie]);
        if (pending is null)
        {
            return Results.LocalRedirect($"{root}/login?error=expired");
        }

        const string scheme = "Cookies";
        try
        {
            // A non-null attempt returned with a null principal means the code was wrong but the
            // ticket may still be used.
            var (principal, locked, attempt) = await queries.CompleteAsync(pending, form["code"].ToString(), twoFactor,
                scheme, context.RequestAborted);
            if (principal is null)
            {
                // A null attempt means the ticket can no longer be used, so the pending cookie is
                // removed; a retryable wrong code keeps it.
                if (attempt is null)
                {
                    context.Response.Cookies.Delete(PendingCookie, SecureCookie(TimeSpan.Zero));
                }

                // Picks the redirect query. A retryable wrong code gives step=code&error=code and
                // keeps the user on the code form; otherwise locked gives error=locked and
                // anything else error=expired.
                return Results.LocalRedirect($"{root}/login?{(attempt is not null ? "step=code&error=code" : locked ? "error=locked" : "error=expired")}");
            }

            // After success the pending ticket is removed so it cannot start another code step.
            context.Response.Cookies.Delete(PendingCookie, SecureCookie(TimeSpan.Zero));
            // "on" is the value an HTML checkbox without its own value attribute sends when
            // ticked; an absent field compares unequal and no trust cookie is written.
            if (form["trust"] == "on")
            {
                // The trust payload is built from the same pending data IsTrusted will compare
                // against at the next login, sealed for TrustLifetime under the trust purpose.
                context.Response.Cookies.Append(
                    TrustCookie,
                    protection.CreateProtector(TrustPurpose).ToTimeLimitedDataProtector()
                        .Protect(TrustValue(pending), TrustLifetime),
                    SecureCookie(TrustLifetime));
            }

            // Signing in happens after the cookie changes above, all on the same response.
            await context.SignInAsync(scheme, principal);
            return Results.LocalRedirect($"{root}/");
        }
        catch (DbException exception)
        {
            logger.LogError(exception, "Ixvotix web two-factor sign-in failed.");
            return Results.LocalRedirect($"{root}/login?error=unavailable");
        }
    }

    // --- Mobile bearer endpoints -------------------------------------------

    private static async Task<IResult> MobileLoginAsync(
        LoginRequest login,
        HttpContext context,
        IxvotixQueries queries,
        IDataProtectionProvider protection,
        ILogger<IxvotixQueries> logger)
    {
        // never let an intermediary cache a token response
        context.Response.Headers.CacheControl = "no-store";
        try
        {
            // The mobile flow authenticates directly against the bearer scheme and has no trust
            // cookie shortcut.
            var (principal, locked, pending) = await queries.AuthenticateAsync(login, MobileScheme, context.RequestAborted);
            // 202 with the sealed ticket tells the client a code is needed; the client posts the
            // ticket back with the code to /login/code.
            if (pending is not null)
            {
                return Results.Json(
                    new TwoFactorChallenge(WritePending(protection, pending)),
                    statusCode: StatusCodes.Status202Accepted);
            }

            // Lockout is reported as 423, separate from bad credentials.
            if (locked)
            {
                return Results.StatusCode(StatusCodes.Status423Locked);
            }

            // With the bearer token scheme, Results.SignIn writes the access and refresh token
            // response, while bad credentials answer 401.
            return principal is null
                ? Results.Unauthorized()
                : Results.SignIn(principal, authenticationScheme: MobileScheme);
        }
        catch (DbException exception)
        {
            logger.LogError(exception, "Ixvotix mobile login query failed.");
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Stateless counterpart of WebCodeAsync: the ticket arrives in the JSON body instead of a
    /// cookie.
    /// </summary>
    private static async Task<IResult> MobileCodeAsync(
        TwoFactorAnswer answer,
        HttpContext context,
        IxvotixQueries queries,
        TwoFactorService twoFactor,
        IDataProtectionProvider protection,
        ILogger<IxvotixQueries> logger)
    {
        context.Response.Headers.CacheControl = "no-store";
        // An unreadable or expired ticket answers 410, telling the client to restart from the
        // password step.
        var pending = ReadPending(protection, answer.Ticket);
        if (pending is null)
        {
            return Results.StatusCode(StatusCodes.Status410Gone);
        }

        try
        {
            // A missing code is sent as an empty string, which CompleteAsync treats like any other
            // wrong answer.
            var (principal, locked, attempt) =
                await queries.CompleteAsync(pending, answer.Code ?? "", twoFactor, MobileScheme, context.RequestAborted);
            if (principal is not null)
            {
                return Results.SignIn(principal, authenticationScheme: MobileScheme);
            }

            // Order matters. Lockout is checked first and answers 423; a spent ticket (null
            // attempt) answers 410; a retryable wrong code answers 401 and the client may resend
            // with the same ticket.
            return locked
                ? Results.StatusCode(StatusCodes.Status423Locked)
                : attempt is null ? Results.StatusCode(StatusCodes.Status410Gone) : Results.Unauthorized();
        }
        catch (DbException exception)
        {
            logger.LogError(exception, "Ixvotix mobile two-factor sign-in failed.");
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Refresh tokens are opened with the bearer scheme's own RefreshTokenProtector, so only tokens
    /// that scheme issued can be read.
    /// </summary>
    private static async Task<IResult> MobileRefreshAsync(
        RefreshRequest body,
        HttpContext context,
        IOptionsMonitor<BearerTokenOptions> options,
        IxvotixQueries queries,
        ILogger<IxvotixQueries> logger)
    {
        context.Response.Headers.CacheControl = "no-store";
        // Empty tokens and tokens over 8192 characters are never unprotected; they and unreadable
        // tokens leave ticket null.
        var ticket = string.IsNullOrEmpty(body.RefreshToken) || body.RefreshToken.Length > 8192
            ? null
            : options.Get(MobileScheme).RefreshTokenProtector.Unprotect(body.RefreshToken);
        // A null ticket, a ticket without ExpiresUtc, or one whose expiry is now or earlier all
        // answer 401.
        if (ticket?.Properties.ExpiresUtc is not { } expires || expires <= DateTimeOffset.UtcNow)
        {
            return Results.Unauthorized();
        }

        try
        {
            // RenewAsync looks the account up again and returns a fresh principal, which is signed
            // in for a new token pair; a null answer, for example for an account that may no
            // longer sign in, gives 401.
            return await queries.RenewAsync(ticket.Principal, MobileScheme, context.RequestAborted)
                is { } renewed
                    ? Results.SignIn(renewed, authenticationScheme: MobileScheme)
                    : Results.Unauthorized();
        }
        catch (DbException exception)
        {
            logger.LogError(exception, "Ixvotix mobile session renewal failed.");
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// tenant is optional and passed through; the group filter has already checked the account
    /// before this runs.
    /// </summary>
    private static async Task<IResult> MobileDashboardAsync(long? tenant, HttpContext context, IxvotixQueries queries, ILogger<IxvotixQueries> logger)
    {
        context.Response.Headers.CacheControl = "no-store";
        try
        {
            // A direct bearer request still needs an active account behind its token.
            return await queries.DashboardAsync(context.User, tenant, context.RequestAborted) is { } dashboard
                ? Results.Ok(dashboard)
                : Results.Unauthorized();
        }
        catch (DbException exception)
        {
            logger.LogError(exception, "Ixvotix mobile dashboard query failed.");
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Anonymous endpoint; it reports only whether first setup is still required.
    /// </summary>
    private static async Task<IResult> GetSetupStatusAsync(HttpContext context, IxvotixSetup setup, ILogger<IxvotixSetup> logger)
    {
        try
        {
            return Results.Ok(new SetupStatus(await setup.IsRequiredAsync(context.RequestAborted)));
        }
        catch (DbException exception)
        {
            logger.LogError(exception, "Ixvotix setup status query failed.");
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Shared by first-run web setup and tenant creation from the mobile API; firstRun tells
    /// SaveAsync which of the two it is.
    /// </summary>
    private static async Task<IResult> SaveSetupAsync(SetupDraft draft, HttpContext context, IxvotixSetup setup, ILogger<IxvotixSetup> logger, bool firstRun)
    {
        try
        {
            var response = await setup.SaveAsync(draft, firstRun, context.User, context.RequestAborted);
            // Maps each setup outcome to a status code. Unavailable and AlreadyConfigured both
            // give 409; any value not listed, Blocked included, falls to 503.
            var status = response.Result switch
            {
                SetupResult.Success => StatusCodes.Status200OK,
                SetupResult.Invalid => StatusCodes.Status400BadRequest,
                SetupResult.Unavailable or SetupResult.AlreadyConfigured => StatusCodes.Status409Conflict,
                SetupResult.Unauthenticated => StatusCodes.Status401Unauthorized,
                SetupResult.Forbidden => StatusCodes.Status403Forbidden,
                _ => StatusCodes.Status503ServiceUnavailable
            };

            // The SetupResponse is always returned as the JSON body, whatever the status code.
            return Results.Json(response, statusCode: status);
        }
        catch (Exception exception) when (exception is DbException or DbUpdateException)
        {
            // Both exception kinds are caught because DbUpdateException is not a DbException;
            // either one answers a bare 503.
            logger.LogError(exception, "Ixvotix setup save failed.");
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Absent skip becomes 0 and absent take becomes Catalog.DefaultPageSize, while search passes
    /// through, null included; for example skip=null, take=25 and search=null give ListQuery(0, 25,
    /// null).
    /// </summary>
    internal static ListQuery BuildListQuery(int? skip, int? take, string? search) =>
        new(skip ?? 0, take ?? Catalog.DefaultPageSize, search);
}
