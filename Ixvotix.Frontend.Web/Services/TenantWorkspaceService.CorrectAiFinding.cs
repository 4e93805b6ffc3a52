/*
 * Records a user's manual answer for one AI finding on one media item in a tenant, updating the
 * existing answer row or inserting one. The caller must map to a user with create access, and both
 * ids must belong to the tenant; the saved answer is then passed to the search service.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Security.Claims;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<WorkspaceAction> CorrectAiFindingAsync(System.Security.Claims.ClaimsPrincipal principal, long tenant, long finding, long picture, AiFindingCorrection correction, CancellationToken ct = default)
    {
        var maybeUser = await UserAsync(principal, ct);
        if (maybeUser is not { } user) return new("Forbidden");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user, ct);
        if (!access.Create) return new("Forbidden");
        if (!await db.AiFinding.AnyAsync(x => x.Id == finding && x.IdTenant == tenant, ct) || !await db.MediaItem.AnyAsync(x => x.Id == picture && x.IdTenant == tenant, ct)) return new("NotFound");
        // The user's username is what gets stored as the Reason.
        var reason = await db.User.Where(x => x.Id == user).Select(x => x.Username).SingleAsync(ct);
        var answers = db.AiFindingMediaItem.Where(x => x.IdAiFinding == finding && x.IdMediaItem == picture && x.IdTenant == tenant);
        var now = DateTime.UtcNow;
        // Zero updated rows means no answer row exists yet, so one is inserted.
        if (await ApplyAnswerUpdate() == 0)
        {
            db.AiFindingMediaItem.Add(new() { IdAiFinding = finding, IdMediaItem = picture, IdTenant = tenant, Answer = correction.Answer, Source = "User", Reason = reason, IdUser = user, CheckedAt = now });
            // If the insert fails, the update is retried to cover a row that appeared meanwhile;
            // any count other than one rethrows.
            try { await db.SaveChangesAsync(ct); }
            catch (DbUpdateException) { if (await ApplyAnswerUpdate() != 1) throw; }
        }
        aiSearchService.Corrected(tenant, finding, picture, correction.Answer, reason);
        return new("Saved");

        // Both paths share now and reason, so they write identical values.
        Task<int> ApplyAnswerUpdate() => answers.ExecuteUpdateAsync(x => x.SetProperty(y => y.Answer, correction.Answer).SetProperty(y => y.Source, "User").SetProperty(y => y.Reason, reason).SetProperty(y => y.IdUser, user).SetProperty(y => y.CheckedAt, now), ct);
    }
}
