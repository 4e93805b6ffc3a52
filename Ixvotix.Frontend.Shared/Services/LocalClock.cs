using System.Globalization;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Converts UTC values at their single display boundary. Every stored and protocol time remains
/// UTC; rule preview's interpretation of "today" and today's cost row use the browser zone.
/// </summary>
public sealed class LocalClock
{
    public const string CookieName = "ixvotix-tz";

    /// <summary>
    /// The server's zone is used until the browser reports its own.
    /// </summary>
    public TimeZoneInfo Zone { get; private set; } = TimeZoneInfo.Local;

    public event Action? Changed;

    /// <summary>Uses a browser-reported IANA ID. Invalid input leaves the fallback unchanged.</summary>
    public bool Use(string? name)
    {
        // Names longer than 64 characters are rejected before any zone lookup.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64)
        {
            return false;
        }
        try
        {
            var value = TimeZoneInfo.FindSystemTimeZoneById(name.Trim());
            // When the zone is unchanged, this succeeds without raising Changed, so subscribers do
            // not refresh for nothing.
            if (value.Id == Zone.Id)
            {
                return true;
            }
            Zone = value;
            Changed?.Invoke();
            return true;
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return false;
        }
    }

    /// <summary>Converts a UTC value to local wall-clock time.</summary>
    public DateTime Local(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(
        utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc),
        Zone);

    /// <summary>Converts a local calendar value to the UTC value stored in SQLite.</summary>
    public DateTime ToUtc(DateTime local)
    {
        var value = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        if (Zone.IsInvalidTime(value))
        {
            // A time inside a spring-forward gap moves one hour later. For example, 02:30 on a day
            // when 02:00 jumps to 03:00 becomes 03:30.
            value = value.AddHours(1);
        }
        // For an ambiguous time the larger offset wins, which is the earlier instant. In Berlin,
        // 02:30 on the fall-back night uses +2 and gives 00:30 UTC.
        var offset = Zone.IsAmbiguousTime(value)
            ? Zone.GetAmbiguousTimeOffsets(value).Max() : Zone.GetUtcOffset(value);
        return DateTime.SpecifyKind(value - offset, DateTimeKind.Utc);
    }

    /// <summary>
    /// The calendar date in the browser zone, not in UTC.
    /// </summary>
    public DateTime Today => Local(DateTime.UtcNow).Date;

    /// <summary>The Time Zone sent to backend-zoned media routines in an import workspace.</summary>
    public string IanaId => Zone.HasIanaId ? Zone.Id
        : TimeZoneInfo.TryConvertWindowsIdToIanaId(Zone.Id, out var iana) ? iana : "Europe/Berlin";

    public string Format(DateTime utc, CultureInfo culture) =>
        Local(utc).ToString("g", culture);

    public string Format(DateTime? utc, CultureInfo culture, string empty = "–") =>
        utc is { } value ? Format(value, culture) : empty;

    /// <summary>
    /// A value of unspecified kind is treated as UTC here, and the "Z" suffix is written literally.
    /// </summary>
    public string Iso(DateTime utc) => new DateTimeOffset(
        DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToString("yyyy-MM-ddTHH:mm:ssZ",
        CultureInfo.InvariantCulture);
}
