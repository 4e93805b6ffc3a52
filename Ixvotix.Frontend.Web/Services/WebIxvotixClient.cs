/*
 * Implements the shared client interface for the server-rendered web shell by calling server-side
 * services in-process. Most members go through WorkspaceAsync, which reads the circuit's current
 * ClaimsPrincipal, hands it to one service call, and turns a DbException or DbUpdateException into
 * a logged warning and a null result. Members with non-nullable results replace that null with an
 * "Unavailable" value, while nullable loaders pass the null straight to the caller. Storage tests
 * and first-run setup with a new account are handed to a browser-side JavaScript module along with
 * an antiforgery token. Sign-in, sign-out and login-code submission are not handled here.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Ixvotix.Data;
using Ixvotix.Frontend.Shared.Services;
using System.Data.Common;
using System.Security.Claims;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Connects server-rendered Blazor surfaces to the shared Ixvotix database surface.</summary>
internal sealed class WebIxvotixClient(
    AuthenticationStateProvider auth,
    IxvotixQueries queries,
    IxvotixSetup setup,
    AntiforgeryStateProvider antiforgery,
    IJSRuntime js,
    TenantWorkspaceService workspace,
    EngineService engines,
    AccountService accounts,
    AdminService admin,
    SearchAdminService search,
    TwoFactorService twoFactor,
    CertificateService certificates,
    Appearance look,
    ILogger<WebIxvotixClient> logger) : IIxvotixClient
{
	/// <summary>
	/// Database failures surface to the page as null. Every nullable loader below that goes through
	/// WorkspaceAsync behaves the same way.
	/// </summary>
	public Task<SchedulePage?> LoadSchedulesAsync(long tenantId) => WorkspaceAsync(
		user => admin.SchedulesAsync(user, tenantId, CancellationToken.None));

	/// <summary>
	/// A null from WorkspaceAsync means a database failure, and the shared Unavailable action
	/// replaces it, so the caller always receives a WorkspaceAction.
	/// </summary>
	public async Task<WorkspaceAction> SaveScheduleAsync(long tenantId, long? scheduleId, ScheduleInput input) =>
		await WorkspaceAsync(async user => await admin.SaveScheduleAsync(
			user, tenantId, scheduleId, input, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The schedule id and the tenant id both go to the admin service unchanged. Any tenant or
	/// permission check is left to that service.
	/// </summary>
	public async Task<WorkspaceAction> DeleteScheduleAsync(long tenantId, long scheduleId) =>
		await WorkspaceAsync(async user => await admin.DeleteScheduleAsync(
			user, tenantId, scheduleId, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The calls run in order: the admin system settings are read first and then passed into
	/// search.CompleteAsync, which returns the page. A database failure in either call yields null
	/// for the whole page.
	/// </summary>
	public Task<SystemSettingsPage?> LoadSystemAsync() => WorkspaceAsync(
		async user => await search.CompleteAsync(
			user, await admin.SystemAsync(user, CancellationToken.None)));

	public async Task<WorkspaceAction> SaveSystemAsync(SystemSettingsInput input) =>
		await WorkspaceAsync(async user =>
		{
			// The comparison with "Saved" is exact and case-sensitive. When both saves run, the
			// caller sees only the search result's code. For example, if the admin save returns
			// "Saved" and the search save returns another code, that other code is returned.
			var result = await admin.SaveSystemAsync(user, input.Backup, input.Mail, CancellationToken.None);
			// Search settings are only saved after the maintenance and mail settings were saved.
			return result.Code == "Saved"
				? await search.SaveAsync(user, input.Translation, input.MaxCandidates)
				: result;
		}) ?? Unavailable;

	/// <summary>
	/// Unlike the admin calls, the search service methods here receive no cancellation token.
	/// </summary>
	public async Task<WorkspaceAction> SetSemanticSearchAsync(bool enabled) =>
		await WorkspaceAsync(async user => await search.SetSemanticAsync(user, enabled)) ?? Unavailable;

	/// <summary>
	/// The check result comes entirely from the search service. A database failure maps to
	/// Unavailable.
	/// </summary>
	public async Task<WorkspaceAction> CheckSemanticSearchAsync() =>
		await WorkspaceAsync(async user => await search.CheckSemanticAsync(user)) ?? Unavailable;

	/// <summary>
	/// The AI server list is read through the search service for the current principal.
	/// </summary>
	public Task<AiServerPage?> LoadAiServersAsync() => WorkspaceAsync(
		user => search.ServersAsync(user));

	/// <summary>
	/// A nullable serverId is forwarded unchanged. Telling a new server apart from an existing one
	/// is up to the search service.
	/// </summary>
	public async Task<WorkspaceAction> SaveAiServerAsync(long? serverId, AiServerInput input) =>
		await WorkspaceAsync(async user => await search.SaveServerAsync(user, serverId, input)) ?? Unavailable;

	/// <summary>
	/// Removing a server follows the same null-to-Unavailable mapping as the other actions.
	/// </summary>
	public async Task<WorkspaceAction> DeleteAiServerAsync(long serverId) =>
		await WorkspaceAsync(async user => await search.DeleteServerAsync(user, serverId)) ?? Unavailable;

	/// <summary>
	/// Evaluation runs against a stored server id, while TestAiServerAsync below also accepts
	/// unsaved input.
	/// </summary>
	public async Task<WorkspaceAction> EvaluateAiServerAsync(long serverId) =>
		await WorkspaceAsync(async user => await search.EvaluateServerAsync(user, serverId)) ?? Unavailable;

	/// <summary>
	/// A failed test result replaces null here, with false, the "Unavailable" code and no further
	/// detail, so the caller always gets an AiServerTestResult.
	/// </summary>
	public async Task<AiServerTestResult> TestAiServerAsync(long? serverId, AiServerInput input) =>
		await WorkspaceAsync(async user => await search.TestServerAsync(user, serverId, input))
			?? new(false, "Unavailable", null);

	/// <summary>
	/// Only the request is issued here. Delivery itself is handled by the admin service.
	/// </summary>
	public async Task<WorkspaceAction> RequestTestMailAsync() =>
		await WorkspaceAsync(async user => await admin.RequestTestMailAsync(user, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// Invitations are scoped to the given tenant id and read for the current principal.
	/// </summary>
	public Task<IReadOnlyList<InvitationItem>?> LoadInvitationsAsync(long tenantId) => WorkspaceAsync(
		user => admin.InvitationsAsync(user, tenantId, CancellationToken.None));

	/// <summary>
	/// Only Role and Days are taken from the request. A database failure yields a LinkCreated
	/// carrying "Unavailable".
	/// </summary>
	public async Task<LinkCreated> CreateInvitationAsync(long tenantId, InvitationRequest request) =>
		await WorkspaceAsync(async user => await admin.CreateInvitationAsync(user, tenantId, request.Role, request.Days, CancellationToken.None))
			?? new("Unavailable");

	public async Task<WorkspaceAction> RevokeInvitationAsync(long tenantId, long invitationId) =>
		await WorkspaceAsync(async user => await admin.RevokeInvitationAsync(user, tenantId, invitationId, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// An unauthenticated principal is replaced with null, so the admin service receives null for
	/// anonymous visitors and the lookup relies on the token alone.
	/// </summary>
	public Task<InvitationInfo?> LoadInvitationAsync(string token) => WorkspaceAsync(
		async user => await admin.InvitationInfoAsync(user.Identity?.IsAuthenticated == true ? user : null, token, CancellationToken.None));

	/// <summary>
	/// The same null substitution lets an invitation be accepted by a visitor who is not signed in.
	/// </summary>
	public async Task<WorkspaceAction> AcceptInvitationAsync(string token, InvitationAccept input) =>
		await WorkspaceAsync(async user => await admin.AcceptInvitationAsync(
			user.Identity?.IsAuthenticated == true ? user : null, token, input, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// Share links are listed per tenant and event for the current principal.
	/// </summary>
	public Task<IReadOnlyList<ShareLinkItem>?> LoadShareLinksAsync(long tenantId, long eventId) => WorkspaceAsync(
		user => admin.ShareLinksAsync(user, tenantId, eventId, CancellationToken.None));

	/// <summary>
	/// Only Days is forwarded from the share request.
	/// </summary>
	public async Task<LinkCreated> CreateShareLinkAsync(long tenantId, long eventId, ShareRequest request) =>
		await WorkspaceAsync(async user => await admin.CreateShareLinkAsync(
			user, tenantId, eventId, request.Days, CancellationToken.None)) ?? new("Unavailable");

	public async Task<WorkspaceAction> RevokeShareLinkAsync(long tenantId, long linkId) =>
		await WorkspaceAsync(async user => await admin.RevokeShareLinkAsync(user, tenantId, linkId, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The principal is discarded and only the token is used. The call is still wrapped so that
	/// database failures become null instead of exceptions.
	/// </summary>
	public Task<SharedEvent?> LoadSharedEventAsync(string token) => WorkspaceAsync(
		_ => admin.SharedEventAsync(token, CancellationToken.None));

	/// <summary>
	/// The web shell always reports itself as non-mobile.
	/// </summary>
	public bool IsMobile => false;

	/// <summary>
	/// A null tenantId is passed through to the account service as is.
	/// </summary>
	public Task<AccountsPage?> LoadAccountsAsync(long? tenantId) => WorkspaceAsync(
		user => accounts.PageAsync(user, tenantId, CancellationToken.None));

	/// <summary>
	/// Member changes are tenant-scoped. Failures map to Unavailable.
	/// </summary>
	public async Task<WorkspaceAction> SaveMemberAsync(long tenantId, MemberInput input) =>
		await WorkspaceAsync(async user => await accounts.SaveMemberAsync(user, tenantId, input, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The userId names the member being removed, while the acting user comes from the circuit
	/// principal.
	/// </summary>
	public async Task<WorkspaceAction> RemoveMemberAsync(long tenantId, long userId) =>
		await WorkspaceAsync(async user => await accounts.RemoveMemberAsync(user, tenantId, userId, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The nullable accountId goes to the account service unchanged.
	/// </summary>
	public async Task<WorkspaceAction> SaveAccountAsync(long? accountId, AccountInput input) =>
		await WorkspaceAsync(async user => await accounts.SaveAccountAsync(user, accountId, input, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// A database failure during deletion maps to Unavailable rather than an exception.
	/// </summary>
	public async Task<WorkspaceAction> DeleteAccountAsync(long accountId) =>
		await WorkspaceAsync(async user => await accounts.DeleteAccountAsync(user, accountId, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The profile being saved belongs to the circuit principal, since no account id is passed.
	/// </summary>
	public async Task<WorkspaceAction> SaveProfileAsync(ProfileInput input) =>
		await WorkspaceAsync(async user => await accounts.SaveProfileAsync(user, input, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The password change is applied to the circuit principal's own account.
	/// </summary>
	public async Task<WorkspaceAction> ChangePasswordAsync(PasswordChange change) =>
		await WorkspaceAsync(async user => await accounts.ChangePasswordAsync(user, change, CancellationToken.None)) ?? Unavailable;

	// A login challenge is bound to the HttpContext that issued it; the Blazor circuit is
	// not that context, so the web client never completes it here.
	public Task<LoginResult> SubmitCodeAsync(string code) => Task.FromResult(LoginResult.Unavailable);

	/// <summary>
	/// A database failure returns a null status instead of throwing.
	/// </summary>
	public Task<TwoFactorStatus?> LoadTwoFactorAsync() => WorkspaceAsync(
		user => twoFactor.StatusAsync(user, CancellationToken.None));

	/// <summary>
	/// The setup data comes from the two-factor service. It is null on database failure.
	/// </summary>
	public Task<TwoFactorSetup?> BeginTwoFactorAsync() => WorkspaceAsync(
		user => twoFactor.BeginAsync(user, CancellationToken.None));

	/// <summary>
	/// On failure the caller gets a TwoFactorCodes carrying "Unavailable" rather than null.
	/// </summary>
	public async Task<TwoFactorCodes> ConfirmTwoFactorAsync(TwoFactorConfirm input) =>
		await WorkspaceAsync(async user => await twoFactor.ConfirmAsync(user, input, CancellationToken.None))
		?? new("Unavailable");

	/// <summary>
	/// The disable request carries a TwoFactorPassword, which is passed on unchanged.
	/// </summary>
	public async Task<WorkspaceAction> DisableTwoFactorAsync(TwoFactorPassword input) =>
		await WorkspaceAsync(async user => await twoFactor.DisableAsync(user, input, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// Renewal uses the same "Unavailable" fallback as confirmation.
	/// </summary>
	public async Task<TwoFactorCodes> RenewRecoveryCodesAsync(TwoFactorPassword input) =>
		await WorkspaceAsync(async user => await twoFactor.RenewCodesAsync(user, input, CancellationToken.None))
		?? new("Unavailable");

	/// <summary>
	/// Unlike the other two-factor calls, this one targets an explicit accountId.
	/// </summary>
	public async Task<WorkspaceAction> ResetTwoFactorAsync(long accountId) =>
		await WorkspaceAsync(async user => await twoFactor.ResetAsync(user, accountId, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The certificate page is read for the current principal.
	/// </summary>
	public Task<CertificatesPage?> LoadCertificatesAsync() => WorkspaceAsync(
		user => certificates.PageAsync(user, CancellationToken.None));

	/// <summary>
	/// The request input is forwarded unchanged to the certificate service.
	/// </summary>
	public async Task<WorkspaceAction> RequestCertificateAsync(CertificateRequestInput input) =>
		await WorkspaceAsync(async user => await certificates.RequestAsync(user, input, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The domains string is forwarded unparsed. Splitting or validating it is left to the
	/// certificate service.
	/// </summary>
	public Task<CertificateCheck?> CheckCertificateAsync(string domains) => WorkspaceAsync(
		user => certificates.CheckAsync(user, domains, CancellationToken.None));

	/// <summary>
	/// Uploaded certificate data is passed straight to the service.
	/// </summary>
	public async Task<WorkspaceAction> UploadCertificateAsync(CertificateUpload upload) =>
		await WorkspaceAsync(async user => await certificates.UploadAsync(user, upload, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// Renewal is requested by certificate id.
	/// </summary>
	public async Task<WorkspaceAction> RenewCertificateAsync(long id) =>
		await WorkspaceAsync(async user => await certificates.RenewAsync(user, id, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// The auto-renew flag is set per certificate id.
	/// </summary>
	public async Task<WorkspaceAction> SetCertificateAutoRenewAsync(long id, bool enabled) =>
		await WorkspaceAsync(async user => await certificates.SetAutoRenewAsync(user, id, enabled, CancellationToken.None))
		?? Unavailable;

	/// <summary>
	/// A nullable id is passed unchanged to the certificate service.
	/// </summary>
	public async Task<WorkspaceAction> ActivateCertificateAsync(long? id) =>
		await WorkspaceAsync(async user => await certificates.ActivateAsync(user, id, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// Deletion by id follows the null-to-Unavailable mapping.
	/// </summary>
	public async Task<WorkspaceAction> DeleteCertificateAsync(long id) =>
		await WorkspaceAsync(async user => await certificates.DeleteAsync(user, id, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// A database failure yields null, so the caller must handle a missing download.
	/// </summary>
	public Task<CertificateDownload?> DownloadCertificateAsync(long id) => WorkspaceAsync(
		user => certificates.DownloadAsync(user, id, CancellationToken.None));

	/// <summary>
	/// A database failure yields a null policy.
	/// </summary>
	public Task<TwoFactorPolicy?> LoadTwoFactorPolicyAsync() => WorkspaceAsync(
		user => twoFactor.LoadPolicyAsync(user, CancellationToken.None));

	/// <summary>
	/// The policy object is saved as given.
	/// </summary>
	public async Task<WorkspaceAction> SaveTwoFactorPolicyAsync(TwoFactorPolicy policy) =>
		await WorkspaceAsync(async user => await twoFactor.SavePolicyAsync(user, policy, CancellationToken.None))
		?? Unavailable;

	/// <summary>Build the protected path for a tenant-scoped original on the shared web root.</summary>
	public Task<string> LoadOriginalMediaItemAsync(long tenantId, long pictureId) => Task.FromResult(
		FormattableString.Invariant($"media/original/{tenantId}/{pictureId}"));

	/// <summary>
	/// Read shared application state using the Blazor circuit's authentication state.
	/// Temporary data access failures degrade to the shared UI's normal "not found"
	/// path; they are not silently converted into an anonymous empty catalog.
	/// </summary>
	private async Task<T?> WorkspaceAsync<T>(Func<ClaimsPrincipal, Task<T?>> action) where T : class
	{
		// Reading the authentication state sits inside the try, but only database exceptions are
		// caught. Any other exception, including ones thrown by the action, propagates to the
		// caller.
		try
		{
			var state = await auth.GetAuthenticationStateAsync();
			// The principal is passed even when anonymous, so each service decides for itself what
			// an unauthenticated user may see.
			return await action(state.User);
		}
		catch (Exception exception) when (exception is DbException or DbUpdateException)
		{
			// Keep connection strings, queries, and raw database messages on the server; the
			// logger receives the original exception for diagnosis.
			logger.LogWarning(exception, "Ixvotix workspace operation failed.");
			// Each public caller either returns this null directly or replaces it with an
			// "Unavailable" value of its own result type.
			return null;
		}
	}

	/// <summary>
	/// A null tenantId is forwarded, and the selection logic is left to the workspace service.
	/// </summary>
	public Task<WorkspaceSelection?> LoadWorkspaceAsync(long? tenantId) => WorkspaceAsync(
		user => workspace.SelectionAsync(user, tenantId));

	/// <summary>
	/// The engine list is read for the current principal.
	/// </summary>
	public Task<EnginePage?> LoadEnginesAsync() => WorkspaceAsync(
		user => engines.PageAsync(user, CancellationToken.None));

	/// <summary>
	/// Engine details are null when the database fails.
	/// </summary>
	public Task<EngineDetails?> LoadEngineAsync(long engineId) => WorkspaceAsync(
		user => engines.DetailsAsync(user, engineId, CancellationToken.None));

	/// <summary>
	/// The engine change is forwarded by id.
	/// </summary>
	public async Task<WorkspaceAction> SaveEngineAsync(long engineId, EngineChange change) =>
		await WorkspaceAsync(async user => await engines.SaveAsync(user, engineId, change, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// Deletion maps database failure to Unavailable.
	/// </summary>
	public async Task<WorkspaceAction> DeleteEngineAsync(long engineId) =>
		await WorkspaceAsync(async user => await engines.DeleteAsync(user, engineId, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// This method does not use WorkspaceAsync. Its result is non-nullable, and on database failure
	/// it falls back to EngineSupport.Unknown instead of null.
	/// </summary>
	public async Task<EngineSupport> LoadEngineSupportAsync(long? tenantId)
	{
		try
		{
			var user = (await auth.GetAuthenticationStateAsync()).User;
			// As with invitations, an unauthenticated principal becomes null before it reaches the
			// engine service.
			return await engines.SupportAsync(user.Identity?.IsAuthenticated == true ? user : null, tenantId, CancellationToken.None);
		}
		catch (Exception exception) when (exception is DbException or DbUpdateException)
		{
			logger.LogWarning(exception, "Ixvotix engine support could not be read.");
			// Unknown is returned after logging, so callers cannot tell a database failure from
			// genuinely unknown support.
			return EngineSupport.Unknown;
		}
	}

	/// <summary>
	/// This is the only wrapped call here that forwards the caller's cancellation token instead of
	/// CancellationToken.None.
	/// </summary>
	public Task<ActivityPage?> LoadActivityAsync(
		long tenantId, long? requestId, long? jobId, CancellationToken cancellation) => WorkspaceAsync(
		user => workspace.ActivityAsync(user, tenantId, requestId, jobId, cancellation));

	/// <summary>
	/// Skip defaults to 0 and mode to the name "Standard", so the mode travels as a string. The
	/// service takes the token before skip and mode, and the call is ordered to match.
	/// </summary>
	public Task<MediaItemSearchPage?> SearchMediaItemsAsync(
		long tenantId, string query, int skip = 0, string mode = nameof(MediaItemSearchMode.Standard)) =>
		WorkspaceAsync(
		user => workspace.SearchAsync(user, tenantId, query, CancellationToken.None, skip, mode));

	/// <summary>
	/// Search availability is tenant-scoped. It is null on database failure.
	/// </summary>
	public Task<SearchAvailability?> LoadSearchAvailabilityAsync(long tenantId) => WorkspaceAsync(
		user => workspace.SearchAvailabilityAsync(user, tenantId, CancellationToken.None));

	/// <summary>
	/// Starting, loading and cancelling an AI search all return the same AiSearchStatus shape, so a
	/// page can poll with a single type.
	/// </summary>
	public Task<AiSearchStatus?> StartAiSearchAsync(long tenantId, AiSearchRequest request) =>
		WorkspaceAsync(user => workspace.StartAiSearchAsync(user, tenantId, request, CancellationToken.None));

	/// <summary>
	/// The searchId string comes from a prior StartAiSearchAsync status and is forwarded unchanged.
	/// </summary>
	public Task<AiSearchStatus?> LoadAiSearchAsync(long tenantId, string searchId) => WorkspaceAsync(
		user => workspace.AiSearchAsync(user, tenantId, searchId, CancellationToken.None));

	/// <summary>
	/// Cancellation returns the resulting status, or null if the database fails.
	/// </summary>
	public Task<AiSearchStatus?> CancelAiSearchAsync(long tenantId, string searchId) => WorkspaceAsync(
		user => workspace.CancelAiSearchAsync(user, tenantId, searchId, CancellationToken.None));

	/// <summary>
	/// The lambda returns the service task directly without await. WorkspaceAsync awaits it, so
	/// database exceptions are still caught there.
	/// </summary>
	public async Task<WorkspaceAction> CorrectAiFindingAsync(
		long tenantId, long findingId, long pictureId, AiFindingCorrection correction) =>
		await WorkspaceAsync(
			user => workspace.CorrectAiFindingAsync(user, tenantId, findingId, pictureId, correction)) ?? Unavailable;

	/// <summary>
	/// Discarding knowledge goes through the search service rather than the workspace service.
	/// </summary>
	public async Task<WorkspaceAction> DiscardAiKnowledgeAsync(AiKnowledgeDiscard discard) =>
		await WorkspaceAsync(async user => await search.DiscardKnowledgeAsync(user, discard)) ?? Unavailable;

	/// <summary>
	/// The findings page is read per tenant.
	/// </summary>
	public Task<AiFindingsPage?> LoadAiFindingsAsync(long tenantId) => WorkspaceAsync(
		user => workspace.AiFindingsAsync(user, tenantId));

	/// <summary>
	/// The flags are forwarded as given, together with an explicit token of CancellationToken.None.
	/// </summary>
	public async Task<WorkspaceAction> SetAiFindingAsync(long tenantId, long findingId, AiFindingFlags flags) =>
		await WorkspaceAsync(user => workspace.SetAiFindingAsync(user, tenantId, findingId, flags, CancellationToken.None))
			?? Unavailable;

	/// <summary>
	/// Capture devices are listed for one execution within the tenant.
	/// </summary>
	public Task<CaptureDevicesPage?> LoadCaptureDevicesAsync(long tenantId, long executionId) => WorkspaceAsync(
		user => workspace.CaptureDevicesAsync(user, tenantId, executionId, CancellationToken.None));

	/// <summary>
	/// The preview receives no time zone, unlike StartTimeCorrectionAsync below.
	/// </summary>
	public Task<TimeCorrectionPreview?> PreviewTimeCorrectionAsync(
		long tenantId, long executionId, TimeCorrectionInput input) => WorkspaceAsync(
		user => workspace.TimeCorrectionPreviewAsync(user, tenantId, executionId, input));

	/// <summary>
	/// The appearance clock's IANA zone id is supplied here, so the service receives the zone
	/// configured for this web session.
	/// </summary>
	public async Task<WorkspaceAction> StartTimeCorrectionAsync(
		long tenantId, long executionId, TimeCorrectionInput input) =>
		await WorkspaceAsync(
			user => workspace.StartTimeCorrectionAsync(
				user, tenantId, executionId, input, look.Clock.IanaId)) ?? Unavailable;

	/// <summary>
	/// The web server's own UTC clock is read directly, with no database access, so this call
	/// cannot fail into null.
	/// </summary>
	public Task<DateTime?> LoadServerTimeAsync() => Task.FromResult<DateTime?>(DateTime.UtcNow);

	/// <summary>
	/// Tagging input is forwarded as given.
	/// </summary>
	public async Task<WorkspaceAction> TagMediaItemsAsync(long tenantId, MediaItemTagging input) =>
		await WorkspaceAsync(user => workspace.TagMediaItemsAsync(user, tenantId, input)) ?? Unavailable;

	/// <summary>
	/// Face groups are null on database failure.
	/// </summary>
	public Task<IReadOnlyList<FaceGroup>?> LoadFaceGroupsAsync(long tenantId) => WorkspaceAsync(
		user => workspace.FaceGroupsAsync(user, tenantId));

	/// <summary>
	/// Naming faces follows the usual Unavailable fallback.
	/// </summary>
	public async Task<WorkspaceAction> NameFacesAsync(long tenantId, FaceNaming input) =>
		await WorkspaceAsync(async user => await workspace.NameFacesAsync(user, tenantId, input, CancellationToken.None))
		?? Unavailable;

	/// <summary>
	/// The skip value pages through the problem list and is forwarded unchanged.
	/// </summary>
	public Task<ProblemPage?> LoadProblemsAsync(long tenantId, int skip) => WorkspaceAsync(
		user => workspace.ProblemsAsync(user, tenantId, skip));

	/// <summary>
	/// Media item details are read by picture id within the tenant.
	/// </summary>
	public Task<MediaItemDetails?> LoadMediaItemDetailsAsync(long tenantId, long pictureId) => WorkspaceAsync(
		user => workspace.MediaItemDetailsAsync(user, tenantId, pictureId, CancellationToken.None));

	/// <summary>
	/// The target-typed new wraps the id list in the service's request type. An empty list is still
	/// forwarded.
	/// </summary>
	public async Task<WorkspaceAction> AcknowledgeProblemsAsync(long tenantId, IReadOnlyList<long> pictureIds) =>
		await WorkspaceAsync(user => workspace.AcknowledgeProblemsAsync(user, tenantId, new(pictureIds))) ?? Unavailable;

	/// <summary>
	/// Deletion wraps the ids the same way as acknowledgement.
	/// </summary>
	public async Task<WorkspaceAction> DeleteMediaItemsAsync(long tenantId, IReadOnlyList<long> pictureIds) =>
		await WorkspaceAsync(user => workspace.DeleteMediaItemsAsync(user, tenantId, new(pictureIds))) ?? Unavailable;

	/// <summary>
	/// Tenant settings are null on database failure.
	/// </summary>
	public Task<TenantSettingsPage?> LoadSettingsAsync(long tenantId) => WorkspaceAsync(
		user => workspace.SettingsAsync(user, tenantId));

	/// <summary>Create the execution after attributing an automatic zone to the browser.</summary>
	public async Task<WorkspaceAction> CreateExecutionAsync(long tenantId, NewExecution request) =>
		await WorkspaceAsync(
			user => workspace.CreateAsync(user, tenantId, request with { TimeZone = request.TimeZone ?? look.Clock.IanaId }))
		?? Unavailable;

	/// <summary>
	/// The requestId identifies the execution request being cancelled.
	/// </summary>
	public async Task<WorkspaceAction> CancelExecutionAsync(long tenantId, long requestId) =>
		await WorkspaceAsync(
			user => workspace.CancelAsync(user, tenantId, requestId, CancellationToken.None)) ?? Unavailable;

	/// <summary>
	/// Events, tags, persons and rule sets share the CatalogPage shape and the ListQuery paging
	/// input.
	/// </summary>
	public Task<CatalogPage<EventItem>?> LoadEventsAsync(long tenantId, ListQuery query) => WorkspaceAsync(
		user => workspace.EventsAsync(user, tenantId, query));

	public Task<CatalogPage<TagItem>?> LoadTagsAsync(long tenantId, ListQuery query) => WorkspaceAsync(
		user => workspace.TagsAsync(user, tenantId, query));

	public Task<CatalogPage<PersonItem>?> LoadPersonsAsync(long tenantId, ListQuery query) => WorkspaceAsync(
		user => workspace.PersonsAsync(user, tenantId, query));

	/// <summary>
	/// Only rule sets among these catalogs receive an explicit CancellationToken.None.
	/// </summary>
	public Task<CatalogPage<RuleSetItem>?> LoadRuleSetsAsync(long tenantId, ListQuery query) => WorkspaceAsync(
		user => workspace.RuleSetsAsync(user, tenantId, query, CancellationToken.None));

	/// <summary>
	/// The kind string selects which catalog the id belongs to and is forwarded without checking
	/// here.
	/// </summary>
	public Task<CatalogPage<MediaItemThumb>?> LoadLinkedMediaItemsAsync(
		long tenantId, string kind, long id, ListQuery query) => WorkspaceAsync(
		user => workspace.LinkedMediaItemsAsync(user, tenantId, kind, id, query));

	/// <summary>
	/// Usage lookup takes the same kind and id pair as LoadLinkedMediaItemsAsync.
	/// </summary>
	public Task<IReadOnlyList<RuleUsage>?> LoadUsageAsync(long tenantId, string kind, long id) => WorkspaceAsync(
		user => workspace.UsageAsync(user, tenantId, kind, id, CancellationToken.None));

	/// <summary>
	/// A nullable id is forwarded for events. The service decides between create and update.
	/// </summary>
	public async Task<WorkspaceAction> SaveEventAsync(long tenantId, long? id, EventInput input) =>
		await WorkspaceAsync(async user => await workspace.SaveEventAsync(user, tenantId, id, input)) ?? Unavailable;

	/// <summary>
	/// Tags accept a nullable id in the same way.
	/// </summary>
	public async Task<WorkspaceAction> SaveTagAsync(long tenantId, long? id, TagInput input) =>
		await WorkspaceAsync(async user => await workspace.SaveTagAsync(user, tenantId, id, input)) ?? Unavailable;

	/// <summary>
	/// Persons take a non-nullable id, so this call only updates an existing person.
	/// </summary>
	public async Task<WorkspaceAction> SavePersonAsync(long tenantId, long id, PersonInput input) =>
		await WorkspaceAsync(async user => await workspace.SavePersonAsync(user, tenantId, id, input)) ?? Unavailable;

	/// <summary>
	/// The learn request is forwarded unchanged.
	/// </summary>
	public async Task<WorkspaceAction> LearnPersonAsync(long tenantId, PersonLearn request) =>
		await WorkspaceAsync(async user => await workspace.LearnPersonAsync(user, tenantId, request)) ?? Unavailable;

	/// <summary>
	/// The rebase flag is passed through to the workspace service unchanged.
	/// </summary>
	public async Task<WorkspaceAction> DeleteCatalogEntryAsync(long tenantId, string kind, long id, bool rebase) =>
		await WorkspaceAsync(async user => await workspace.DeleteCatalogEntryAsync(user, tenantId, kind, id, rebase))
		?? Unavailable;

	/// <summary>
	/// A null id is forwarded for the rule set editor.
	/// </summary>
	public Task<RuleSetEditorData?> LoadRuleSetAsync(long tenantId, long? id) => WorkspaceAsync(
		user => workspace.RuleSetAsync(user, tenantId, id));

	/// <summary>
	/// Saving a rule set forwards the nullable id and input unchanged.
	/// </summary>
	public async Task<WorkspaceAction> SaveRuleSetAsync(long tenantId, long? id, RuleSetInput input) =>
		await WorkspaceAsync(async user => await workspace.SaveRuleSetAsync(user, tenantId, id, input)) ?? Unavailable;

	/// <summary>
	/// The fallback is a failed check with "Unavailable" and an empty count list, so callers can
	/// enumerate without a null check.
	/// </summary>
	public async Task<SourceImageCheck> CheckSourceImagesAsync(long tenantId) =>
		await WorkspaceAsync(user => workspace.SourceImagesAsync(user, tenantId, CancellationToken.None))
		?? new(false, "Unavailable", Array.Empty<SourceImageCount>());

	/// <summary>
	/// Tenant preferences are saved as given.
	/// </summary>
	public async Task<WorkspaceAction> SaveSettingsAsync(long tenantId, TenantPreferences settings) =>
		await WorkspaceAsync(
			user => workspace.SaveSettingsAsync(user, tenantId, settings)) ?? Unavailable;

	/// <summary>
	/// One static instance is shared by every action that falls back to Unavailable.
	/// </summary>
	private static WorkspaceAction Unavailable { get; } = new("Unavailable");

	/// <summary>Load the server-rendered overview. Database errors stay user-safe and diagnosable.</summary>
	public async Task<DashboardResult> LoadDashboardAsync(long? tenantId)
	{
		// The dashboard bypasses WorkspaceAsync because it must report signed-out and unavailable
		// as separate states.
		var state = await auth.GetAuthenticationStateAsync();
		// A principal that fails IsCurrent returns SignedOut before any query runs.
		if (!state.User.IsCurrent())
		{
			return new(DashboardStatus.SignedOut);
		}
		try
		{
			var dashboard = await queries.DashboardAsync(state.User, tenantId);
			// A null dashboard from the query is also reported as SignedOut, not as a failure.
			return dashboard is null ? new(DashboardStatus.SignedOut) : new(DashboardStatus.Ready, dashboard);
		}
		catch (DbException exception)
		{
			// Only DbException is caught here, and it is logged at error level rather than
			// warning.
			logger.LogError(exception, "Ixvotix dashboard query failed.");
			return new(DashboardStatus.Unavailable);
		}
	}

	// Cookie authentication, not this interface, owns sign-in and sign-out in the web shell.
	public Task<(string? Server, string? Username)> LoadLoginAsync() => Task.FromResult<(string?, string?)>(("", ""));

	/// <summary>
	/// The throw expression fires when the method is called, so the caller sees the exception
	/// immediately rather than through a faulted task.
	/// </summary>
	public Task<LoginResult> SignInAsync(string? server, LoginRequest credentials) =>
		throw new NotSupportedException();

	/// <summary>
	/// Sign-out throws in the same way.
	/// </summary>
	public Task SignOutAsync() => throw new NotSupportedException();

	/// <summary>
	/// The server argument is ignored, since setup status always comes from the local setup
	/// service.
	/// </summary>
	public async Task<SetupAvailability> GetSetupAsync(string? server)
	{
		try
		{
			return await setup.IsRequiredAsync()
				? SetupAvailability.Required
				: SetupAvailability.Ready;
		}
		catch (DbException exception)
		{
			logger.LogError(exception, "Ixvotix setup status query failed.");
			// A database failure reports Unavailable, which keeps it separate from both Required
			// and Ready.
			return SetupAvailability.Unavailable;
		}
	}

	/// <summary>Probe a candidate engine through the server-side setup service.</summary>
	public async Task<StorageTestResult> TestStorageAsync(StorageTestRequest request)
	{
		try
		{
			// The browser call needs an antiforgery token. Without one, the test stops with
			// EngineUnavailable before any JavaScript is loaded.
			var token = antiforgery.GetAntiforgeryToken();
			if (token is null)
			{
				return new(false, "EngineUnavailable");
			}

			// The module is imported on every call and disposed when the method exits, whichever
			// way it exits.
			await using var module = await js.InvokeAsync<IJSObjectReference>("import", "./setup.js");
			// A null result from JavaScript is treated as EngineUnavailable.
			return await module.InvokeAsync<StorageTestResult>("testStorage", token.Value, request)
				?? new(false, "EngineUnavailable");
		}
		catch (Exception exception) when (exception is JSException or JSDisconnectedException)
		{
			// Only JavaScript and disconnection failures are caught. Other exceptions propagate.
			logger.LogError(exception, "Ixvotix storage test failed.");
			return new(false, "EngineUnavailable");
		}
	}

	/// <summary>Save first-run setup through the shared server-side setup domain.</summary>
	public async Task<SetupResponse> SaveSetupAsync(SetupDraft draft)
	{
		try
		{
			// The actor is assigned only on the path without a new account.
			ClaimsPrincipal? actor = null;
			// Initial setup with a new account is sent through the browser's setup endpoint
			// instead of being saved inside the Blazor circuit.
			if (draft.Account is not null)
			{
				// Account creation goes through the browser, so a missing antiforgery token ends
				// setup with InvalidInput.
				var token = antiforgery.GetAntiforgeryToken();
				if (token is null)
				{
					return new(SetupResult.InvalidInput);
				}

				await using var module = await js.InvokeAsync<IJSObjectReference>("import", "./setup.js");
				// A null response from the module is treated as InvalidInput.
				return await module.InvokeAsync<SetupResponse>("saveFirstSetup", token.Value, draft)
					?? new(SetupResult.InvalidInput);
			}

			var state = await auth.GetAuthenticationStateAsync();
			actor = state.User;
			// Without a new account, the draft is saved in-process with the circuit's current
			// principal as the actor.
			return await setup.SaveAsync(draft, false, actor);
		}
		catch (Exception exception) when (
			exception is DbException or DbUpdateException or JSException or JSDisconnectedException)
		{
			logger.LogError(exception, "Ixvotix setup save failed.");
			// Every caught failure, whether from the database or JavaScript, is reported as
			// InvalidInput, and the details stay in the server log.
			return new(SetupResult.InvalidInput);
		}
	}
}
