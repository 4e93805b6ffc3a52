using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService {
	public async Task<TenantSettingsPage?> Settings(long tenant, ClaimsPrincipal principal, CancellationToken ct = default) {
		var userId = await UserAsync(principal, ct);
		if (userId is not { } user) {
			return null;
		}

		await using var db = await dbContextFactory.CreateDbContextAsync(ct);
		var access = await AccessAsync(db, tenant, user, ct);
		if (!access.Admin) {
			return null;
		}

		var config = await db.Config.AsNoTracking().SingleOrDefaultAsync(x => x.Id == tenant, ct);
		var basic = await db.JobSourceConfig.Where(x => x.IdConfig == tenant).OrderBy(x => x.Id)
			.Select(x => new { x.AdapterType, x.AdapterConfig }).ToListAsync(ct);
		var output = await db.BaseOutputFolder.Where(x => x.IdConfig == tenant).OrderBy(x => x.Id)
			.Select(x => new { x.Name, x.PersistenceAdapterType, x.PersistenceAdapterConfig })
			.ToListAsync(ct);
		var engines = await EngineService.OptionsAsync(db, tenant, ct);
		var tags = await db.Tag.Where(x => x.IdTenant == tenant).OrderBy(x => x.Name).Select(x => x.Name)
			.ToListAsync(ct);
		var preferences = config is null
			? null
			: new TenantPreferences(config.DetectionWidth, config.DetectionHeight, config.DetectionUseOriginalSize,
				config.ExtractGps, config.NightlyMaintenance, config.Thumbnails, config.AiBackground,
				config.AiBackgroundFrom, config.AiBackgroundTo, config.TimeZone, config.SoundAnalysis,
				config.Transcription);
		return new(access.Admin, preferences,
			basic.Select(x => new StorageSummary("", x.AdapterType, StoragePath(x.AdapterConfig))).ToArray(),
			output.Select(x => new StorageSummary(x.Name, x.PersistenceAdapterType,
				StoragePath(x.PersistenceAdapterConfig))).ToArray(),
			engines, tags, await PerformanceAsync(db, tenant, ct));
	}
}
