namespace Ixvotix.Frontend.Shared.Services;

/// <summary>How a dashboard load ended. The page acts on Ready (shows the data), SignedOut (goes to the login)
/// and Unavailable (offers a retry); NotFound, Available and Failed are the server's older names.</summary>
public enum DashboardStatus { Ready, SignedOut, Unavailable, NotFound, Available, Failed }

/// <summary>Whether the installation still needs its first setup. The login page acts on Required,
/// LocalSetupRequired, InvalidServer, Unavailable and Ready; Completed and StorageUnavailable are the server's older names.</summary>
public enum SetupAvailability { Required, LocalSetupRequired, InvalidServer, Unavailable, Ready, Completed, StorageUnavailable }

/// <summary>Outcome of a sign-in or of a second-factor code.</summary>
public enum LoginResult
{
    /// <summary>
    /// CodeRequired is the step between SignInAsync and SubmitCodeAsync. Any other member ends the
    /// attempt.
    /// </summary>
    Success, CodeRequired, InvalidServer, InvalidCredentials, Unavailable, RateLimited, AccountLocked,
    StorageUnavailable, InvalidCode, CodeExpired, Invalid
}

/// <summary>Outcome of saving the setup wizard. The wizard closes on Success, AlreadyConfigured and SignedOut,
/// the login page then reports Created or Success as a completed first setup; any other member is shown as the text "Setup" + name.</summary>
public enum SetupResult
{
    /// <summary>
    /// Members are shown by name as "Setup" + name, so renaming one changes the text it looks up.
    /// </summary>
    Success, Created, AlreadyConfigured, SignedOut, InvalidInput, Invalid, Blocked, Stored, Unavailable,
    Unauthenticated, Forbidden, CurrentRequired, AnotherRunning, AlreadyCompleted, AdministratorRequired, TenantNameExists
}
