namespace Ixvotix.Frontend.Web.Services;

// The version of this web app; engines must run the same one.
public static class IxvotixVersion
{
    /// <summary>
    /// Change together with the engines' version, since both must match.
    /// </summary>
    public const string Current = "1.0.0";
}
