using System.Diagnostics;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Measures where a search request spends its time, once, in the
/// layer that owns the work: the request is accepted, a backend that
/// can embed its text is reached, the complete candidate set is known,
/// the background labels of a photograph are first given, and a result
/// is first delivered. Each milestone is stamped by the code that
/// witnesses it and read once, by the endpoint, when the stream closes.
/// 
/// A milestone marks the first request, not the work. The pipeline
/// retries: it health-probes backends first and sends the query to the
/// backend that it then uses again. Timing is only trustworthy if
/// keeping the measurement does not disturb the thing being measured,
/// so the first milestone is kept and every later one is ignored.
/// </summary>
sealed class AiSearchTimings
{
    readonly long accepted = Stopwatch.GetTimestamp();
    /// <summary>
    /// -1 means not yet stamped. Zero is a real stamp, because a milestone reached within the first
    /// millisecond truncates to 0.
    /// </summary>
    long firstModel = -1, candidates = -1, firstImage = -1, firstHit = -1;

    public void FirstModelRequest() => Mark(ref firstModel);

    /// <summary>
    /// The set a sort is drawn over is fixed. The endpoint flips its
    /// counter from "there may be more" to the exact total here, never
    /// earlier: a guess printed as a certainty cannot be taken back
    /// once the user has read it.
    /// </summary>
    public void CandidatesReady() => Mark(ref candidates);
    public void FirstImageRequest()
    {
        // An image request also reaches a model, so the model milestone is never later than the
        // image one.
        FirstModelRequest();
        Mark(ref firstImage);
    }

    public void FirstHit() => Mark(ref firstHit);

    public (long? Model, long? Candidates, long? Image, long? Hit, long Total) Snapshot()
        => (Read(ref firstModel), Read(ref candidates), Read(ref firstImage), Read(ref firstHit),
            ElapsedMilliseconds());

    void Mark(ref long milestone)
    {
        // The plain read skips the interlocked write once the milestone is set. The
        // compare-exchange replaces only -1, so when threads race, the first stamp stays.
        if (Volatile.Read(in milestone) < 0)
            Interlocked.CompareExchange(ref milestone, ElapsedMilliseconds(), -1);
    }

    static long? Read(ref long milestone)
    {
        var value = Volatile.Read(in milestone);
        return value < 0 ? null : value;
    }

    long ElapsedMilliseconds()
        => (long)Stopwatch.GetElapsedTime(accepted).TotalMilliseconds;
}
