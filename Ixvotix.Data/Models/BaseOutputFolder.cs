/*
 * Named output folder of a config, holding a persistence adapter type and its configuration
 * string, with linked media items and rule sets.
 */
using System.Collections.Generic;

namespace Ixvotix.Data.Models;

public class BaseOutputFolder
{
    public long Id { get; set; }

    public long IdConfig { get; set; }

    /// <summary>
    /// The null! initializers only silence nullable warnings; these strings stay null until
    /// assigned.
    /// </summary>
    public string Name { get; set; } = null!;

    public string PersistenceAdapterType { get; set; } = null!;

    public string PersistenceAdapterConfig { get; set; } = null!;

    public virtual Config IdConfigNavigation { get; set; } = null!;

    public virtual ICollection<MediaItemBaseOutputFolder> MediaItemBaseOutputFolder { get; set; } = new List<MediaItemBaseOutputFolder>();

    public virtual ICollection<RuleSet> RuleSet { get; set; } = new List<RuleSet>();
}
