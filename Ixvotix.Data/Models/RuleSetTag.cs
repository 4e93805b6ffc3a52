/*
 * Join row tying a rule set to a tag within one tenant; all three navigations are nullable.
 */
namespace Ixvotix.Data.Models;

public partial class RuleSetTag
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long IdRuleSet { get; set; }

    public long IdTag { get; set; }

    public virtual Tenant? IdTenantNavigation { get; set; }

    public virtual RuleSet? RuleSet { get; set; }

    public virtual Tag? Tag { get; set; }
}
