namespace Ixvotix.Frontend.Web.Services;

/// <summary>How <c>/media</c> searches: by names, tags and dates, or by meaning.</summary>
internal enum MediaItemSearchMode
{
    Standard,
    Semantic
}
