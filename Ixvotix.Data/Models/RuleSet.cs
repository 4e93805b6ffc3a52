/*
 * Named rule set of a tenant, tied to one base output folder, with its rules kept as a single
 * string and an IsActive switch; RuleSetTag links its tags.
 */
using System.Collections.Generic;

namespace Ixvotix.Data.Models;

public partial class RuleSet
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long IdBaseOutputFolder { get; set; }

    public string Name { get; set; } = null!;

    public string Rules { get; set; } = null!;

    public bool IsActive { get; set; }

    public virtual BaseOutputFolder? BaseOutputFolder { get; set; }

    public virtual Tenant? IdTenantNavigation { get; set; }

    public virtual ICollection<RuleSetTag> RuleSetTag { get; set; } = new List<RuleSetTag>();
}
