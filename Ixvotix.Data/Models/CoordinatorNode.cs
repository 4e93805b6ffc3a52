/*
 * Coordinator slot entry with address, instance string and last-seen time; both strings default to
 * empty.
 */
namespace Ixvotix.Data.Models;

public sealed class CoordinatorNode {
  public int Slot { get; set; }

  public string Address { get; set; } = "";

  public string Instance { get; set; } = "";

  public DateTime LastSeen { get; set; }
}
