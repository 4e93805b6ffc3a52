/*
 * Join row recording one finding's check of one media item in a tenant: the boolean answer, its
 * source, reason, model, optional user and check time.
 */
namespace Ixvotix.Data.Models;

public class AiFindingMediaItem {
  public long IdAiFinding { get; set; }

  public long IdMediaItem { get; set; }

  public long IdTenant { get; set; }

  public bool Answer { get; set; }

  public string Source { get; set; }

  public string Reason { get; set; }

  public string Model { get; set; }

  public long? IdUser { get; set; }

  public DateTime CheckedAt { get; set; }

  public virtual AiFinding Finding { get; set; }
}
