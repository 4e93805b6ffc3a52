namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// One job of a run: its path, numeric status and last change. Engine defaults to null, so it may
/// be left out where no engine is known.
/// </summary>
public record ActivityJob(long Id, string Path, int Status, DateTime Changed, string? Engine = null);

/// <summary>One log line of a run or a job; Data carries the engine's message arguments.</summary>
public record ActivityMessage(long Id, DateTime Time, string Text, string? Data);

/// <summary>An engine taking part in a shared run, with the jobs it finished and failed.</summary>
public record ActivityParticipant(string Engine, string Role, string State, int Done, int Failed);

/// <summary>A run with its job counts, newest messages and jobs, and the messages of the selected job.</summary>
public record ActivityRun(long Id, string State, DateTime Started, DateTime? Ended, int Total, int Active, int Done,
    int Failed, IReadOnlyList<ActivityMessage> Messages, IReadOnlyList<ActivityJob> Jobs, ActivityJob? SelectedJob,
    IReadOnlyList<ActivityMessage> JobMessages, int Skipped = 0, string? Engine = null,
    IReadOnlyList<ActivityParticipant>? Participants = null);

/// <summary>The activity page: queued requests, the selected request's run, and what the user may do.</summary>
public record ActivityPage(IReadOnlyList<ActivityRequest> Requests, ActivityRun? Run, bool CanCreate, bool CanCancel,
    bool CanAdjust = false, IReadOnlyList<EngineOption>? Engines = null);
