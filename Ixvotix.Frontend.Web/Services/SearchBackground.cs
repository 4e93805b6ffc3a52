/*
 * Runs a loop that first checks every enabled AI server and saves its state, then runs the web
 * server's semantic search self-test and saves the outcome as settings. The first pass starts at
 * once, and later passes follow each tick of the timer. Each check opens its own database context
 * from the factory. An error other than cancellation is logged, and the loop goes on, so one bad
 * pass does not stop the service.
 */
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Hosting;

using Microsoft.Extensions.Logging;

using Ixvotix.Data;

using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;



/// <summary>

/// Probes the AI servers every thirty seconds and records their state.

/// </summary>

internal sealed class SearchBackground : BackgroundService
{
    private readonly IDbContextFactory<IxvotixDbContext> _contexts;
    private readonly AiServerPool _pool;
    private readonly SemanticText _text;
    private readonly ILogger<SearchBackground> _logger;

    public SearchBackground(IDbContextFactory<IxvotixDbContext> contexts, AiServerPool pool,
        SemanticText text, ILogger<SearchBackground> logger)
    {
        _contexts = contexts; _pool = pool; _text = text; _logger = logger;
    }

    /// <summary>Probes the servers periodically until the service stops.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(Interval);

        // The do-while form runs the first pass before the first wait instead of thirty seconds
        // after startup.
        do
        {
            try
            {
                // Both calls share one try, so if the server check throws, the self-test is
                // skipped until the next tick.
                await CheckServersAsync(stoppingToken);
                await SelfTestAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught here and ends the loop; every other error is only
                // logged.
                _logger.LogWarning(ex,
                    "Monitoring of the AI search failed; it tries again in {Seconds} s.", Interval.TotalSeconds);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>Probes every enabled server once.</summary>
    public async Task CheckServersAsync(CancellationToken ct)
    {
        await using var db = await _contexts.CreateDbContextAsync(ct);
        var servers = await db.AiServer.Where(x => x.IsEnabled).ToListAsync(ct);
        // The probes run at the same time, and Task.WhenAll returns results in the order of
        // servers, so index i pairs each server with its own result.
        var results = await Task.WhenAll(
            servers.Select(x => AiClient.TestAsync(x.Address, x.Interface, x.Model, x.ApiKey, ct)));
        var now = DateTime.UtcNow;

        for (var i = 0; i < servers.Count; i++)
        {
            var server = servers[i];
            var result = results[i];

            // Only successes are reported to the pool; a failed probe just changes the stored
            // state.
            if (result.Ok)
                _pool.ReportSuccess(server.Id);

            server.State = result.Ok ? "Ready" : "Unreachable";
            // A failure with code C and detail D stores "C|D", one without detail stores C alone,
            // and either is cut to 500 characters.
            server.StateReason = result.Ok ? null
                : Truncate(result.Detail is not null ? $"{result.Code}|{result.Detail}" : result.Code);
            // Every server in one pass gets the same check time.
            server.CheckedAt = now;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Trials the search when it is on or the administrator asked for it, unless a fresh result exists.</summary>
    public async Task SelfTestAsync(CancellationToken ct)
    {
        await using var db = await _contexts.CreateDbContextAsync(ct);
        var settings = await SearchSettings.LoadAsync(db, ct);
        var requested = SearchSettings.Time(settings.GetValueOrDefault("Semantic.CheckRequested"));

        if (!SearchSettings.IsOn(settings) && requested is null)
            return;

        // A result checked at 10:00 with a request made at 10:05 counts as stale and is tested
        // again; a request made at 9:55 does not.
        var checkedAt = SearchSettings.Time(settings.GetValueOrDefault("Semantic.WebCheckedAt"));
        var state     = settings.GetValueOrDefault("Semantic.WebState");

        // A fresh result is kept until someone asks for another.
        if ((state is "Supported" or "Unsupported") && checkedAt is not null &&
            !(requested is not null && checkedAt < requested))
            return;

        // "Checking" is saved before the slow test, so if the process stops mid-test, the next
        // pass does not see a final state and tests again.
        await SearchSettings.SetAsync(db, "Semantic.WebState", "Checking", ct);
        await db.SaveChangesAsync(ct);

        var (result, reason, seconds) = await _text.SelfTestAsync(ct);

        await SearchSettings.SetAsync(db, "Semantic.WebState", result, ct);
        await SearchSettings.SetAsync(db, "Semantic.WebReason", reason, ct);
        await SearchSettings.SetAsync(db, "Semantic.WebSeconds",
            seconds?.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        // The check time is written after the test, so it is later than any earlier request and no
        // rerun follows.
        await SearchSettings.SetAsync(db, "Semantic.WebCheckedAt", SearchSettings.Format(DateTime.UtcNow), ct);
        await db.SaveChangesAsync(ct);

        _logger.LogInformation("Semantic search: self-test of the web server {State} {Reason}.", result, reason);
    }

    /// <summary>
    /// Null passes through unchanged.
    /// </summary>
    private static string? Truncate(string? value) => value is not null && value.Length > 500 ? value[..500] : value;

    /// <summary>How often the probe runs.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
}
