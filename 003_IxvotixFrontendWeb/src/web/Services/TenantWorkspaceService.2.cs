using System.Linq.Expressions; using System.Security.Claims; using Microsoft.EntityFrameworkCore; using Ixvotix.Data; using Ixvotix.Data.Models; using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

// Tenant management actions. The signed-in caller must administer the requested tenant, re-checked per action.
internal sealed partial class TenantWorkspaceService
{
    public async Task<WorkspaceAction> SaveInferenceAsync(long tenant, TenantPreferences values, ClaimsPrincipal principal, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user) return new WorkspaceAction("Forbidden");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        if ((await AccessAsync(db, tenant, user, ct)).Admin is not true) return new WorkspaceAction("Forbidden");
        if (InferenceSettings.ValidateDetection(values.DetectionWidth, values.DetectionHeight) is not null) return new WorkspaceAction("Invalid");
        if (values.AiFrom.HasValue != values.AiTo.HasValue || (values.AiFrom is { } from && (TimeOnly?)from == values.AiTo)) return new WorkspaceAction("Invalid");

        var config = await db.Config.SingleOrDefaultAsync(x => x.IdTenant == tenant, ct);
        if (config is null) return new WorkspaceAction("Invalid");
        config.DetectionWidth = values.DetectionWidth;
        config.DetectionHeight = values.DetectionHeight;
        config.DetectionUseOriginalSize = values.OriginalSize;
        config.ExtractGps = values.ExtractGps;
        config.NightlyMaintenance = values.NightlyMaintenance;
        config.AiBackground = values.AiBackground;
        config.AiBackgroundFrom = values.AiFrom;
        config.AiBackgroundTo = values.AiTo;
        if (!string.IsNullOrWhiteSpace(values.TimeZone) && ValidZone(values.TimeZone) is null) return new WorkspaceAction("Invalid");
        config.TimeZone = ValidZone(values.TimeZone);
        config.SoundAnalysis = values.SoundAnalysis;
        config.Transcription = values.Transcription;
        var turnedThumbnailsOff = config.Thumbnails && !values.Thumbnails;
        config.Thumbnails = values.Thumbnails;
        await db.SaveChangesAsync(ct);
        if (turnedThumbnailsOff) await db.MediaItemThumbnail.Where(x => x.IdTenant == tenant).ExecuteDeleteAsync(ct);
        return new WorkspaceAction("Saved");
    }
}
