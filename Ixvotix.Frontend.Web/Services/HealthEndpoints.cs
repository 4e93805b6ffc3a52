using System.Data.Common;
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal static class HealthEndpoints
{
    /// <summary>
    /// Mounts the operational endpoints outside the Blazor component tree — a
    /// monitor only ever wants a status code or a document, never the markup.
    /// </summary>
    public static void MapIxvotixHealth(this WebApplication app)
    {
        // An unallowed caller gets 404 from /health, the same answer as an unknown path.
        _ = app.MapGet("/health", HealthAsync);

        // The OpenAPI document uses the same gate as /health: 404 unless AllowedAsync passes.
        _ = app.MapOpenApi("/api/openapi.json")
            .AddEndpointFilter(async (context, next) =>
                await AllowedAsync(context.HttpContext) ? await next(context) : Results.NotFound());
    }

    /// <summary>
    /// The loopback may always ask. Everything else is a signed-in Ixvotix admin
    /// with a valid session.
    /// </summary>
    private static async Task<bool> AllowedAsync(HttpContext context)
    {
        if (context.Connection.RemoteIpAddress is { } remote && IPAddress.IsLoopback(remote))
        {
            return true;
        }

        // A user id claim that is not a number is refused before any database work.
        if (SessionEndpoints.IsCurrent(context.User) is false
            || long.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var user) is false)
        {
            return false;
        }

        // The session is checked against the store, not just the claims in the cookie.
        if (await context.RequestServices.GetRequiredService<IxvotixQueries>().IsSessionValidAsync(context.User, context.RequestAborted) is false)
        {
            return false;
        }

        // The context comes from the request services because the OpenAPI filter calls this
        // without an injected factory.
        await using var db = await context.RequestServices
            .GetRequiredService<IDbContextFactory<IxvotixDbContext>>()
            .CreateDbContextAsync(context.RequestAborted);

        var roles = await AccountRoles.LoadAsync(db, user, context.RequestAborted);

        return roles.IsIxvotixAdmin;
    }

    private static async Task<IResult> HealthAsync(HttpContext context, IDbContextFactory<IxvotixDbContext> contexts)
    {
        // Set before the access check, so even the 404 is never cached.
        context.Response.Headers.CacheControl = "no-store";

        if (await AllowedAsync(context) is false)
        {
            return Results.NotFound();
        }

        try
        {
            await using var db = await contexts.CreateDbContextAsync(context.RequestAborted);

            // One instant for all engines, so every online check uses the same clock.
            var now = DateTime.UtcNow;
            // The query loads plain columns; EngineRules then runs on the loaded rows, outside the
            // query.
            var engines = (await db.ExecutionEngine.AsNoTracking()
                .Select(x => new
                {
                    x.Name,
                    x.IsEnabled,
                    x.IsRunning,
                    x.LastSeen,
                    x.Version,
                    x.FreeDiskBytes
                })
                .ToListAsync(context.RequestAborted))
                .Select(x => new
                {
                    x.Name,
                    x.IsEnabled,
                    Online = EngineRules.IsOnline(x.IsRunning, x.LastSeen, now),
                    x.Version,
                    x.FreeDiskBytes,
                    Compatible = EngineRules.SameVersion(x.Version, IxvotixVersion.Current)
                })
                .ToList();

            // 503 when sorting could not happen: no enabled engine is online.
            var sortable = engines.Any(x => x.IsEnabled && x.Online);

            // With no engines at all, sortable is false and the answer is 503 NoEngine.
            return Results.Json(new
            {
                status = sortable ? "Ok" : "NoEngine",
                database = "Ok",
                version = IxvotixVersion.Current,
                engines
            }, statusCode: sortable ? 200 : 503);
        }
        catch (DbException)
        {
            // Even without the database, the process still answers for itself —
            // a monitor must be able to tell "web is up, the rest is not" apart
            // from "nothing is up".
            return Results.Json(new { status = "DatabaseUnavailable", database = "Unavailable", version = IxvotixVersion.Current }, statusCode: 503);
        }
    }
}
