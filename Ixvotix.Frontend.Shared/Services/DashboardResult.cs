using System;
using System.Linq;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Represents a summary of media registrations over various time periods.
/// </summary>
/// <param name="LastDay">The number of registrations in the last 24 hours.</param>
/// <param name="LastFourWeeks">The number of registrations in the last 4 weeks.</param>
/// <param name="LastThreeMonths">The number of registrations in the last 3 months.</param>
/// <param name="LastSixMonths">The number of registrations in the last 6 months.</param>
/// <param name="ThisYear">The number of registrations so far this year.</param>
/// <param name="Total">The total number of registrations.</param>
public record RegistrationCounts(
    int LastDay,
    int LastFourWeeks,
    int LastThreeMonths,
    int LastSixMonths,
    int ThisYear,
    int Total);

/// <summary>
/// Represents a file request that has been handled recently.
/// </summary>
/// <param name="Id">The unique identifier of the request.</param>
/// <param name="Type">The type of request (e.g., Backup, Move, Registration).</param>
/// <param name="Scheduled">The time this request was scheduled for.</param>
/// <param name="Status">The current status of the request.</param>
/// <param name="Disabled">Whether this request has been disabled.</param>
/// <param name="State">The folder state relevant to this request, if specific to a folder state.</param>
public record RecentRequest(
    long Id,
    string Type,
    DateTime Scheduled,
    string Status,
    bool Disabled,
    string? State = null);

/// <summary>
/// Represents a data processing run that has been executed recently.
/// </summary>
/// <param name="Id">The unique identifier of the run.</param>
/// <param name="Type">The type of run (e.g., Backup, Move, Registration).</param>
/// <param name="Started">When this run started processing requests.</param>
/// <param name="Ended">When this run finished processing; null if still running.</param>
/// <param name="IsPaused">Whether this run has been paused.</param>
/// <param name="RecoveryState">The recovery state of this run.</param>
/// <param name="State">The folder state relevant to this run, if specific to a folder state.</param>
public record RecentRun(
    long Id,
    string Type,
    DateTime Started,
    DateTime? Ended,
    bool IsPaused,
    string RecoveryState,
    string? State = null);

/// <summary>
/// Represents an upcoming event such as a holiday or scheduled month period.
/// </summary>
/// <param name="Name">The name of the event.</param>
/// <param name="Starts">When the event starts.</param>
/// <param name="Ends">When the event ends.</param>
public record UpcomingEvent(string Name, DateTime Starts, DateTime Ends);

/// <summary>
/// Represents a person and the number of media items they are tagged in,
/// used for frequency charts.
/// </summary>
/// <param name="Id">The unique identifier of the person.</param>
/// <param name="Name">The display name of the person.</param>
/// <param name="MediaItems">The number of media items this person is tagged in.</param>
public record PersonFrequency(long Id, string Name, int MediaItems);

/// <summary>
/// Represents a single log entry from the system.
/// </summary>
/// <param name="Time">The timestamp of the log entry.</param>
/// <param name="Message">The log message.</param>
/// <param name="Data">Optional additional data associated with the log entry.</param>
public record SystemLogEntry(DateTime Time, string Message, string? Data = null);

/// <summary>
/// Represents the aggregated result of a dashboard data fetch,
/// containing status information, counts, recent requests, recent runs, and upcoming events.
/// </summary>
/// <param name="Status">The overall status information of the dashboard.</param>
/// <param name="Data">The collected dashboard data, or null if the fetch failed.</param>
public record DashboardResult(
    DashboardStatus Status,
    DashboardData? Data = null);
