using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Text.Json;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Runs <see cref="AiEvaluation"/> for a configured AI server in the background, because an evaluation
/// takes too long to keep an HTTP request open. <see cref="Start"/> queues it on a worker and returns at
/// once; the live <see cref="Progress"/> line can be read while it runs.
/// </summary>
internal sealed class AiEvaluationRunner
{
    private readonly IDbContextFactory<IxvotixDbContext> contexts;
    private readonly SemanticText encoder;
    private readonly ILogger<AiEvaluationRunner> logger;
    /// <summary>
    /// An entry means an evaluation for that server is underway; its value is the latest progress
    /// line.
    /// </summary>
    private readonly ConcurrentDictionary<long, string> running = new();

    public AiEvaluationRunner(IDbContextFactory<IxvotixDbContext> contexts, SemanticText encoder, ILogger<AiEvaluationRunner> logger)
    {
        this.contexts = contexts;
        this.encoder = encoder;
        this.logger = logger;
    }

    /// <summary>The latest progress line for a running evaluation of the server, or null if none is running.</summary>
    public string? Progress(long server) => running.TryGetValue(server, out var line) ? line : null;

    /// <summary>
    /// Queues an evaluation for the server unless one is already running; the outcome is saved on the
    /// server's row once it finishes. Returns false when this server's evaluation is already underway.
    /// </summary>
    public bool Start(AiServer server)
    {
        // TryAdd is the atomic guard against a second run. "…" stands until the first progress
        // line.
        if (!running.TryAdd(server.Id, "…")) return false;
        // Fire and forget: everything is caught inside, so no exception goes unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                var profile = AiPrompts.Find(server.Profile);
                var result = await AiEvaluation.RunAsync(
                    server.Address, server.Interface, server.Model, server.ApiKey,
                    profile, line => running[server.Id] = line, CancellationToken.None,
                    encoder: encoder);
                var summary = AiEvaluation.Summary(result);
                // A fresh context from the factory, because this runs outside the request's scope.
                await using var db = await contexts.CreateDbContextAsync();
                var entity = await db.AiServer.SingleOrDefaultAsync(x => x.Id == server.Id);
                // The server may have been deleted meanwhile; the result is then dropped.
                if (entity is not null)
                {
                    entity.Evaluation = JsonSerializer.Serialize(summary);
                    entity.EvaluatedAt = summary.At;
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Evaluation of AI server {Server} failed.", server.Id);
            }
            finally
            {
                // Removed even after a failure, so that Start can run again.
                running.TryRemove(server.Id, out _);
            }
        });
        return true;
    }
}
