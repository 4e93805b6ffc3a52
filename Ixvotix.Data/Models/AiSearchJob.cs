/*
 * A user's search query within a tenant, with recheck and stop flags, attempt and snapshot
 * strings, and finish and last-seen times.
 */
namespace Ixvotix.Data.Models;

public sealed class AiSearchJob {
  /// <summary>
  /// Id, Query and Language start as empty strings, so a new instance never holds null in them.
  /// </summary>
  public string Id { get; set; } = "";

  public long UserId { get; set; }

  public long TenantId { get; set; }

  public string Query { get; set; } = "";

  public string Language { get; set; } = "";

  public bool Recheck { get; set; }

  public DateTime CreatedAt { get; set; }

  public DateTime? FinishedAt { get; set; }

  public bool StopRequested { get; set; }

  public string Attempt { get; set; }

  public DateTime? LastSeen { get; set; }

  public string Snapshot { get; set; }
}
