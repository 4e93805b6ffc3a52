/*
 * Stored data protection key: XML body, friendly name and creation time.
 */
namespace Ixvotix.Data.Models;

public class DataProtectionKey {
  public long Id { get; set; }

  public string FriendlyName { get; set; }

  public string Xml { get; set; }

  public DateTime CreationDate { get; set; }
}
