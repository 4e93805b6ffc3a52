/*
 * Records how long workspace queries take into one histogram, in milliseconds, tagged with the
 * query's name and tenant; callers start a Stopwatch and pass it here when the query ends.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Durations of the workspace's queries, as a metric (meter <c>Ixvotix.Workspace</c>).</summary>
internal static class WorkspaceTiming
{
    private static readonly Histogram<double> Queries = new Meter("Ixvotix.Workspace")
        .CreateHistogram<double>("ixvotix.workspace.query.duration", "ms");

    /// <summary>
    /// The stopwatch is only read, not stopped, so the value recorded is whatever had elapsed at
    /// this call.
    /// </summary>
    public static void Query(string name, Stopwatch started, long tenant) =>
        Queries.Record(started.Elapsed.TotalMilliseconds,
            new KeyValuePair<string, object?>("query", name), new KeyValuePair<string, object?>("tenant", tenant));
}
