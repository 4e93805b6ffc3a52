using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Server-side checks backing the login endpoint and the periodic authentication refresh</summary>
internal sealed class IxvotixQueries
{
	private readonly IDbContextFactory<IxvotixDbContext> contexts;
	private readonly IPasswordHasher<User> hasher;
	private readonly LoginGuard guard;
	private readonly ILogger<IxvotixQueries> logger;

	/// <summary>
	/// The Job.Status value that CountRegistrationsAsync counts as finished.
	/// </summary>
	private const sbyte PersistingDone = 4;

	/// <summary>Stands in for the stored hash of an unknown account, so its password is hashed like any other.</summary>
	private static readonly User UnknownUser = new();

	/// <summary>A hash of a guid the password can never equal, keeping the comparison the same cost as a real one.</summary>
	private static readonly string UnknownHash
		= new PasswordHasher<User>().HashPassword(UnknownUser, Guid.NewGuid().ToString());

	public IxvotixQueries(
		IDbContextFactory<IxvotixDbContext> contexts,
		IPasswordHasher<User> hasher,
		LoginGuard guard,
		ILogger<IxvotixQueries> logger)
	{
		this.contexts = contexts;
		this.hasher = hasher;
		this.guard = guard;
		this.logger = logger;
	}

	/// <summary>Applies the login checks and throttling without touching the response: whatever replaces the cookie after a good check is decided by the caller. An account with a second factor turns the result into one pending sign-in, redeemed through <see cref="CompleteAsync"/>.</summary>
	public async Task<LoginOutcome> AuthenticateAsync(LoginRequest login, string scheme, CancellationToken cancellation)
	{
		// Blank names, names over 50 characters after trimming, and empty or overlong passwords
		// are refused. They touch neither the database nor the guard, so they never count toward a
		// lock.
		var username = login.Username?.Trim();
		if (string.IsNullOrWhiteSpace(username) ||
			username.Length > 50 ||
			login.Password is not ({ Length: > 0 and <= PasswordRules.MaximumLength }))
			return new LoginOutcome(null, false, null);

		// Checked before the lookup, so a locked name costs no query and no hash.
		if (guard.IsLocked(username))
			return new LoginOutcome(null, true, null);

		await using var db = await contexts.CreateDbContextAsync(cancellation);
		var user = await db.User
			.AsNoTracking()
			.WhereIgnoreCase(db.Provider, row => row.Username == username)
			.SingleOrDefaultAsync(cancellation);

		// An unknown name still goes through a full hash check. Its answer then takes about as
		// long as a wrong password for a real account.
		var hash = user?.Password ?? UnknownHash;
		var valid = VerifyPassword(user ?? UnknownUser, hash, login.Password);

		if (user == null || !valid)
		{
			// Unknown names and wrong passwords count alike against the typed name. The warning is
			// logged only for the failure that sets the lock.
			var locked = guard.Failed(username);
			if (locked)
				logger.LogWarning("Sign-in for user name {Username} locked for {Minutes} minutes after {Failures} failures.",
					username, LoginGuard.LockTime.TotalMinutes, LoginGuard.MaximumFailures);
			return new LoginOutcome(null, locked, null);
		}

		// No principal yet, and the guard is not reset, so failures keep counting until the code
		// is accepted. The stamp and TOTP time are captured for CompleteAsync to compare.
		if (user.TotpEnabledTime is { } since)
			return new LoginOutcome(null, false,
				new PendingSignIn(user.Id, user.Username, SessionEndpoints.Stamp(user.SecurityStamp, user.Password), since));

		guard.Succeeded(username);
		return new LoginOutcome(Principal(user.Id, user.SecurityStamp, user.Password, scheme), false, null);
	}

	/// <summary>Redeems a code for the pending sign-in from <see cref="AuthenticateAsync"/> and builds the signed-in principal; credentials or the second factor changing in between fail closed.</summary>
	public async Task<LoginOutcome> CompleteAsync(PendingSignIn pending, string? code, TwoFactorService twoFactor, string scheme, CancellationToken cancellation)
	{
		if (guard.IsLocked(pending.Username))
			return new LoginOutcome(null, true, null);

		await using var db = await contexts.CreateDbContextAsync(cancellation);
		var user = await db.User
			.AsNoTracking()
			.SingleOrDefaultAsync(row => row.Id == pending.User, cancellation);

		// A changed password, security stamp or TOTP setup since the first step ends the pending
		// sign-in. This counts no failure.
		if (user == null || SessionEndpoints.Stamp(user.SecurityStamp, user.Password) != pending.Stamp ||
			user.TotpEnabledTime != pending.TwoFactorSince)
			return new LoginOutcome(null, false, null);

		// A missing or wrong code counts a failure. The pending sign-in is handed back for another
		// try until the name locks, and then it is dropped.
		if (code == null || !await twoFactor.VerifyAsync(user.Id, code, cancellation))
		{
			var locked = guard.Failed(pending.Username);
			return new LoginOutcome(null, locked, locked ? null : pending);
		}

		guard.Succeeded(pending.Username);
		return new LoginOutcome(Principal(user.Id, user.SecurityStamp, user.Password, scheme), false, null);
	}

	/// <summary>Rechecks an existing sign-in against the account and issues a fresh one, or null once the account or its stamp say the session is gone.</summary>
	public async Task<ClaimsPrincipal?> RenewAsync(ClaimsPrincipal principal, string scheme, CancellationToken cancellation)
	{
		if (!long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
			return null;

		await using var db = await contexts.CreateDbContextAsync(cancellation);
		var user = await db.User
			.AsNoTracking()
			.Where(row => row.Id == userId)
			.Select(row => new { row.SecurityStamp, row.Password })
			.SingleOrDefaultAsync(cancellation);

		return user != null && SessionEndpoints.MatchesStamp(principal, user.SecurityStamp, user.Password)
			? Principal(userId, user.SecurityStamp, user.Password, scheme)
			: null;
	}

	private static ClaimsPrincipal Principal(long userId, string securityStamp, string passwordHash, string scheme)
	{
		// The end time is stored as Unix seconds in invariant culture, so parsing does not depend
		// on the server's culture.
		var ends = DateTimeOffset.UtcNow.Add(SessionEndpoints.SessionLifetime);
		var claims = new ClaimSequence<Claim>(new[]
		{
			new Claim(ClaimTypes.NameIdentifier, userId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
			new Claim("ixvotix:session-ends", ends.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture)),
			new Claim("ixvotix:session-stamp", SessionEndpoints.Stamp(securityStamp, passwordHash))
		});
		return new(new ClaimsIdentity(claims, scheme));
	}

	/// <summary>Whether the sign-in is still current and matches the account's stamp</summary>
	public async Task<bool> IsSessionValidAsync(ClaimsPrincipal principal, CancellationToken cancellation = default)
	{
		// Two separate tests: the session's own time, then the stamp against the stored account. A
		// deleted account fails.
		if (!SessionEndpoints.IsCurrent(principal) ||
			!long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
			return false;

		await using var db = await contexts.CreateDbContextAsync(cancellation);
		var user = await db.User
			.AsNoTracking()
			.Where(row => row.Id == userId)
			.Select(row => new { row.SecurityStamp, row.Password })
			.SingleOrDefaultAsync(cancellation);

		return user != null && SessionEndpoints.MatchesStamp(principal, user.SecurityStamp, user.Password);
	}

	/// <summary>Whether an existing account manages at least one tenant. A missing or anonymous account returns false.</summary>
	public async Task<bool> ManagesAnyTenantAsync(ClaimsPrincipal principal, CancellationToken cancellation = default)
	{
		if (!long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
			return false;

		await using var db = await contexts.CreateDbContextAsync(cancellation);
		var roles = await AccountRoles.LoadAsync(db, userId, cancellation);
		return roles.ManagesAnyTenant;
	}

	/// <summary>Rotates the user's security stamp so every existing sign-in cookie stops validating.</summary>
	public async Task RevokeSessionsAsync(ClaimsPrincipal principal, CancellationToken cancellation = default)
	{
		if (!long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
			return;

		await using var db = await contexts.CreateDbContextAsync(cancellation);
		var user = await db.User.SingleOrDefaultAsync(row => row.Id == userId, cancellation);
		// A cookie that no longer matches changes nothing, so only a current session can rotate
		// the stamp.
		if (user is { } && SessionEndpoints.MatchesStamp(principal, user.SecurityStamp, user.Password))
		{
			user.SecurityStamp = Guid.NewGuid().ToString();
			await db.SaveChangesAsync(cancellation);
		}
	}

	/// <summary>Verifies without letting a malformed stored hash become a server error, which on the login endpoint would skip throttling entirely.</summary>
	private bool VerifyPassword(User user, string hash, string password)
	{
		try
		{
			// Any outcome other than Failed passes, including SuccessRehashNeeded. No rehash is
			// stored here.
			return hasher.VerifyHashedPassword(user, hash, password) != PasswordVerificationResult.Failed;
		}
		catch (FormatException)
		{
			// The throwaway check keeps a malformed stored hash from answering faster than a
			// normal verification.
			hasher.VerifyHashedPassword(UnknownUser, UnknownHash, password);
			return false;
		}
	}

	/// <summary>Dashboard figures for the selected tenant, or the first readable one when none is given or it is not readable; null once the session is no longer current.</summary>
	public async Task<DashboardData?> DashboardAsync(ClaimsPrincipal principal, long? tenantId, CancellationToken cancellation = default)
	{
		if (!SessionEndpoints.IsCurrent(principal) ||
			!long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
			return null;

		await using var db = await contexts.CreateDbContextAsync(cancellation);

		// One snapshot for the name, the roles and the figures, so a concurrent role, tenant, or password change cannot split them
		await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellation);

		var account = await db.User
			.Where(row => row.Id == userId)
			.Select(row => new
			{
				row.Firstname,
				row.Lastname,
				row.Username,
				row.SecurityStamp,
				row.Password
			})
			.SingleOrDefaultAsync(cancellation);

		if (account is not { } || !SessionEndpoints.MatchesStamp(principal, account.SecurityStamp, account.Password))
			return null;

		// Example: first name "Ann" with an empty last name gives "Ann". When both are empty, the
		// user name is used.
		var name = $"{account.Firstname} {account.Lastname}".Trim();
		if (name.Length == 0)
			name = account.Username;

		// Only the tenants this account may read
		var roles = await AccountRoles.LoadAsync(db, userId, cancellation);
		var tenants = await TenantWorkspaceService.ReadableTenants(db, roles, cancellation);

		// Only a sortyadmin sees the latest system log entries
		List<SystemLogEntry>? systemLog = null;
		if (roles.IsIxvotixAdmin)
		{
			// Newest 25 entries, with Id breaking ties between equal times.
			systemLog = await db.SystemLog
				.OrderByDescending(row => row.CreationTime)
				.ThenByDescending(row => row.Id)
				.Take(25)
				.Select(row => new SystemLogEntry(row.CreationTime, row.Message.Substring(0, 4000), row.MessageData))
				.ToListAsync(cancellation);
		}

		// A tenant id that is missing or not readable falls back to the first readable tenant.
		var selected = tenants.Find(tenant => tenant.Id == tenantId) ?? tenants.FirstOrDefault();

		if (selected == null)
		{
			// No readable tenant still returns the name, the empty tenant list and any system log,
			// with every figure zero.
			return new DashboardData(name, tenants, null, 0, 0, 0,
									 new RegistrationCounts(0, 0, 0, 0, 0, 0), Array.Empty<RecentRequest>(), Array.Empty<RecentRun>(),
									 Array.Empty<UpcomingEvent>(), Array.Empty<PersonFrequency>(), systemLog, roles.IsIxvotixAdmin ? "IxvotixAdmin" : null,
									 null);
		}

		var mediaItemCount = await db.MediaItem.CountAsync(row => row.IdTenant == selected.Id, cancellation);

		IQueryable<Execution> executions = db.Execution.AsNoTracking().Where(row => row.IdTenant == selected.Id);
		IQueryable<ExecutionRequest> requests = db.ExecutionRequest.AsNoTracking().Where(row => row.IdTenant == selected.Id);

		var executionsInProgress = await executions.CountAsync(row => row.EndTime == null, cancellation);

		// Counts only requests that are not disabled and are in status "NEU" or
		// "RestartRequested".
		var executionsQueuedOrFailed = await requests.CountAsync(row =>
			!row.IsDisabled && (row.Status == "NEU" || row.Status == "RestartRequested"), cancellation);

		// The ten newest requests, with Id breaking ties. The job counts belong to the run each
		// request points at.
		var rawRequests = await requests
			.OrderByDescending(row => row.CreationDate)
			.ThenByDescending(row => row.Id)
			.Take(10)
			.Select(row => new
			{
				row.Id,
				row.ExecutionType,
				row.PlannedExecutionDate,
				row.Status,
				row.IsDisabled,
				Run = db.Execution
					.Where(run => run.Id == row.IdExecution)
					.Select(run => new
					{
						run.RecoveryState,
						run.EndTime,
						run.IsPaused,
						run.CleanupComplete
					})
					.FirstOrDefault(),
				Total = db.Job.Count(job => job.IdExecution == row.IdExecution),
				Failed = db.Job.Count(job => job.IdExecution == row.IdExecution && job.Status == 5)
			})
			.ToListAsync(cancellation);

		List<RecentRequest> recentRequests = rawRequests.Select(row => {
			string state = TenantWorkspaceService.RequestState(row.Status, row.IsDisabled, row.Run is { } run
				? TenantWorkspaceService.RunState(run.RecoveryState, run.EndTime, run.IsPaused, run.CleanupComplete, row.Total, row.Failed, false)
				: null);

			return new RecentRequest(row.Id, row.ExecutionType, row.PlannedExecutionDate, row.Status, row.IsDisabled, state);
		}).ToList();

		var rawRuns = await executions
			.OrderByDescending(row => row.StartTime)
			.ThenByDescending(row => row.Id)
			.Take(10)
			.Select(row => new
			{
				row.Id,
				row.ExecutionType,
				row.StartTime,
				row.EndTime,
				row.IsPaused,
				row.RecoveryState,
				row.CleanupComplete,
				Cancelled = db.ExecutionRequest.Any(request => request.Id == row.IdExecutionRequest && request.Status == "Cancelled"),
				Total = db.Job.Count(job => job.IdExecution == row.Id),
				Failed = db.Job.Count(job => job.IdExecution == row.Id && job.Status == 5)
			})
			.ToListAsync(cancellation);

		List<RecentRun> recentRuns = rawRuns.Select(row =>
			new RecentRun(row.Id, row.ExecutionType, row.StartTime, row.EndTime, row.IsPaused, row.RecoveryState,
				 TenantWorkspaceService.RunState(row.RecoveryState, row.EndTime, row.IsPaused, row.CleanupComplete, row.Total, row.Failed, row.Cancelled)))
			.ToList();

		RegistrationCounts counts = await CountRegistrationsAsync(db, selected.Id, DateTime.UtcNow, cancellation);

		var utcNow = DateTime.UtcNow;

		// Events that have not ended, including ones in progress, soonest start first, at most
		// five.
		List<UpcomingEvent> upcomingEvents = await db.Event
			.Where(row => row.IdTenant == selected.Id && row.EndTime >= utcNow)
			.OrderBy(row => row.StartTime)
			.ThenBy(row => row.Id)
			.Take(5)
			.Select(row => new UpcomingEvent(row.DisplayName, row.StartTime, row.EndTime))
			.ToListAsync(cancellation);

		// The six people in the most media items of this tenant, with lower id first on a tie.
		// DisplayName falls back to Name.
		List<PersonFrequency> personFrequency = await db.PersonMediaItem
			.Where(row => row.IdTenant == selected.Id)
			.GroupBy(row => new { row.IdPerson, row.Person.DisplayName, row.Person.Name })
			.Select(group => new
			{
				Id = group.Key.IdPerson,
				Name = group.Key.DisplayName ?? group.Key.Name,
				MediaItems = group.Count()
			})
			.OrderByDescending(person => person.MediaItems)
			.ThenBy(person => person.Id)
			.Take(6)
			.Select(person => new PersonFrequency(person.Id, person.Name, person.MediaItems))
			.ToListAsync(cancellation);

		var aiTrends = await TenantWorkspaceService.AiTrendSummaryAsync(db, selected.Id, cancellation);

		return new(name, tenants, selected.Id, mediaItemCount, executionsInProgress,
				   executionsQueuedOrFailed, counts, recentRequests, recentRuns, upcomingEvents, personFrequency,
				   systemLog, roles.RoleIn(selected.Id), aiTrends);
	}

	/// <summary>Finished work jobs with a resulting media item in <paramref name="tenantId"/>, counted up to <paramref name="now"/> over the last day, four weeks, three and six months, the year so far and in total.</summary>
	private static async Task<RegistrationCounts> CountRegistrationsAsync(IxvotixDbContext db,
																		   long tenantId, DateTime now, CancellationToken cancellation)
	{
		// Day and four weeks are fixed spans. AddMonths keeps the calendar day but clamps to month
		// end, so the 31st minus three months in a 30-day month gives the 30th. The year starts at
		// January 1 of now's year.
		var day = now.AddHours(-24);
		var weeks = now.AddDays(-28);
		var threeMonths = now.AddMonths(-3);
		var sixMonths = now.AddMonths(-6);
		var year = new DateTime(now.Year, 1, 1);

		// Grouping on a constant puts every match in one group, so all six counts come from one
		// query. With no matches there is no group, and the line below returns zeros. The windows
		// do not always nest: early in the year the year-to-date count can be smaller than the
		// three-month count.
		var counts = await db.Job
			.Where(job => job.IdTenant == tenantId && job.Status == PersistingDone &&
						  job.ResultingMediaItem != null &&
						  job.EndTime != null && job.EndTime <= now &&
						  job.Execution.ExecutionType == "Work" && job.Execution.RecoveryState != "Deleting")
			.GroupBy(_ => 1)
			.Select(jobs => new RegistrationCounts(
				jobs.Count(job => job.EndTime >= day),
				jobs.Count(job => job.EndTime >= weeks),
				jobs.Count(job => job.EndTime >= threeMonths),
				jobs.Count(job => job.EndTime >= sixMonths),
				jobs.Count(job => job.EndTime >= year),
				jobs.Count()))
			.SingleOrDefaultAsync(cancellation);
		return counts ?? new RegistrationCounts(0, 0, 0, 0, 0, 0);
	}
}
