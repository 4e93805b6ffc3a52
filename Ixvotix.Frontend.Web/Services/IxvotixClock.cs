using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Wall-clock handling for the appliance (see the <see cref="Setting"/> setting).
/// Stored times and action logs are UTC; everything a person sees or writes
/// — sleep windows, wake and bootstrap moments — is local time in the
/// configured zone, so this is the single place that converts between them.
/// </summary>
internal static class IxvotixClock
{
    /// <summary>system_setting key (text).</summary>
    public const string Setting = "IXVOTIX_TIME_ZONE";

    /// <summary>
    /// Used while the setting is missing or blank.
    /// </summary>
    public const string DefaultZone = "Europe/Berlin";

    /// <summary>
    /// Resolves a configured zone id (IANA or Windows). If neither exists in
    /// this runtime, falls back to the host's local zone rather than
    /// throwing: a misspelled setting must not take reads down with it, and
    /// "the server's time" is at least the answer an operator standing at
    /// the console expects.
    /// </summary>
    public static TimeZoneInfo Zone(string? name)
    {
        try
        {
            // A blank or missing setting uses DefaultZone. Surrounding whitespace is trimmed so a
            // padded value still resolves.
            return TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(name) ? DefaultZone : name.Trim());
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Only a missing or corrupt zone falls back to the host zone; any other exception
            // still propagates.
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>UTC "now" as the configured zone's wall clock (Kind Unspecified).</summary>
    public static async Task<DateTime> NowAsync(IxvotixDbContext db, CancellationToken ct)
    {
        // With no row this yields null, which Zone treats as DefaultZone.
        string? zone = await db.SystemSetting.AsNoTracking()
                               .Where(x => x.Name == Setting)
                               .Select(x => x.Value)
                               .FirstOrDefaultAsync(ct);
        // ConvertTimeFromUtc marks the result Local when the fallback zone is TimeZoneInfo.Local.
        // Forcing Unspecified keeps every return value the same kind.
        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone(zone)), DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Whether <paramref name="now"/> falls inside the [from, to) window.
    /// Plain range when from &lt; to (a quiet afternoon), across-midnight
    /// when from &gt; to (the usual night segment), and always inside
    /// when from == to or either bound is missing.
    /// </summary>
    public static bool InWindow(TimeOnly now, TimeOnly? from, TimeOnly? to)
    {
        if (from is not { } start || to is not { } end || start == end)
        {
            return true;
        }
        // End is exclusive. With 22:00–06:00, 23:00 and 05:59 are inside and 06:00 is not; with
        // 13:00–15:00, 15:00 is outside.
        return start < end ? (now >= start && now < end) : (now >= start || now < end);
    }
}
