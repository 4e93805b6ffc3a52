/*
 * Named tag of a tenant with an optional description and color, reached from media items through
 * MediaItemTag and from rule sets through RuleSetTag.
 */
using System.Collections.Generic;

namespace Ixvotix.Data.Models;

public partial class Tag
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public string? Color { get; set; }

    public virtual ICollection<MediaItemTag> MediaItemTag { get; set; } = new List<MediaItemTag>();

    public virtual Tenant? IdTenantNavigation { get; set; }

    public virtual ICollection<RuleSetTag> RuleSetTag { get; set; } = new List<RuleSetTag>();
}
