/*
 * Named tenant event with a start, an end and a time zone, and its media items.
 */
namespace Ixvotix.Data.Models;

public class Event {
  public long Id { get; set; }

  public long IdTenant { get; set; }

  public string DisplayName { get; set; }

  public string Name { get; set; }

  /// <summary>
  /// StartTime and EndTime are in Schema's LocalTimes, so they are not marked UTC when read.
  /// </summary>
  public DateTime StartTime { get; set; }

  public DateTime EndTime { get; set; }

  public string TimeZone { get; set; } = "Europe/Berlin";

  public virtual Tenant IdTenantNavigation { get; set; } = null!;

  public virtual ICollection<MediaItem> MediaItem { get; set; } = new List<MediaItem>();
}
