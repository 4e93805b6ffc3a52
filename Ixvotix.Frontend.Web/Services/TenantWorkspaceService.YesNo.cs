/*
 * Converts German, English or digit yes/no text into a nullable boolean.
 */
namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    /// <summary>
    /// Case is ignored but spaces are not trimmed, so unknown text gives null; a null value throws.
    /// </summary>
    private static bool? YesNo(string value) => value.ToLowerInvariant() switch
    {
        "ja" or "yes" or "1" => true,
        "nein" or "no" or "0" => false,
        _ => null
    };
}
