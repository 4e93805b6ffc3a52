/*
 * Small private holder types for the tenant workspace service. They bundle per-call values such as
 * tenant ids, search text, inputs, cancellation tokens and lookup tables, so predicates, mappers
 * and one bulk update can read them as fields. Several point to a parent holder through Request,
 * Scope, Key or SaveRequest, so inner state reaches outer state, and that parent must be assigned
 * before the child's methods run. The methods are thin: filters over engines, pictures, tags and
 * rule-set links; mappers that build CaptureDevice, FaceGroup, AiFindingTrend and avatar-enriched
 * PersonItem values; and an ExecuteUpdateAsync that overwrites answers in place.
 */
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{


    private sealed class TenantScope
    {
        public long tenant;
    }


    private sealed class EngineFilter
    {
        public long[] videos;
        public long engineId;
        public TenantScope TenantScope;
        /// <summary>
        /// Predicate that is true for every option whose Id differs from engineId, so the chosen
        /// engine is left out.
        /// </summary>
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
        /// <summary>
        /// Issues one set-based UPDATE over every row the answers query matches, without loading
        /// entities, and returns the affected row count. Request must be set, because both the new
        /// answer and the cancellation token come from it.
        /// </summary>
        internal Task<int> ApplyAnswerUpdate()
        {
            return EntityFrameworkQueryableExtensions.ExecuteUpdateAsync(this.answers, delegate (UpdateSettersBuilder<AiFindingMediaItem> set)
            {
                // Marks the rows as checked by a user: Source becomes "User", Model is cleared to
                // null, and IdUser and CheckedAt record who and when. The answer is copied from
                // the correction.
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


    private sealed class CaptureDeviceMapper
    {
        public List<CapturedMediaItem> apps;
        public SemanticIndex.Entry vectors;
        /// <summary>
        /// Builds one device summary per group. The group's three-string key is passed through as
        /// is, alongside the item count and the earliest and latest Local values.
        /// </summary>
        internal CaptureDevice CreateCaptureDevice(IGrouping<(string, string, string), CapturedMediaItem> group)
        {
            // True only when every item in the group has source "IxvotixApp". Such groups get an
            // empty suggestion list instead of calling Suggestions.
            var empty = group.All(x => x.Source == "IxvotixApp");
            // Picks the most frequent Correction value. On a tie, the value seen first in the
            // group wins, because GroupBy keeps first-occurrence order and OrderByDescending is
            // stable. For example, [A, B, B, A] gives A.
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
        /// <summary>
        /// Delegates to Corrects with the stored input, so it can serve as a per-item predicate.
        /// </summary>
        internal System.Boolean IsCorrected(CapturedMediaItem x)
        {
            return Corrects(x, this.input);
        }
    }


    private sealed class CaptureQueryContext
    {
        public long tenant;
        public IxvotixDbContext Database;
        public long execution;
    }

    /// <summary>
    /// The used set holds ids that IsNearbyUnused rejects. The vectors and positions fields are
    /// passed unchanged to Similarity.
    /// </summary>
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
        /// <summary>
        /// Keeps candidates not yet in used whose Utc lies within two days either side of the
        /// picture's CameraUtc. A 1.5-day gap passes and a 2.5-day gap fails. Both values are read
        /// with .Value, so each must be non-null or InvalidOperationException is thrown.
        /// </summary>
        internal System.Boolean IsNearbyUnused(CapturedMediaItem x)
        {
            if (!this.Scope.used.Contains(x.Id))
            {
                return System.Math.Abs((x.Utc.Value - this.picture.CameraUtc.Value).TotalDays) <= 2d;
            }
            return false;
        }

        /// <summary>
        /// Pairs the candidate with its similarity score. The score may be null.
        /// </summary>
        internal ValueTuple<CapturedMediaItem, float?> CreateSimilarity(CapturedMediaItem app)
        {
            return (app, Similarity(this.picture, app, this.Scope.vectors, this.Scope.positions));
        }
    }


    private sealed class TenantFilter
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
        public long? EventId;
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
        public long? EventId;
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
        /// <summary>
        /// Returns a copy of the record with Avatar looked up by person id. The avatar is the
        /// default value when the id is absent from avatars.
        /// </summary>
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
        /// <summary>
        /// Ordinal, case-sensitive prefix test against the stored field.
        /// </summary>
        internal System.Boolean StartsWithPrefix(System.String prefix)
        {
            return field.StartsWith(prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// In name mode the value must equal one of Scope.names exactly, compared ordinally. In id
        /// mode the trimmed value must equal Scope.key, so " 42 " matches "42".
        /// </summary>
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
        public long Id;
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
        /// <summary>
        /// Turns a zero-based index into a one-based rank and flags the first 100 entries as top.
        /// Index 99 gives rank 100 with top set, while index 100 gives rank 101 without it.
        /// </summary>
        internal AiFindingTrend CreateRankedTrend(AiFinding finding, int index)
        {
            return this.CreateTrendWithRank(finding, index + 1, index < 100);
        }

        /// <summary>
        /// Unranked variant: rank 0 and never top.
        /// </summary>
        internal AiFindingTrend CreateTrend(AiFinding x)
        {
            return this.CreateTrendWithRank(x, 0, false);
        }

        internal AiFindingTrend CreateTrendWithRank(AiFinding finding, int rank, bool top)
        {
            ValueTuple<int, int> counts;
            int helpful;
            int unhelpful;
            // Findings with no vote entry report zero helpful and zero unhelpful votes.
            if (!this.counts.TryGetValue(finding.Id, out counts))
            {
                helpful = 0;
                unhelpful = 0;
            }
            else
            {
                helpful = counts.Item1;
                unhelpful = counts.Item2;
            }
            var id = finding.Id;
            var nameDe = AiFindingTrends.Name(finding, "de");
            var nameEn = AiFindingTrends.Name(finding, "en");
            var question = finding.Question;
            var tierName = AiFindingTrends.TierName(finding, this.now);
            // The current score is evaluated at the stored now and rounded to two decimals, so one
            // batch shares a single reference time.
            var score = System.Math.Round(AiFindingTrends.Current(finding, this.now), 2);
            var searches = finding.Searches;
            DateTime? scoreAt;
            // ScoreAt is reported only when Searches is positive. Otherwise it is null, even if a
            // value is stored.
            if (finding.Searches <= 0)
            {
                scoreAt = default(DateTime?);
            }
            else
            {
                scoreAt = finding.ScoreAt;
            }
            return new AiFindingTrend(id, nameDe, nameEn, question, rank, tierName, score, searches, scoreAt,
                finding.Pinned, finding.Hidden, top, helpful, unhelpful);
        }
    }


    private sealed class RuleSetTenantScope
    {
        public long tenant;
    }


    private sealed class RuleSetFilterState
    {
        public long key;
        public RuleSetTenantScope Scope;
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
        /// <summary>
        /// True for links whose IdTag is absent from tagIds.
        /// </summary>
        internal System.Boolean IsUnlisted(RuleSetTag x)
        {
            return !System.MemoryExtensions.Contains(this.tagIds, x.IdTag);
        }

        /// <summary>
        /// True when the entity has no link to the given tag. Together with IsUnlisted, this splits
        /// the requested ids from the existing links in both directions.
        /// </summary>
        internal System.Boolean HasNoTag(System.Int64 tag)
        {
            return this.entity.RuleSetTag.All(x => x.IdTag != tag);
        }
    }


    private sealed class FaceQueryContext
    {
        public long tenant;
    }


    private sealed class FaceGroupMapper
    {
        public IReadOnlyDictionary<long, string> previews;
        public Func<ClusterFaceRow, FaceSample> SampleSelector;
        /// <summary>
        /// Each group keeps its key and total count, plus at most six samples with the largest box
        /// area first. The sample selector is created on first use and cached in SampleSelector, so
        /// later groups reuse the same delegate.
        /// </summary>
        internal FaceGroup CreateFaceGroup(IGrouping<int, ClusterFaceRow> group)
        {
            return new FaceGroup(group.Key, group.Count(), (from x in @group
                                                            orderby x.BoxWidth * x.BoxHeight descending
                                                            select x).Take(6).Select<ClusterFaceRow, FaceSample>(this.SampleSelector ?? (this.SampleSelector = new Func<ClusterFaceRow, FaceSample>(this.CreateFaceSample))).ToList<FaceSample>());
        }

        internal FaceSample CreateFaceSample(ClusterFaceRow x)
        {
            string text;
            // An avatar is attached only when a preview exists for the face's media item.
            // Otherwise the sample carries null.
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


    private sealed class AccessRole
    {
        public DbSet<MediaItemFeature> features;
        public DbSet<MediaItemFace> faces;
        public DbSet<MediaItemProblem> problems;
    }
}
