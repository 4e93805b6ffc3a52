/*
 * Builds the settings page of one tenant for a signed-in user who administers it, with the
 * performance-tuning summary it embeds. SettingsAsync resolves the user, opens one database
 * context and checks access. It then reads configuration, job sources, output folders, engine
 * options and tags through that context. PerformanceAsync runs on the same context, so it needs
 * one that is still open.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService {
	public async Task<TenantSettingsPage?> SettingsAsync(ClaimsPrincipal principal, long tenant, CancellationToken ct = default) {
		var userId = await UserAsync(principal, ct);
		// An unresolved user yields null before any database context is opened.
		if (userId is not { } user) {
			return null;
		}

		await using var db = await dbContextFactory.CreateDbContextAsync(ct);
		var access = await AccessAsync(db, tenant, user, ct);
		// Non-admins also get null, so callers cannot tell this case from an unknown user.
		if (!access.Admin) {
			return null;
		}

		var config = await db.Config.AsNoTracking().SingleOrDefaultAsync(x => x.Id == tenant, ct);
		var sources = await db.JobSourceConfig.Where(x => x.IdConfig == tenant).OrderBy(x => x.Id)
			.Select(x => new { x.AdapterType, x.AdapterConfig }).ToListAsync(ct);
		var output = await db.BaseOutputFolder.Where(x => x.IdConfig == tenant).OrderBy(x => x.Id)
			.Select(x => new { x.Name, x.PersistenceAdapterType, x.PersistenceAdapterConfig })
			.ToListAsync(ct);
		var engines = await EngineService.OptionsAsync(db, tenant, ct);
		var tags = await db.Tag.Where(x => x.IdTenant == tenant).OrderBy(x => x.Name).Select(x => x.Name)
			.ToListAsync(ct);
		// Preferences stay null when no Config row has the tenant's id, yet the page is still
		// returned with sources, outputs and tags.
		var preferences = config is null
			? null
			: new TenantPreferences(config.DetectionWidth, config.DetectionHeight, config.DetectionUseOriginalSize,
				config.ExtractGps, config.NightlyMaintenance, config.Thumbnails, config.AiBackground,
				config.AiBackgroundFrom, config.AiBackgroundTo, config.TimeZone, config.SoundAnalysis,
				config.Transcription);
		return new(access.Admin, preferences,
			sources.Select(x => new StorageSummary("", x.AdapterType, StoragePath(x.AdapterConfig))).ToArray(),
			output.Select(x => new StorageSummary(x.Name, x.PersistenceAdapterType,
				StoragePath(x.PersistenceAdapterConfig))).ToArray(),
			engines, tags, await PerformanceAsync(db, tenant, ct));
	}

    public async Task<PerformanceSummary?> PerformanceAsync(IxvotixDbContext db, long tenant, CancellationToken ct)
    {
        // Takes the newest pending PerformanceAdjustment request by id; its status later maps to
        // "Running" when STARTED and to "Queued" otherwise.
        var current = await db.ExecutionRequest.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.ExecutionType == "PerformanceAdjustment").Where(Pending)
            .OrderByDescending(x => x.Id).Select(x => new { x.Id, x.Status }).FirstOrDefaultAsync(ct);
        var latest = await db.PerformanceResult.AsNoTracking().Where(x => x.IdTenant == tenant).OrderByDescending(x => x.CreationDate).ThenByDescending(x => x.Id).FirstOrDefaultAsync(ct);
        // With a pending request but no result, a summary is still built with empty trials and
        // null result fields.
        if (latest is null && current is null) return null;
        var engine = latest?.IdExecutionEngine is { } engineId ? await db.ExecutionEngine.AsNoTracking().Where(x => x.Id == engineId).Select(x => new { x.Name, x.Hardware }).FirstOrDefaultAsync(ct) : null;
        var currentHardware = Hardware(engine?.Hardware);
        var trials = latest is null ? [] : await db.PerformanceTrial.AsNoTracking().Where(x => x.IdTenant == tenant && x.IdExecution == latest.IdExecution).OrderBy(x => x.Number).ToListAsync(ct);
        var previousHardware = latest is null ? null : Hardware(latest.Hardware);
        // The hardware-changed flag is true only when both hardware values are non-null and
        // Changed reports a difference; Applied defaults to false without a result.
        return new(latest?.CreationDate, latest?.Profile, previousHardware, Settings(latest?.PreviousSettings), Settings(latest?.Settings), latest?.SecondsPerImageBefore, latest?.SecondsPerImage, latest?.Recall, latest?.Applied ?? false, previousHardware is not null && currentHardware is not null && Changed(previousHardware, currentHardware), currentHardware, trials.Select(x => new PerformanceTrialInfo(x.Number, x.Phase, Settings(x.Settings), x.SecondsPerImage, x.CpuAverage, x.MemoryPeak, x.Recall, x.Status, x.Reason)).ToArray(), current is null ? null : current.Status == "STARTED" ? "Running" : "Queued", current?.Id, engine?.Name);
    }
}
