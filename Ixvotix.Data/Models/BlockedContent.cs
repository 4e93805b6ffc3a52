/*
 * Per-tenant blocked content identified by a content hash, with name, optional user and creation
 * time.
 */
namespace Ixvotix.Data.Models;

public class BlockedContent {
  public long Id { get; set; }

  public long IdTenant { get; set; }

  public byte[] ContentHash { get; set; }

  public string Name { get; set; }

  public long? IdUser { get; set; }

  public DateTime CreationDate { get; set; }
}
