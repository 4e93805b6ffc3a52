using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services
{
  /// <summary>
  /// Produces the data for the per-tenant video library views.
  /// </summary>
  internal sealed partial class TenantWorkspaceService
  {
    /// <summary>Loads what is needed to present a video item: its properties, stream address, sound events and transcript.</summary>
    /// <param name="tenant">Id of the tenant the current user is in.</param>
    /// <param name="user">Id of the current user.</param>
    /// <param name="item">Id of the video item to load the data for.</param>
    /// <param name="db">Database context.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<MediaItemVideoInfo?> VideoAsync(
      IxvotixDbContext db, long tenant, long item, long user, CancellationToken ct)
    {
      // The tenant filter sits next to the id, so an item from another tenant reads as null, the
      // same as a missing one.
      var video = await db.MediaItem.AsNoTracking()
        .Where(x => x.IdTenant == tenant && x.Id == item)
        .Select(x => new {x.Duration, x.FrameRate, x.Codec, x.HasAudio, x.Rotation,
          x.IntensiveAnalysisTime, x.SoundAnalysisTime})
        .SingleOrDefaultAsync(ct);
      if (video == null)
        return null;
      // At most 300 sound events come back. Events at the same position list the higher score
      // first.
      var sound = await db.MediaItemSound.AsNoTracking()
        .Where(x => x.IdTenant == tenant && x.IdMediaItem == item)
        .OrderBy(x => x.Position).ThenByDescending(x => x.Score).Take(300)
        .Select(x => new MediaItemSoundInfo(x.Position, x.Duration, x.Class, x.Score))
        .ToListAsync(ct);
      // The transcript is capped at MaxSelection (500) segments, taken from the start of the
      // video.
      var transcript = await db.MediaItemTranscript.AsNoTracking()
        .Where(x => x.IdTenant == tenant && x.IdMediaItem == item)
        .OrderBy(x => x.Position).Take(MaxSelection)
        .Select(x => new MediaItemTranscriptInfo(
          x.Position, x.Duration, x.Text, x.Language))
        .ToListAsync(ct);
      // A missing duration or rotation reads as 0, and missing audio as false. The stream address
      // depends on user, tenant and item.
      return new MediaItemVideoInfo(video.Duration ?? 0, video.FrameRate, video.Codec,
        video.HasAudio ?? false, video.Rotation ?? 0,
        MediaItemFiles.StreamAddress(dataProtection, user, tenant, item),
        video.IntensiveAnalysisTime, video.SoundAnalysisTime, sound, transcript);
    }
  }
}
