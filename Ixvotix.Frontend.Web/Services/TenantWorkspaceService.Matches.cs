using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
  public async Task<IReadOnlyList<MediaItemMatch>> MatchesAsync(
    IxvotixDbContext db,
    long tenant,
    IReadOnlyList<long> ids,
    bool gps,
    CancellationToken ct,
    IReadOnlyDictionary<long, string> reasons = null,
    IReadOnlyDictionary<long, double> scores = null,
    IReadOnlyDictionary<long, (string Method, DateTime At)> origins = null,
    IReadOnlyDictionary<long, int> positions = null)
  {
    (reasons, scores) = (reasons ?? new Dictionary<long, string>(), scores ?? new Dictionary<long, double>());
    (origins, positions) = (origins ?? new Dictionary<long, (string, DateTime)>(), positions ?? new Dictionary<long, int>());
    if (ids.Count == 0)
      return Array.Empty<MediaItemMatch>();

    var rows = await db.MediaItem.AsNoTracking()
      .Where(x => x.IdTenant == tenant && ids.Contains(x.Id))
      .Select(x => new
      {
        x.Id,
        x.Name,
        x.CreationDate,
        x.RelativeLocation,
        Event = x.IdEventNavigation == null ? null : x.IdEventNavigation.DisplayName,
        Latitude = gps ? x.Latitude : null,
        Longitude = gps ? x.Longitude : null,
        x.MediaType,
        x.Duration
      })
      .ToListAsync(ct);

    var map = rows.ToDictionary(x => x.Id);
    var tags = await db.MediaItemTag.Where(x => x.IdTenant == tenant && ids.Contains(x.IdMediaItem)).OrderBy(x => x.Tag.Name).Select(x => new { x.IdMediaItem, x.Tag.Name }).ToListAsync(ct);
    var people = await db.PersonMediaItem.Where(x => x.IdTenant == tenant && ids.Contains(x.IdMediaItem)).Select(x => new { x.IdMediaItem, Name = x.Person.DisplayName ?? x.Person.Name }).ToListAsync(ct);
    var thumbs = await ThumbnailsAsync(db, tenant, ids.ToArray(), ct);
    var tagsByMediaItem = tags.ToLookup(x => x.IdMediaItem, x => x.Name);
    var peopleByMediaItem = people.Where(x => x.Name != null).ToLookup(x => x.IdMediaItem, x => x.Name);

    return ids.Where(map.ContainsKey).Select(id => map[id]).Select(x => new MediaItemMatch(
      x.Id,
      x.Name,
      x.CreationDate,
      x.Event,
      x.RelativeLocation,
      tagsByMediaItem[x.Id].ToArray(),
      peopleByMediaItem[x.Id].ToArray(),
      x.Latitude,
      x.Longitude,
      thumbs.TryGetValue(x.Id, out var path) ? path : null,
      reasons.GetValueOrDefault(x.Id),
      scores.TryGetValue(x.Id, out var score) ? score : null,
      origins.TryGetValue(x.Id, out var origin) ? origin.Method : null,
      origins.TryGetValue(x.Id, out origin) ? origin.At : null,
      x.MediaType,
      x.Duration,
      positions.TryGetValue(x.Id, out var at) ? at : null)).ToArray();
  }
}
