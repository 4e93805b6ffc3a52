/*
 * Global name and value setting, where Value may be null.
 */
namespace Ixvotix.Data.Models;

public partial class SystemSetting
{
    public long Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Value { get; set; }
}
