using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>Where a shared resource is referenced — rule sets and rules.</summary>
public partial class UsageList : ComponentBase
{
    [CascadingParameter] private Appearance? Look { get; set; }
    /// <summary>
    /// Defaults to an empty list, so an unset parameter renders nothing.
    /// </summary>
    [Parameter] public IReadOnlyList<RuleUsage> Items { get; set; } = [];
}
