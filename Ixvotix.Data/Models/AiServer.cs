/*
 * Configured AI endpoint: address, interface, model, API key, enable flag, concurrency limit,
 * profile, last state check with reason, last evaluation, and its linked tenants.
 */
namespace Ixvotix.Data.Models;

public class AiServer {
  public long Id { get; set; }

  public string Name { get; set; }

  public string Address { get; set; }

  public string Interface { get; set; }

  public string Model { get; set; }

  public string ApiKey { get; set; }

  public bool IsEnabled { get; set; }

  public int MaxConcurrent { get; set; }

  /// <summary>
  /// New servers get the General profile unless it is set otherwise.
  /// </summary>
  public string Profile { get; set; } = "General";

  public string State { get; set; }

  public string StateReason { get; set; }

  public DateTime? CheckedAt { get; set; }

  public string Evaluation { get; set; }

  public DateTime? EvaluatedAt { get; set; }

  public DateTime CreationDate { get; set; }

  public virtual ICollection<AiServerTenant> Tenants { get; set; } = new List<AiServerTenant>();
}
