/*
 * Join row linking one AI server to one tenant, with navigations to both.
 */
namespace Ixvotix.Data.Models;

public class AiServerTenant {
  public long IdAiServer { get; set; }

  public long IdTenant { get; set; }

  public virtual AiServer AiServer { get; set; }

  public virtual Tenant Tenant { get; set; }
}
