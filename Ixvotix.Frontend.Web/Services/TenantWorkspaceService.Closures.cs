/*
 * Holds the state that TenantWorkspaceService's mapping callbacks share (tenant id, lookups,
 * dictionaries and settings) and turns database rows into the shared view records. Each class is
 * filled in first and its methods are then called once per row, so every lookup must already be
 * loaded when the rows are mapped. The mappers settle the gaps in the data: engines without names,
 * missing counts, missing previews and optional search results.
 */
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    private sealed partial class ActivityJobMapper
    {
        /// <summary>
        /// Widens the stored status byte to int and gets the engine's display name from the
        /// mapper's ResolveEngineName.
        /// </summary>
        internal ActivityJob CreateActivityJob(ActivityJobRow<long, string, sbyte, System.DateTime, long?> x)
        {
            return new ActivityJob(x.Id, x.SubjectLocation, (int)x.Status, x.LastChangeTime, this.ResolveEngineName(x.IdExecutionEngine));
        }
    }

    /// <summary>
    /// byEngine holds job counts per engine; where an engine has an entry, its counts replace the
    /// participant's stored ones.
    /// </summary>
    private sealed class JobGroupContext
    {
        public System.Collections.Generic.Dictionary<long, EngineCounts<long?, int, int>> byEngine;
        public ActivityJobMapper JobMapper;
        internal ActivityParticipant CreateParticipant(ExecutionParticipant x)
        {
            // A participant without an engine, or whose engine id is missing from the mapper's
            // names, shows "–".
            var engine = x.IdExecutionEngine is long engineId
                ? this.JobMapper.names.GetValueOrDefault(engineId) ?? "–"
                : "–";
            // Example: with stored JobsDone 4 and byEngine holding 7 done for that engine, 7 is
            // shown; without an entry for it, 4 is shown. Failed jobs below work the same way.
            var done = x.IdExecutionEngine is long doneId && this.byEngine.TryGetValue(doneId, out var doneCounts)
                ? doneCounts.Done
                : x.JobsDone;
            var failed = x.IdExecutionEngine is long failedId && this.byEngine.TryGetValue(failedId, out var failedCounts)
                ? failedCounts.Failed
                : x.JobsFailed;
            return new ActivityParticipant(engine, x.Role, x.State, done, failed);
        }
    }

    private sealed class ThumbnailMapper
    {
        public long tenant;
        public IReadOnlyCollection<long> pictures;
        internal string CreateThumbnailAddress(CaptureRow<long, DateTime> x)
        {
            // The address is built from the tenant, the item id and its creation date.
            return ThumbnailAddress(this.tenant, x.IdMediaItem, x.CreationDate);
        }
    }

    private sealed class PreviewScope
    {
        /// <summary>
        /// events holds the tenant's events searched by both lookups below; CorrectionFilter holds
        /// the correction being previewed.
        /// </summary>
        public List<EventRecord<long, string, DateTime, DateTime>> events;
        public PreviewContext CorrectionFilter;
        /// <summary>
        /// Both a null id and an id not found in events give null.
        /// </summary>
        internal string FindEventName(long? id)
        {
            long key;
            if (id.HasValue)
            {
                key = id.GetValueOrDefault();
            }
            else
            {
                return null;
            }
            return this.events.FirstOrDefault(x => x.Id == key)?.DisplayName;
        }

        /// <summary>
        /// Picks the event whose start–end range contains the time, both ends included, preferring
        /// the shortest event and then the lowest id. Example: a whole-day event 1 and a one-hour
        /// event 2 both cover 10:30, so 2 is chosen; no match gives null.
        /// </summary>
        internal long? FindEventId(DateTime utc)
        {
            return (from x in this.events
                    where x.StartTime <= utc && utc <= x.EndTime
                    orderby x.EndTime - x.StartTime, x.Id
                    select new long?(x.Id)).FirstOrDefault();
        }
        internal ValueTuple<CapturedMediaItem, DateTime, long?> CorrectItemTime(CapturedMediaItem x)
        {
            // Shifts the item by the difference between the new correction and the one it already
            // has, in seconds. Example: new 3600 and old 600 move it 3000 seconds later.
            var shift = this.CorrectionFilter.input.Correction - x.Correction;
            var local = x.Local.AddSeconds(shift);
            DateTime? utc = x.Utc?.AddSeconds(shift);
            // The event is looked up again only when the item has a UTC time; otherwise it keeps
            // its current event.
            return (x, local, utc is DateTime corrected ? this.FindEventId(corrected) : x.EventId);
        }
        internal TimeCorrectionSample CreateTimeCorrectionSample(ValueTuple<CapturedMediaItem, DateTime, long?> x)
        {
            // A sample shows the old and new local time next to the old and new event names.
            return new TimeCorrectionSample(x.Item1.Id, x.Item1.Name, x.Item1.Local, x.Item2, FindEventName(x.Item1.EventId), FindEventName(x.Item3));
        }
    }

    private sealed class KindScope
    {
        public string search;
        /// <summary>
        /// Items without a thumbnail get a null address.
        /// </summary>
        public IReadOnlyDictionary<long, string> thumbnails;
        internal MediaItemThumb CreateMediaItemThumb(MediaItemRow<long, string, DateTime, string> x)
        {
            return new MediaItemThumb(x.Id, x.Name ?? "", x.CreationDate, x.Event, this.thumbnails.GetValueOrDefault(x.Id));
        }
    }

    private sealed class FaceBoxMapper
    {
        public long tenant;
        public IReadOnlyCollection<long> persons;
        public IxvotixDbContext Database;
        public IReadOnlyDictionary<long, string> previews;
        /// <summary>
        /// Must hold before CreatePersonAvatar is called for a box, because that method indexes
        /// previews directly and throws for an item without one.
        /// </summary>
        internal bool HasPreview(FaceBox<long, long, double, double, double, double> x)
        {
            return this.previews.ContainsKey(x.IdMediaItem);
        }

        internal PersonAvatar CreatePersonAvatar(FaceBox<long, long, double, double, double, double> x)
        {
            return new PersonAvatar(this.previews[x.IdMediaItem], x.BoxLeft, x.BoxTop, x.BoxWidth, x.BoxHeight);
        }
    }

    private sealed class MatchLoadContext
    {
        public long tenant;
        public IReadOnlyList<long> ids;
        public bool gps;
        /// <summary>
        /// rows maps item ids to their detail rows; GetRow throws for an id not in it.
        /// </summary>
        public Dictionary<long, MediaItemDetail<long, string, System.DateTime, string, string, System.Nullable<double>, System.Nullable<double>, string, int?>> rows;
        public ILookup<long, string> tagsByMediaItem;
        public ILookup<long, string> peopleByMediaItem;
        public IReadOnlyDictionary<long, string> thumbnails;
        public IReadOnlyDictionary<long, string> reasons;
        public IReadOnlyDictionary<long, double> scores;
        public IReadOnlyDictionary<long, System.ValueTuple<string, System.DateTime>> origins;
        public System.Collections.Generic.IReadOnlyDictionary<long, int> positions;
        internal MediaItemDetail<long, string, System.DateTime, string, string, System.Nullable<double>, System.Nullable<double>, string, System.Nullable<int>> GetRow(System.Int64 id)
        {
            return rows[id];
        }

        /// <summary>
        /// A null name becomes ""; the tag and person lookups give an empty sequence for an item
        /// without entries, and person names are sorted.
        /// </summary>
        internal Ixvotix.Frontend.Shared.Services.MediaItemMatch CreateMediaItemMatch(MediaItemDetail<long, string, System.DateTime, string, string, System.Nullable<double>, System.Nullable<double>, string, System.Nullable<int>> x)
        {
            long id = x.Id;
            var name = x.Name;
            if (name == null)
            {
                name = "";
            }
            var creationDate = x.CreationDate;
            var @event = x.Event;
            var relativeLocation = x.RelativeLocation;
            var array = tagsByMediaItem[x.Id].ToArray();
            var array2 = System.Linq.Enumerable.ToArray<string>(System.Linq.Enumerable.Order(this.peopleByMediaItem[x.Id]));
            var latitude = x.Latitude;
            var longitude = x.Longitude;
            var text = thumbnails.GetValueOrDefault(x.Id);
            // Reasons, scores, origins and positions are optional: a null dictionary leaves the
            // matching field null, and so does a missing entry for reasons, scores and origins.
            var db = reasons;
            string text2;
            if (db == null)
            {
                text2 = null;
            }
            else
            {
                text2 = db.GetValueOrDefault(x.Id);
            }
            double num;
            System.ValueTuple<string, System.DateTime> valueTuple, valueTuple2;
            double? score;
            if (scores == null || !scores.TryGetValue(x.Id, out num))
            {
                score = default(System.Nullable<double>);
            }
            else
            {
                score = new System.Nullable<double>(num);
            }
            var match = origins != null && origins.TryGetValue(x.Id, out valueTuple) ? valueTuple.Item1 : null;
            DateTime? matchedAt;
            if (origins == null || !origins.TryGetValue(x.Id, out valueTuple2))
            {
                matchedAt = default(System.Nullable<System.DateTime>);
            }
            else
            {
                matchedAt = new System.Nullable<System.DateTime>(valueTuple2.Item2);
            }
            var mediaType = x.MediaType;
            var duration = x.Duration;
            // Unlike the others, a present positions dictionary that lacks the item gives position
            // 0, not null.
            var positions = this.positions;
            int? position;
            if (positions == null)
            {
                position = default(System.Nullable<int>);
            }
            else
            {
                position = new System.Nullable<int>(positions.GetValueOrDefault(x.Id));
            }
            return new MediaItemMatch(id, name, creationDate, @event, relativeLocation, array, array2, latitude, longitude,
                text, text2, score, match, matchedAt, mediaType, duration, position);
        }
    }

    private sealed class MediaSearchState
    {
        public long tenant;
        public TenantWorkspaceService Service;
        public CancellationToken CancellationToken;
        public ValueTuple<AiFinding, string> found;
        internal Task<float[]> EmbedName(System.String name)
        {
            // Embeds the name with the service's semanticText model, using the search's
            // cancellation token.
            return SemanticKnowledge.EmbedAsync(this.Service.semanticText, name, this.CancellationToken);
        }

        internal string SelectReason(KeyValuePair<long, SemanticKnowledge.Known> x)
        {
            // A known match without its own reason falls back to the text stored second in found.
            return x.Value.Reason ?? this.found.Item2;
        }
    }
}
