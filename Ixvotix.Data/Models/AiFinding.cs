/*
 * Per-tenant AI question with its model, label, score, search count and display flags (starter,
 * position, pinned, hidden), plus the media items checked against it.
 */
namespace Ixvotix.Data.Models;

public class AiFinding {
  public long Id { get; set; }

  public long IdTenant { get; set; }

  public string Question { get; set; }

  public string Model { get; set; }

  public DateTime CreationDate { get; set; }

  public DateTime LastUsed { get; set; }

  public string Label { get; set; }

  public double Score { get; set; }

  public DateTime? ScoreAt { get; set; }

  public int Searches { get; set; }

  public bool Starter { get; set; }

  public int? Position { get; set; }

  public bool Pinned { get; set; }

  public bool Hidden { get; set; }

  /// <summary>
  /// Starts as an empty list, so a new finding never holds null here.
  /// </summary>
  public virtual ICollection<AiFindingMediaItem> MediaItems { get; set; } =
    new List<AiFindingMediaItem>();
}
