using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Reads and edits executor records for the web pages. Each public entry point checks the caller
/// itself and returns null, Unknown or "Forbidden" when the check fails.
/// </summary>
internal sealed class EngineService(IDbContextFactory<IxvotixDbContext> contexts, IxvotixQueries sessions)
{
	/// <summary>
	/// This is the capability Kind for execution providers. SupportAsync and SaveAsync both match
	/// on it, so they look at the same rows.
	/// </summary>
	private const string Provider = "Provider";

	/// <summary>Whether the caller holds a valid session and may see every executor, and whether it may change one.</summary>
	private async Task<(bool, bool)> AccessAsync(ClaimsPrincipal? principal, IxvotixDbContext db, CancellationToken ct)
	{
		// The claim URI is the value of ClaimTypes.NameIdentifier, the claim IxvotixQueries writes
		// the user id into. A stale session, or an id that does not parse, grants neither right.
		if (!await sessions.IsSessionValidAsync(principal, ct) ||
		    !long.TryParse(principal?.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"),
		                   out var user))
		{
			return (false, false);
		}

		return await RightsAsync(db, user, ct);
	}

	/// <summary>Whether this account may see every executor, and whether it may change one. One rule for both, so the two cannot drift: a Ixvotix administrator is the one account that may.</summary>
	internal static async Task<(bool, bool)> RightsAsync(IxvotixDbContext db, long user, CancellationToken ct)
	{
		// Both rights come from this one flag, so today a caller who may see executors may also
		// change them.
		var administer = (await AccountRoles.LoadAsync(db, user, ct)).IsIxvotixAdmin;
		return (administer, administer);
	}

	/// <summary>What the executors open to a tenant support, for a caller who manages that tenant, or who administers everything when no tenant is given. Without a caller the answer is not restricted.</summary>
	public async Task<EngineSupport> SupportAsync(ClaimsPrincipal? principal, long? tenant, CancellationToken ct)
	{
		// A null principal skips every check, which is how internal callers ask. A principal that
		// is given must still hold a current session.
		if (principal is not null && !await sessions.IsSessionValidAsync(principal, ct))
		{
			return EngineSupport.Unknown;
		}

		await using var db = await contexts.CreateDbContextAsync(ct);
		if (principal is not null)
		{
			if (!long.TryParse(principal.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"),
			                   out var user))
			{
				return EngineSupport.Unknown;
			}

			var account = await AccountRoles.LoadAsync(db, user, ct);
			// With a tenant, the caller must manage that tenant. Without one, the answer spans
			// every tenant's executors, so only an administrator may ask.
			if (tenant is { } managed ? !account.CanManage(managed) : !account.IsIxvotixAdmin)
			{
				return EngineSupport.Unknown;
			}
		}

		return await SupportAsync(db, tenant, ct);
	}

	/// <summary>The adapters and providers that the enabled executors open to a tenant report as available. Unknown when none report anything.</summary>
	internal static async Task<EngineSupport> SupportAsync(IxvotixDbContext db, long? tenant, CancellationToken ct)
	{
		// A null tenant drops the tenant filter. Shared executors (IdTenant null) count for every
		// tenant. Distinct folds the same kind and name reported by several executors into one
		// entry, and only Available rows count.
		var adapters = await db.ExecutionEngineCapability.AsNoTracking()
			.Where(x => x.Available && x.ExecutionEngine.IsEnabled &&
			            (tenant == null || x.ExecutionEngine.IdTenant == null || x.ExecutionEngine.IdTenant == tenant))
			.Select(x => new { x.Kind, x.Name })
			.Distinct()
			.ToListAsync(ct);
		// Nothing reported is returned as Unknown, not as a known support with empty lists.
		if (adapters.Count == 0)
		{
			return EngineSupport.Unknown;
		}

		// The lists are sorted so the same capabilities always produce the same output.
		return new EngineSupport(true,
			[.. adapters.Where(x => x.Kind == "Adapter").Select(x => x.Name).Order()],
			[.. adapters.Where(x => x.Kind == Provider).Select(x => x.Name).Order()],
			// MediaPipe is reported as a feature row
			adapters.Any(x => x.Kind == "Feature" && x.Name == "MediaPipe"));
	}

	/// <summary>The enabled, non-draining executors a tenant may use, as the dropdown's options: its own first, then shared ones, each by name.</summary>
	internal static async Task<List<EngineOption>> OptionsAsync(IxvotixDbContext db, long tenant, CancellationToken ct)
	{
		// One instant for every row, so all options are judged online against the same time.
		var now = DateTime.UtcNow;
		// Ordering by IdTenant == null sorts false before true, so the tenant's own executors come
		// before shared ones. Online status is worked out on the fetched rows.
		return (await db.ExecutionEngine.AsNoTracking()
				       .Where(x => x.IsEnabled && !x.IsDraining && (x.IdTenant == null || x.IdTenant == tenant))
				       .OrderBy(x => x.IdTenant == null).ThenBy(x => x.Name)
				       .Select(x => new { x.Id, x.Name, x.IsRunning, x.LastSeen })
				       .ToListAsync(ct))
			.Select(x => new EngineOption(x.Id, x.Name, EngineRules.IsOnline(x.IsRunning, x.LastSeen, now))).ToList();
	}

	/// <summary>Every executor, online or not, each with what it is doing. Exactly one row per executor: each activity query takes only the newest match.</summary>
	private static async Task<List<EngineInfo>> InfosAsync(IxvotixDbContext db, long? id, CancellationToken ct)
	{
		var now = DateTime.UtcNow;
		// A null id returns every executor. Each subquery ends in FirstOrDefault, so an executor
		// with several open runs or helper roles still yields one row.
		return (await db.ExecutionEngine.AsNoTracking()
				       .Where(x => id == null || x.Id == id)
				       .OrderBy(x => x.Name)
				       .Select(x => new
				       {
					       Engine = x,
					       Tenant = db.Tenant.Where(t => t.Id == x.IdTenant).Select(t => t.Name).FirstOrDefault(),
					       Activity = db.Execution.Where(run => run.IdExecutionEngine == x.Id &&
					                                            run.EndTime == null &&
					                                            run.RecoveryState == "Processing" && !run.IsPaused)
						       .OrderByDescending(run => run.Id)
						       .Select(run => new { run.ExecutionType, Tenant = run.IdTenantNavigation.Name })
						       .FirstOrDefault(),
					       Helping = db.ExecutionParticipant.Where(p => p.IdExecutionEngine == x.Id &&
					                                                    p.Role == "Helper" &&
					                                                    (p.State == "Active" || p.State == "Stopping"))
						       .OrderByDescending(p => p.Id)
						       .Select(p => db.Execution.Where(run => run.Id == p.IdExecution)
							       .Select(run => new { run.ExecutionType, Tenant = run.IdTenantNavigation.Name })
							       .FirstOrDefault())
						       .FirstOrDefault()
				       })
				       .ToListAsync(ct))
			.Select(row =>
			{
				var engine = row.Engine;
				var online = EngineRules.IsOnline(engine.IsRunning, engine.LastSeen, now);
				// Work is shown only for an online executor, so rows left open by an offline one
				// are not shown as current. Its own run takes precedence over a run it is helping
				// with.
				var work = online ? (row.Activity ?? row.Helping) : null;
				return new EngineInfo(engine.Id, engine.Name, engine.Host, engine.Version, engine.IsEnabled,
					engine.IsDraining, online, engine.LastSeen, engine.StartedAt, engine.Mode, engine.IdTenant, row.Tenant,
					engine.ParallelJobCount, engine.InferenceInstances, engine.InferenceThreads, Providers(engine.ExecutionProviders),
					engine.Cpu, engine.LogicalCores, engine.PhysicalCores, engine.Memory, engine.OperatingSystem,
					engine.Avx, engine.Avx2, work?.ExecutionType, work?.Tenant,
					engine.MaxDetectionSize, engine.DetectionSizeCheckedAt,
					// the state applies only to the model in hand
					engine.SemanticModel == "clip-vit-b32" || engine.SemanticState == "Checking"
						? engine.SemanticState
						: null,
					engine.SemanticReason, engine.SemanticSeconds);
			}).ToList();
	}

	/// <summary>
	/// Reads the stored JSON array that SaveAsync writes. A stored JSON null also yields an empty
	/// list.
	/// </summary>
	private static string[] Providers(string json)
	{
		try
		{
			return System.Text.Json.JsonSerializer.Deserialize<string[]>(json) ?? [];
		}
		catch (System.Text.Json.JsonException)
		{
			// not valid JSON: show no providers
			return [];
		}
	}

	public async Task<EnginePage?> PageAsync(ClaimsPrincipal? principal, CancellationToken ct)
	{
		await using var db = await contexts.CreateDbContextAsync(ct);
		var (administer, change) = await AccessAsync(principal, db, ct);
		if (!administer)
		{
			return null;
		}

		// The null-forgiving reads are covered by the Where above, which keeps only executors
		// reporting both disk figures.
		var disks = await db.ExecutionEngine.AsNoTracking()
			.Where(x => x.FreeDiskBytes != null && x.TotalDiskBytes != null)
			.Select(x => new EngineDisk(x.Id, x.FreeDiskBytes!.Value, x.TotalDiskBytes!.Value))
			.ToListAsync(ct);

		var search = SearchSettings.IsOn(await SearchSettings.LoadAsync(db, ct));

		return new EnginePage(change, await InfosAsync(db, null, ct), IxvotixVersion.Current,
			disks, search);
	}

	public async Task<EngineDetails?> DetailsAsync(ClaimsPrincipal? principal, long id, CancellationToken ct)
	{
		await using var db = await contexts.CreateDbContextAsync(ct);
		var (administer, change) = await AccessAsync(principal, db, ct);
		if (!administer)
		{
			return null;
		}

		var engine = (await InfosAsync(db, id, ct)).SingleOrDefault();
		if (engine is null)
		{
			return null;
		}

		var capabilities = await db.ExecutionEngineCapability.AsNoTracking()
				.Where(x => x.IdExecutionEngine == id)
				.OrderBy(x => x.Kind).ThenBy(x => x.Name)
				.Select(x => new EngineCapabilityInfo(x.Kind, x.Name, x.Version, x.Available))
				.ToListAsync(ct);

		// Only a caller who may change an executor gets every tenant to choose from. Others see
		// just the executor's own tenant, or nothing for a shared one.
		var tenants = change
			? await db.Tenant.AsNoTracking().OrderBy(x => x.Name).ThenBy(x => x.Id)
				.Select(x => new TenantOption(x.Id, x.Name))
				.ToListAsync(ct)
			: null;

		IReadOnlyList<TenantOption> reach = tenants is null
			? engine.TenantId is { } own ? [new TenantOption(own, engine.TenantName ?? "")] : []
			: tenants;

		return new EngineDetails(change, engine, capabilities, reach);
	}

	/// <summary>Checks every field before anything is saved, then stores the executor's settings.</summary>
	public async Task<WorkspaceAction> SaveAsync(ClaimsPrincipal? principal, long id,
		EngineChange change, CancellationToken ct)
	{
		await using var db = await contexts.CreateDbContextAsync(ct);
		// Here the second right is named allowed because the parameter already holds the name
		// change.
		var (_, allowed) = await AccessAsync(principal, db, ct);
		if (!allowed)
		{
			return new WorkspaceAction("Forbidden");
		}

		// the form cannot send these, so the save refuses them instead of writing them
		var name = change.Name?.Trim() ?? "";
		// Accepted: a trimmed name of 1 to MaximumNameLength characters without control
		// characters, a known mode, and each count from 1 to its maximum. A null name becomes ""
		// and is refused. Checks run in order, so the first failing one decides the answer.
		if (name.Length is > EngineRules.MaximumNameLength or 0 || name.Any(char.IsControl) || !EngineRules.Modes.Contains(change.Mode) ||
		    change.ParallelJobs is < 1 or > EngineRules.MaximumParallelJobs || change.Instances is < 1 or > PerformanceAdjustment.MaximumInstances ||
		    change.Threads is < 1 or > PerformanceAdjustment.MaximumThreads)
		{
			return new WorkspaceAction("Invalid");
		}

		// a provider name nothing offers refuses the save
		var (providers, providerError) = InferenceSettings.ValidateProviders(change.Providers);
		if (providerError is not null)
		{
			return new WorkspaceAction("Invalid");
		}

		// Loaded with tracking because the fields below are written back through this instance.
		var engine = await db.ExecutionEngine.SingleOrDefaultAsync(x => x.Id == id, ct);
		if (engine is null)
		{
			return new WorkspaceAction("Invalid");
		}

		// A null tenant makes the executor shared. A tenant that is given must exist.
		if (change.TenantId is { } tenant)
		{
			if (!await db.Tenant.AnyAsync(x => x.Id == tenant, ct))
			{
				return new WorkspaceAction("Invalid");
			}
		}

		// what this executor reported it can run; with no report the choice is left alone
		var available = await db.ExecutionEngineCapability.AsNoTracking()
			.Where(x => x.IdExecutionEngine == id && x.Kind == Provider)
			.Select(x => new { x.Name, x.Available })
			.ToListAsync(ct);
		// Every chosen provider needs a reported row of that name with Available set. A provider
		// reported as unavailable refuses the save.
		if (available.Count > 0 && providers.Any(p => available.All(x => x.Name != p || !x.Available)))
		{
			return new WorkspaceAction("ProviderUnavailable");
		}

		// an executor whose cores are unknown still saves
		if (EngineRules.FitsCores(engine.LogicalCores, change.ParallelJobs, change.Instances, change.Threads) == false)
		{
			return new WorkspaceAction("TooManyForCores");
		}

		// another executor already carries the name, compared without case
		if (await IxvotixText.WhereIgnoreCase(db.ExecutionEngine, db.Provider, x => x.Id != id && x.Name == name).AnyAsync(ct))
		{
			return new WorkspaceAction("NameExists");
		}

		engine.Name = name;
		engine.IsEnabled = change.Enabled;
		engine.IsDraining = change.Draining;
		engine.Mode = change.Mode;
		engine.IdTenant = change.TenantId;
		engine.ParallelJobCount = change.ParallelJobs;
		engine.InferenceInstances = change.Instances;
		engine.InferenceThreads = change.Threads;
		// Stored in the JSON form that Providers reads back.
		engine.ExecutionProviders = System.Text.Json.JsonSerializer.Serialize(providers);

		try
		{
			await db.SaveChangesAsync(ct);
		}
		catch (DbUpdateException)
		{
			// a concurrent rename can still lose the race the check above runs ahead of
			return new WorkspaceAction("NameExists");
		}

		return new WorkspaceAction("Saved", id);
	}

	/// <summary>Removes an executor, but not one whose service is still online.</summary>
	public async Task<WorkspaceAction> DeleteAsync(ClaimsPrincipal? principal, long id, CancellationToken ct)
	{
		await using var db = await contexts.CreateDbContextAsync(ct);
		var (_, change) = await AccessAsync(principal, db, ct);
		if (!change)
		{
			return new WorkspaceAction("Forbidden");
		}

		// Tracked, so Remove below can delete this instance.
		var engine = await db.ExecutionEngine.SingleOrDefaultAsync(x => x.Id == id, ct);
		if (engine is null)
		{
			return new WorkspaceAction("Invalid");
		}

		// what a running service is: its own heartbeat has been seen, which is how
		// the page already decides it.
		if (EngineRules.IsOnline(engine.IsRunning, engine.LastSeen, DateTime.UtcNow))
		{
			return new WorkspaceAction("EngineOnline");
		}

		db.ExecutionEngine.Remove(engine);
		await db.SaveChangesAsync(ct);
		return new WorkspaceAction("Deleted", id);
	}
}
