/*
 * Per-tenant record of damaged content, identified by content hash, with name, reason and creation
 * time.
 */
namespace Ixvotix.Data.Models;

public class DamagedContent {
  public long Id { get; set; }

  public long IdTenant { get; set; }

  public byte[] ContentHash { get; set; }

  public string Name { get; set; }

  public string Reason { get; set; }

  public DateTime CreationDate { get; set; }
}
