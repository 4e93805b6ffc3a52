namespace Ixvotix.Frontend.Shared.Services;

/// <summary>The catalogues the component browses, as they appear in a route.</summary>
public static class Catalog
{
    /// <summary>
    /// These values are the route text itself.
    /// </summary>
    public const string Events = "events";
    public const string Tags = "tags";
    public const string Persons = "persons";
    public const string RuleSets = "rulesets";

    /// <summary>
    /// The match is exact and case-sensitive, so "Events" is rejected, and a null kind gives false
    /// rather than throwing.
    /// </summary>
    public static bool IsKind(string kind) => kind is Events or Tags or Persons or RuleSets;

    /// <summary>The page sizes offered to the user.</summary>
    public static IReadOnlyList<int> PageSizes { get; } = [10, 25, 50, 100];

    /// <summary>
    /// This is also ListQuery's default Take, and it is one of the offered PageSizes.
    /// </summary>
    public const int DefaultPageSize = 25;
    /// <summary>
    /// This is higher than 100, the largest size offered in PageSizes.
    /// </summary>
    public const int MaximumPageSize = 200;
}

/// <summary>One requested page; Search narrows the result.</summary>
public record ListQuery(int Skip = 0, int Take = Catalog.DefaultPageSize, string? Search = null);

/// <summary>One page of rows, with what the caller may do to them.</summary>
public record CatalogPage<T>(bool CanEdit, bool CanDelete, int Total, IReadOnlyList<T> Items, int Unnamed = 0);

/// <summary>An event, a named span of time with the number of media it contains.</summary>
public record EventItem(
    long Id,
    string Name,
    string DisplayName,
    DateTime Start,
    DateTime End,
    int MediaItems);

/// <summary>What creating a new event sends. TimeZone is optional.</summary>
public record EventInput(
    string Name,
    string DisplayName,
    DateTime Start,
    DateTime End,
    string? TimeZone = null);

/// <summary>A tag, with the number of media it marks and the number of rule sets
/// that assign it.</summary>
public record TagItem(
    long Id,
    string Name,
    string Description,
    string Color,
    int MediaItems,
    int RuleSets);
