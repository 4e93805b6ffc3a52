/*
 * Source adapter settings for one Config, with AdapterType, its AdapterConfig text and whether
 * source files are deleted.
 */
namespace Ixvotix.Data.Models;

public partial class JobSourceConfig
{
    public long Id { get; set; }

    public long IdConfig { get; set; }

    public string? AdapterType { get; set; }

    public string? AdapterConfig { get; set; }

    public bool DeleteSourceFiles { get; set; }

    public virtual Config IdConfigNavigation { get; set; } = null!;
}
