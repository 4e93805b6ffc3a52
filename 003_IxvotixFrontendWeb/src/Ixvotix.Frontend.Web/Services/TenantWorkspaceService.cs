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
        internal ActivityJob CreateActivityJob(ActivityJobRow<long, string, sbyte, System.DateTime, long?> x)
        {
            return new ActivityJob(x.Id, x.SubjectLocation, (int)x.Status, x.LastChangeTime, this.ResolveEngineName(x.IdExecutionEngine));
        }
    }


    private sealed class JobGroupContext
    {
        public System.Collections.Generic.Dictionary<long, EngineCounts<long?, int, int>> byEngine;
        public ActivityJobMapper JobMapper;
        internal ActivityParticipant CreateParticipant(ExecutionParticipant x)
        {
            var engine = x.IdExecutionEngine is long engineId
                ? this.JobMapper.names.GetValueOrDefault(engineId) ?? "–"
                : "–";
            var done = x.IdExecutionEngine is long doneId && this.byEngine.TryGetValue(doneId, out var doneCounts)
                ? doneCounts.Done
                : x.JobsDone;
            var failed = x.IdExecutionEngine is long failedId && this.byEngine.TryGetValue(failedId, out var failedCounts)
                ? failedCounts.Failed
                : x.JobsFailed;
            return new ActivityParticipant(engine, x.Role, x.State, done, failed);
        }
    }
    

    private sealed class TenantScope
    {
        public long tenant;
    }


    private sealed class EngineFilter
    {
        public long[] videos;
        public long engineId;
        public TenantScope TenantScope;
        internal System.Boolean IsOtherEngine(EngineOption x)
        {
            return !(x.Id == this.engineId);
        }
    }


    private sealed class CorrectionRequest
    {
        public long finding;
        public long tenant;
        public long picture;
        public AiFindingCorrection correction;
        public CancellationToken CancellationToken;
    }


    private sealed class AnswerUpdate
    {
        public long user;
        public IQueryable<AiFindingMediaItem> answers;
        public string reason;
        public DateTime now;
        public CorrectionRequest Request;
        internal Task<int> ApplyAnswerUpdate()
        {
            return EntityFrameworkQueryableExtensions.ExecuteUpdateAsync(this.answers, delegate (UpdateSettersBuilder<AiFindingMediaItem> set)
            {
                _ = set.SetProperty(row => row.Answer, this.Request.correction.Answer)
                    .SetProperty(row => row.Source, "User")
                    .SetProperty(row => row.Reason, this.reason)
                    .SetProperty(row => row.Model, default(string))
                    .SetProperty(row => row.IdUser, (long?)this.user)
                    .SetProperty(row => row.CheckedAt, this.now);
            }, this.Request.CancellationToken);
        }
    }


    private sealed class TenantContext
    {
        public long tenant;
    }


    private sealed class PreferencesRequest
    {
        public long tenant;
    }


    private sealed class ThumbnailMapper
    {
        public long tenant;
        public IReadOnlyCollection<long> pictures;
        internal string CreateThumbnailAddress(CaptureRow<long, DateTime> x)
        {
            return ThumbnailAddress(this.tenant, x.IdMediaItem, x.CreationDate);
        }
    }


    private sealed class CaptureDeviceMapper
    {
        public List<CapturedMediaItem> apps;
        public SemanticIndex.Entry vectors;
        internal CaptureDevice CreateCaptureDevice(IGrouping<(string, string, string), CapturedMediaItem> group)
        {
            var empty = group.All(x => x.Source == "IxvotixApp");
            var correction = group.GroupBy(x => x.Correction).OrderByDescending(x => x.Count()).First().Key;
            return new CaptureDevice(group.Key.Item1, group.Key.Item2, group.Key.Item3, group.Count(), group.Min(x => x.Local),
                group.Max(x => x.Local), empty, correction,
                empty ? [] : Suggestions(group.ToList(), this.apps, this.vectors));
        }
    }


    private sealed class PreviewContext
    {
        public TimeCorrectionInput input;
        public long tenant;
        internal System.Boolean IsCorrected(CapturedMediaItem x)
        {
            return Corrects(x, this.input);
        }
    }


    private sealed class PreviewScope
    {
        public List<EventRecord<long, string, DateTime, DateTime>> events;
        public PreviewContext CorrectionFilter;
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

        internal long? FindEventId(DateTime utc)
        {
            return (from x in this.events
                    where x.StartTime <= utc && utc <= x.EndTime
                    orderby x.EndTime - x.StartTime, x.Id
                    select new long?(x.Id)).FirstOrDefault();
        }
        internal ValueTuple<CapturedMediaItem, DateTime, long?> CorrectItemTime(CapturedMediaItem x)
        {
            var shift = this.CorrectionFilter.input.Correction - x.Correction;
            var local = x.Local.AddSeconds(shift);
            DateTime? utc = x.Utc?.AddSeconds(shift);
            return (x, local, utc is DateTime corrected ? this.FindEventId(corrected) : x.EventId);
        }
        internal TimeCorrectionSample CreateTimeCorrectionSample(ValueTuple<CapturedMediaItem, DateTime, long?> x)
        {
            return new TimeCorrectionSample(x.Item1.Id, x.Item1.Name, x.Item1.Local, x.Item2, FindEventName(x.Item1.EventId), FindEventName(x.Item3));
        }
    }


    private sealed class CaptureQueryContext
    {
        public long tenant;
        public IxvotixDbContext Database;
        public long execution;
    }

    private sealed class DuplicateScope
    {
        public HashSet<long> used;
        public SemanticIndex.Entry vectors;
        public Dictionary<long, int> positions;
    }


    private sealed class PairPictureContext
    {
        public CapturedMediaItem picture;
        public DuplicateScope Scope;
        internal System.Boolean IsNearbyUnused(CapturedMediaItem x)
        {
            if (!this.Scope.used.Contains(x.Id))
            {
                return System.Math.Abs((x.Utc.Value - this.picture.CameraUtc.Value).TotalDays) <= 2d;
            }
            return false;
        }

        internal ValueTuple<CapturedMediaItem, float?> CreateSimilarity(CapturedMediaItem app)
        {
            return (app, Similarity(this.picture, app, this.Scope.vectors, this.Scope.positions));
        }
    }


    private sealed class TenantFilter2
    {
        public long tenant;
    }


    private sealed class SearchFilter
    {
        public string search;
    }


    private sealed class EventRequest
    {
        public long tenant;
        public long? EventId2;
        public EventInput input;
    }


    private sealed class EventDraft
    {
        public string name;
        public long key;
        public EventRequest SaveRequest;
    }


    private sealed class TagCatalogContext
    {
        public long tenant;
    }


    private sealed class FilterScope
    {
        public string search;
    }


    private sealed class EventLookup
    {
        public long tenant;
        public long? EventId3;
        public string name;
        public long key;
    }


    private sealed class PersonQueryState
    {
        public long tenant;
    }


    private sealed class ListFilterState
    {
        public string search;
        public IReadOnlyDictionary<long, PersonAvatar> avatars;
        internal PersonItem WithAvatar(PersonItem x)
        {
            return x with {
                Avatar = this.avatars.GetValueOrDefault(x.Id)
            };
        }
    }


    private sealed class PersonKey
    {
        public long tenant;
        public long PersonId;
    }


    private sealed class PersonNameMatch
    {
        public string name;
        public PersonKey Key;
    }


    private sealed class PersonLearnContext
    {
        public long tenant;
        public long personId;
    }


    private sealed class ListQueryScope
    {
        public long tenant;
        public long PersonId;
    }


    private sealed class KindScope
    {
        public string search;
        public IReadOnlyDictionary<long, string> thumbnails;
        internal MediaItemThumb CreateMediaItemThumb(MediaItemRow<long, string, DateTime, string> x)
        {
            return new MediaItemThumb(x.Id, x.Name ?? "", x.CreationDate, x.Event, this.thumbnails.GetValueOrDefault(x.Id));
        }
    }


    private sealed class MediaItemScope
    {
        public long tenant;
        public long MediaItemId;
        public string key;
        public string[] names;
    }


    private sealed class CriterionFilter
    {
        public string field;
        public bool ById;
        public MediaItemScope Scope;
        internal System.Boolean StartsWithPrefix(System.String prefix)
        {
            return field.StartsWith(prefix, StringComparison.Ordinal);
        }

        internal System.Boolean MatchesTag(System.String value)
        {
            if (!ById)
            {
                return System.MemoryExtensions.Contains(this.Scope.names, value, StringComparer.Ordinal);
            }
            return value.Trim() == this.Scope.key;
        }
    }


    private sealed class ItemLocator
    {
        public long tenant;
        public long Id2;
    }


    private sealed class DeleteContext
    {
        public string key;
        public ItemLocator Scope;
    }


    private sealed class TenantQueryState
    {
        public long tenant;
    }


    private sealed class SearchQueryState
    {
        public string search;
    }


    private sealed class TrendContext
    {
        public IReadOnlyDictionary<long, ValueTuple<int, int>> counts;
        public DateTime now;
        internal AiFindingTrend CreateRankedTrend(AiFinding finding, int index)
        {
            return this.CreateTrendWithRank(finding, index + 1, index < 100);
        }

        internal AiFindingTrend CreateTrend(AiFinding x)
        {
            return this.CreateTrendWithRank(x, 0, false);
        }

        internal AiFindingTrend CreateTrendWithRank(AiFinding finding, int rank, bool top)
        {
            ValueTuple<int, int> t;
            int helpful;
            int unhelpful;
            if (!this.counts.TryGetValue(finding.Id, out t))
            {
                helpful = 0;
                unhelpful = 0;
            }
            else
            {
                var valueTuple = t;
                helpful = valueTuple.Item1;
                unhelpful = valueTuple.Item2;
            }
            var id = finding.Id;
            var name = AiFindingTrends.Name(finding, "de");
            var name2 = AiFindingTrends.Name(finding, "en");
            var question = finding.Question;
            var num = rank;
            var tierName = AiFindingTrends.TierName(finding, this.now);
            var num2 = System.Math.Round(AiFindingTrends.Current(finding, this.now), 2);
            var searches = finding.Searches;
            DateTime? scoreAt;
            if (finding.Searches <= 0)
            {
                scoreAt = default(DateTime?);
            }
            else
            {
                scoreAt = finding.ScoreAt;
            }
            return new AiFindingTrend(id, name, name2, question, num, tierName, num2, searches, scoreAt,
                finding.Pinned, finding.Hidden, top, helpful, unhelpful);
        }
    }


    private sealed class TenantScope2
    {
        public long tenant;
    }


    private sealed class RuleSetFilterState
    {
        public long key;
        public TenantScope2 Scope;
    }


    private sealed class RuleSetScope
    {
        public long tenant;
        public RuleSetInput input;
    }


    private sealed class RuleSetRequest
    {
        public long[] tagIds;
        public long key;
        public RuleSet entity;
        public RuleSetScope Scope;
        public Func<long, bool> KeyPredicate;
        internal System.Boolean IsUnlisted(RuleSetTag x)
        {
            return !System.MemoryExtensions.Contains(this.tagIds, x.IdTag);
        }

        internal System.Boolean HasNoTag(System.Int64 tag)
        {
            return this.entity.RuleSetTag.All(x => x.IdTag != tag);
        }
    }


    private sealed class FaceBoxMapper
    {
        public long tenant;
        public IReadOnlyCollection<long> persons;
        public IxvotixDbContext Database;
        public IReadOnlyDictionary<long, string> previews;
        internal bool HasPreview(FaceBox<long, long, double, double, double, double> x)
        {
            return this.previews.ContainsKey(x.IdMediaItem);
        }

        internal PersonAvatar CreatePersonAvatar(FaceBox<long, long, double, double, double, double> x)
        {
            return new PersonAvatar(this.previews[x.IdMediaItem], x.BoxLeft, x.BoxTop, x.BoxWidth, x.BoxHeight);
        }
    }


    private sealed class FaceQueryContext
    {
        public long tenant;
    }


    private sealed class FaceGroupMapper
    {
        public IReadOnlyDictionary<long, string> previews;
        public Func<ClusterFaceRow<long, int, long, double, double, double, double>, FaceSample> SampleSelector;
        internal FaceGroup CreateFaceGroup(IGrouping<int, ClusterFaceRow<long, int, long, double, double, double, double>> group)
        {
            return new FaceGroup(group.Key, group.Count(), (from x in @group
                                                            orderby DelegateCache.Instance.FaceBoxArea2(x) descending
                                                            select x).Take(6).Select<ClusterFaceRow<long, int, long, double, double, double, double>, FaceSample>(this.SampleSelector ?? (this.SampleSelector = new Func<ClusterFaceRow<long, int, long, double, double, double, double>, FaceSample>(this.CreateFaceSample))).ToList<FaceSample>());
        }

        internal FaceSample CreateFaceSample(ClusterFaceRow<long, int, long, double, double, double, double> x)
        {
            string text;
            return new FaceSample(x.Id, x.IdMediaItem, this.previews.TryGetValue(x.IdMediaItem, out text) ? new PersonAvatar(text, x.BoxLeft, x.BoxTop, x.BoxWidth, x.BoxHeight) : null);
        }
    }


    private sealed class NamingRequest
    {
        public long tenant;
        public FaceNaming input;
    }


    private sealed class FaceNameScope
    {
        public long existing;
        public string name;
        public Person person;
        public NamingRequest Scope;
    }


    private sealed class MediaItemTagScope
    {
        public MediaItemTagging input;
        public long tenant;
    }


    private sealed class MediaItemTagState
    {
        public long[] ids;
        public List<long> pictures;
        public MediaItemTagScope Scope;
    }


    private sealed class MediaSearchState
    {
        public long tenant;
        public TenantWorkspaceService Service;
        public CancellationToken CancellationToken;
        public ValueTuple<AiFinding, string> found;
        internal Task<float[]> EmbedName(System.String name)
        {
            return SemanticKnowledge.EmbedAsync(this.Service.semanticText, name, this.CancellationToken);
        }

        internal string SelectReason(KeyValuePair<long, SemanticKnowledge.Known> x)
        {
            return x.Value.Reason ?? this.found.Item2;
        }
    }


    private sealed class MatchLoadContext
    {
        public long tenant;
        public IReadOnlyList<long> ids;
        public bool gps;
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


    private sealed class AccessRole
    {
        public DbSet<MediaItemFeature> features;
        public DbSet<MediaItemFace> faces;
        public DbSet<MediaItemProblem> problems;
    }
}
