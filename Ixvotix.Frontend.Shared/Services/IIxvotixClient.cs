/*
 * Declares every request a page sends to the server, grouped by area. Most calls that work inside
 * a tenant take its id first. Loads return nullable results, which the accounts page treats as
 * unavailable when null. Changes return a WorkspaceAction whose Code the pages turn into text:
 * RunAsync treats "Saved" as success, and ChangePasswordAsync treats "PasswordChanged" as success.
 */
namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Everything the pages ask of the Ixvotix server. The web app answers inside its own process; a phone
/// host answers over HTTP (<see cref="IsMobile"/>).
/// </summary>
public interface IIxvotixClient
{
    /// <summary>
    /// The accounts page uses this to decide whether it must force a full page load when it sends
    /// the user back to the login.
    /// </summary>
    bool IsMobile { get; }

    // Workspace, session and setup
    Task<WorkspaceSelection?> LoadWorkspaceAsync(long? tenantId);
    /// <summary>
    /// Its result is a different type from the DashboardData that WorkspaceNavigation.Update takes.
    /// </summary>
    Task<DashboardResult> LoadDashboardAsync(long? tenantId);
    Task<(string? Server, string? Username)> LoadLoginAsync();
    /// <summary>
    /// The answer is a LoginResult; when it asks for a second factor, the code goes to
    /// SubmitCodeAsync, which answers with the same enum.
    /// </summary>
    Task<LoginResult> SignInAsync(string? server, LoginRequest credentials);
    Task<LoginResult> SubmitCodeAsync(string code);
    Task SignOutAsync();
    /// <summary>
    /// Answers with a SetupAvailability, such as Required or Ready, for the server named, or for
    /// none when null.
    /// </summary>
    Task<SetupAvailability> GetSetupAsync(string? server);
    Task<StorageTestResult> TestStorageAsync(StorageTestRequest request);
    Task<SetupResponse> SaveSetupAsync(SetupDraft draft);
    Task<EngineSupport> LoadEngineSupportAsync(long? tenantId = null);
    /// <summary>
    /// The signature matches the serverTime callback of IDevicePhotoTools, so this method can be
    /// passed there directly.
    /// </summary>
    Task<DateTime?> LoadServerTimeAsync();

    // Catalogs
    Task<CatalogPage<EventItem>?> LoadEventsAsync(long tenantId, ListQuery query);
    Task<CatalogPage<TagItem>?> LoadTagsAsync(long tenantId, ListQuery query);
    Task<CatalogPage<PersonItem>?> LoadPersonsAsync(long tenantId, ListQuery query);
    Task<CatalogPage<RuleSetItem>?> LoadRuleSetsAsync(long tenantId, ListQuery query);
    /// <summary>
    /// The kind string selects the kind of catalog entry, together with its id;
    /// DeleteCatalogEntryAsync and LoadUsageAsync take the same pair.
    /// </summary>
    Task<CatalogPage<MediaItemThumb>?> LoadLinkedMediaItemsAsync(long tenantId, string kind, long id, ListQuery query);
    Task<IReadOnlyList<RuleUsage>?> LoadUsageAsync(long tenantId, string kind, long id);
    Task<WorkspaceAction> SaveEventAsync(long tenantId, long? id, EventInput input);
    Task<WorkspaceAction> SaveTagAsync(long tenantId, long? id, TagInput input);
    /// <summary>
    /// The id is not nullable here, unlike SaveEventAsync and SaveTagAsync, and no other person
    /// save is declared.
    /// </summary>
    Task<WorkspaceAction> SavePersonAsync(long tenantId, long id, PersonInput input);
    Task<WorkspaceAction> LearnPersonAsync(long tenantId, PersonLearn request);
    Task<WorkspaceAction> DeleteCatalogEntryAsync(long tenantId, string kind, long id, bool rebase);
    Task<RuleSetEditorData?> LoadRuleSetAsync(long tenantId, long? id);
    Task<WorkspaceAction> SaveRuleSetAsync(long tenantId, long? id, RuleSetInput input);

    // Activity
    Task<ActivityPage?> LoadActivityAsync(long tenantId, long? requestId, long? jobId, CancellationToken cancellation);
    Task<WorkspaceAction> CreateExecutionAsync(long tenantId, NewExecution request);
    Task<WorkspaceAction> CancelExecutionAsync(long tenantId, long requestId);
    Task<CaptureDevicesPage?> LoadCaptureDevicesAsync(long tenantId, long executionId);
    Task<TimeCorrectionPreview?> PreviewTimeCorrectionAsync(long tenantId, long executionId, TimeCorrectionInput input);
    Task<WorkspaceAction> StartTimeCorrectionAsync(long tenantId, long executionId, TimeCorrectionInput input);

    // Media
    Task<MediaItemSearchPage?> SearchMediaItemsAsync(long tenantId, string query, int skip = 0, string mode = "Standard");
    Task<SearchAvailability?> LoadSearchAvailabilityAsync(long tenantId);
    Task<AiSearchStatus?> StartAiSearchAsync(long tenantId, AiSearchRequest request);
    /// <summary>
    /// The load and the cancel both address a running search by the string id, and all three AI
    /// search calls return the same status type.
    /// </summary>
    Task<AiSearchStatus?> LoadAiSearchAsync(long tenantId, string searchId);
    Task<AiSearchStatus?> CancelAiSearchAsync(long tenantId, string searchId);
    Task<WorkspaceAction> CorrectAiFindingAsync(long tenantId, long findingId, long pictureId, AiFindingCorrection correction);
    Task<WorkspaceAction> TagMediaItemsAsync(long tenantId, MediaItemTagging input);
    Task<MediaItemDetails?> LoadMediaItemDetailsAsync(long tenantId, long pictureId);
    /// <summary>
    /// This returns a non-null string, not a nullable page like the other loads.
    /// </summary>
    Task<string> LoadOriginalMediaItemAsync(long tenantId, long pictureId);
    Task<IReadOnlyList<FaceGroup>?> LoadFaceGroupsAsync(long tenantId);
    Task<WorkspaceAction> NameFacesAsync(long tenantId, FaceNaming input);
    Task<ProblemPage?> LoadProblemsAsync(long tenantId, int skip);
    Task<WorkspaceAction> AcknowledgeProblemsAsync(long tenantId, IReadOnlyList<long> pictureIds);
    Task<WorkspaceAction> DeleteMediaItemsAsync(long tenantId, IReadOnlyList<long> pictureIds);
    Task<AiFindingsPage?> LoadAiFindingsAsync(long tenantId);
    Task<WorkspaceAction> SetAiFindingAsync(long tenantId, long findingId, AiFindingFlags flags);

    // Tenant settings
    Task<TenantSettingsPage?> LoadSettingsAsync(long tenantId);
    Task<WorkspaceAction> SaveSettingsAsync(long tenantId, TenantPreferences settings);
    /// <summary>
    /// Like TestStorageAsync and TestAiServerAsync, this returns its own result type instead of a
    /// WorkspaceAction.
    /// </summary>
    Task<SourceImageCheck> CheckSourceImagesAsync(long tenantId);
    Task<SchedulePage?> LoadSchedulesAsync(long tenantId);
    Task<WorkspaceAction> SaveScheduleAsync(long tenantId, long? scheduleId, ScheduleInput input);
    Task<WorkspaceAction> DeleteScheduleAsync(long tenantId, long scheduleId);

    // System
    Task<SystemSettingsPage?> LoadSystemAsync();
    Task<WorkspaceAction> SaveSystemAsync(SystemSettingsInput input);
    Task<WorkspaceAction> RequestTestMailAsync();
    Task<WorkspaceAction> SetSemanticSearchAsync(bool enabled);
    Task<WorkspaceAction> CheckSemanticSearchAsync();
    Task<WorkspaceAction> DiscardAiKnowledgeAsync(AiKnowledgeDiscard discard);
    Task<AiServerPage?> LoadAiServersAsync();
    Task<WorkspaceAction> SaveAiServerAsync(long? serverId, AiServerInput input);
    Task<WorkspaceAction> DeleteAiServerAsync(long serverId);
    Task<WorkspaceAction> EvaluateAiServerAsync(long serverId);
    /// <summary>
    /// This takes the same input as SaveAiServerAsync, with an optional id.
    /// </summary>
    Task<AiServerTestResult> TestAiServerAsync(long? serverId, AiServerInput input);
    Task<EnginePage?> LoadEnginesAsync();
    Task<EngineDetails?> LoadEngineAsync(long engineId);
    Task<WorkspaceAction> SaveEngineAsync(long engineId, EngineChange change);
    Task<WorkspaceAction> DeleteEngineAsync(long engineId);
    Task<CertificatesPage?> LoadCertificatesAsync();
    Task<CertificateCheck?> CheckCertificateAsync(string domains);
    Task<WorkspaceAction> RequestCertificateAsync(CertificateRequestInput input);
    Task<WorkspaceAction> UploadCertificateAsync(CertificateUpload upload);
    Task<WorkspaceAction> RenewCertificateAsync(long id);
    Task<WorkspaceAction> SetCertificateAutoRenewAsync(long id, bool enabled);
    /// <summary>
    /// The id is nullable here, unlike the other certificate calls.
    /// </summary>
    Task<WorkspaceAction> ActivateCertificateAsync(long? id);
    Task<WorkspaceAction> DeleteCertificateAsync(long id);
    Task<CertificateDownload?> DownloadCertificateAsync(long id);
    Task<TwoFactorPolicy?> LoadTwoFactorPolicyAsync();
    Task<WorkspaceAction> SaveTwoFactorPolicyAsync(TwoFactorPolicy policy);

    // Accounts and the own two-factor login
    Task<AccountsPage?> LoadAccountsAsync(long? tenantId);
    /// <summary>
    /// The accounts page uses this both to add a member and to save an existing one.
    /// </summary>
    Task<WorkspaceAction> SaveMemberAsync(long tenantId, MemberInput input);
    Task<WorkspaceAction> RemoveMemberAsync(long tenantId, long userId);
    /// <summary>
    /// A null accountId comes from NewAccount on the accounts page; an id comes from EditAccount.
    /// </summary>
    Task<WorkspaceAction> SaveAccountAsync(long? accountId, AccountInput input);
    Task<WorkspaceAction> DeleteAccountAsync(long accountId);
    Task<WorkspaceAction> SaveProfileAsync(ProfileInput input);
    /// <summary>
    /// The accounts page treats only the code "PasswordChanged" as success, then signs out and goes
    /// to the login.
    /// </summary>
    Task<WorkspaceAction> ChangePasswordAsync(PasswordChange change);
    Task<WorkspaceAction> ResetTwoFactorAsync(long accountId);
    Task<TwoFactorStatus?> LoadTwoFactorAsync();
    Task<TwoFactorSetup?> BeginTwoFactorAsync();
    /// <summary>
    /// Confirming the second factor and renewing recovery codes both answer with TwoFactorCodes,
    /// which is never null by type.
    /// </summary>
    Task<TwoFactorCodes> ConfirmTwoFactorAsync(TwoFactorConfirm input);
    Task<TwoFactorCodes> RenewRecoveryCodesAsync(TwoFactorPassword input);
    Task<WorkspaceAction> DisableTwoFactorAsync(TwoFactorPassword input);

    // Links
    Task<IReadOnlyList<InvitationItem>?> LoadInvitationsAsync(long tenantId);
    Task<LinkCreated> CreateInvitationAsync(long tenantId, InvitationRequest request);
    Task<WorkspaceAction> RevokeInvitationAsync(long tenantId, long invitationId);
    /// <summary>
    /// Calls that take a token carry no tenant id; the token alone addresses the invitation or
    /// shared event.
    /// </summary>
    Task<InvitationInfo?> LoadInvitationAsync(string token);
    Task<WorkspaceAction> AcceptInvitationAsync(string token, InvitationAccept input);
    Task<IReadOnlyList<ShareLinkItem>?> LoadShareLinksAsync(long tenantId, long eventId);
    /// <summary>
    /// Creating a share link and creating an invitation both return a LinkCreated instead of a
    /// WorkspaceAction.
    /// </summary>
    Task<LinkCreated> CreateShareLinkAsync(long tenantId, long eventId, ShareRequest request);
    Task<WorkspaceAction> RevokeShareLinkAsync(long tenantId, long linkId);
    Task<SharedEvent?> LoadSharedEventAsync(string token);
}
