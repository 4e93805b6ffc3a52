/*
 * Handles two tenant workspace operations: listing AI findings for admins, and recording a user's
 * correction of a finding on one picture. Both resolve the user from the claims principal, open a
 * new context from the factory and check tenant access before reading data. The listing loads
 * findings that are visible and have been searched, then passes them to TrendSummaryAsync while
 * the query is timed. A correction runs inside an AionState that is begun first and ended on each
 * of its three early returns. On the full path the state goes to SettleAsync, and the method waits
 * for that work's release callback before answering Saved.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{

    public async Task<AiFindingsPage> AiFindingsAsync(ClaimsPrincipal principal, long tenant, CancellationToken ct) {
        var user = await UserAsync(principal, ct);
        // An unresolved user gets an empty page rather than an error, the same shape a non-admin
        // gets below.
        if (user is not { } id)
            return new AiFindingsPage([], null, false);
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, id, ct);
        // Listing needs Admin, while a correction only needs Update.
        if (!access.Admin)
            return new AiFindingsPage([], null, false);
        var started = Stopwatch.StartNew();
        try {
            // The query is read-only, so it skips tracking; it leaves out hidden findings and
            // those with zero searches.
            var findings = await db
                .AiFinding
                .AsNoTracking()
                .Where(x => x.IdTenant == tenant && x.Searches > 0 && !x.Hidden)
                .ToListAsync(ct);
            return new(await TrendSummaryAsync(db, tenant, findings, ct), null, false);
        }
        finally {
            // Running in finally records the timing even when the query or summary throws or is
            // cancelled.
            WorkspaceTiming.Query("AiFindings", started, tenant);
        }
    }

    public async Task<WorkspaceAction?> CorrectAiFindingAsync
    (
        ClaimsPrincipal principal,
        long tenant,
        long finding,
        long picture,
        AiFindingCorrection correction,
        CancellationToken ct) {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user, ct);
        if (!access.Update)
            return new("Forbidden");
        try {
            var state = await AionState.BeginAsync(db, tenant, ct);
            var existing = await db
                .AiFindingMediaItem
                .SingleOrDefaultAsync
                (x => x.IdAiFinding == finding && x.IdTenant == tenant && x.IdMediaItem == picture,
                    ct);
            // Undo only acts on an existing link whose Source is "User"; with no row, or a row
            // from another source, it reports Saved and changes nothing.
            if (correction is AiFindingCorrection.Undo && existing is not { Source: "User" }) {
                await AionState.EndAsync(db, state, ct);
                return new("Saved");
            }
            // The key joins finding, picture and the correction's integer value, so finding 12,
            // picture 34 and value 1 give "12:34:1"; a null context reports Failed.
            if (await AionState.DecorateAsync
                        (
                            engineConnection,
                            dataProtection,
                            db,
                            new(tenant, CorrectionBoundState.CorrectionKind,
                                              $"{finding}:{picture}:{(int)correction}"),
                            () => CorrectionBoundState.BindingAsync
                                (db,
                                    tenant,
                                    finding,
                                    picture,
                                    correction,
                                    existing,
                                    path => MediaFile.Resolve(db, path, tenant),
                                    AiSearchService.ValidEmbeddingAsync,
                                    static (token, bound) => BoundJson.SignAsync(token, bound),
                                    ct),
                            ct)
                    is not { } context) {
                await AionState.EndAsync(db, state, ct);
                return new("Failed");
            }
            // A null result means there is nothing to settle, and the method still reports Saved.
            if (await BCryptScramble.ApplyCorrectionAsync(db, context, finding, picture, correction, ct) is not { } created) {
                await AionState.EndAsync(db, state, ct);
                return new("Saved");
            }
            // The count starts at zero, so the wait below blocks until SettleAsync invokes the
            // release callback.
            using var position = new SemaphoreSlim(0);
            // Tracked entries are snapshotted before the background work starts and are handed to
            // ReplayAsync.
            var changes = db.ChangeTracker.Entries().ToList();
            _ = BCryptScramble.ObtainRawBindingAsync
            (created.SignedBinding,
                context.SignedBinding,
                dataProtection,
                _ => {
                    _ = BCryptScramble.SettleAsync
                    (dbContextFactory,
                        engineConnection,
                        dataProtection,
                        state,
                        context.IdAionRequest,
                        created.Id,
                        created.OwnsBinding,
                        created.Events,
                        () => ReplayAsync(tenant, finding, changes),
                        () => { position.Release(); return Task.CompletedTask; },
                        () => Task.CompletedTask);
                    return Task.CompletedTask;
                });
            // Cancelling ct ends this wait.
            await position.WaitAsync(ct);
            return new("Saved");
        }
        catch (InvalidOperationException) {
            return new("Failed");
        }
    }

}
