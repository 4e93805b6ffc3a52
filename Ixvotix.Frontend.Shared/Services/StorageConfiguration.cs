using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Turns the roots of a setup draft into the configuration an engine receives: the adapter's settings,
/// typed, and its secrets apart. The wizard checks with it before each step, the server before it saves
/// or tests. Problems name a text key and the label of the field concerned.
/// </summary>
public static partial class StorageConfiguration
{
    /// <summary>Checks the sources and, when <paramref name="outputs"/> is set, the outputs; stops at the first problem.</summary>
    public static StoragePreparation Prepare(SetupDraft draft, bool outputs)
    {
        // Sources are checked first and always. A failing source returns at once with whatever was
        // collected so far, and no output is looked at.
        List<ConfiguredStorage> sources = [], targets = [];
        for (var i = 0; i < draft.Sources.Count; i++)
        {
            var (storage, problem, detail) = Check(draft.Sources[i], false);
            if (storage is null)
            {
                // The index in a problem is 1-based. The flag false marks it as a source.
                return new(sources, targets, new(false, i + 1, problem!, detail));
            }
            sources.Add(storage);
        }
        if (!outputs)
        {
            return new(sources, targets);
        }
        for (var i = 0; i < draft.Outputs.Count; i++)
        {
            var name = draft.Outputs[i].Name.Trim();
            if (name.Length == 0)
            {
                return new(sources, targets, new(true, i + 1, "StorageFieldRequired", "OutputName"));
            }
            // Names are compared trimmed and case-insensitively, only against earlier outputs.
            // With "Fotos" and "fotos ", the second one is reported.
            if (draft.Outputs.Take(i).Any(other => string.Equals(other.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                return new(sources, targets, new(true, i + 1, "StorageNameTaken", "OutputName"));
            }
            var (storage, problem, detail) = Check(draft.Outputs[i], true);
            if (storage is null)
            {
                return new(sources, targets, new(true, i + 1, problem!, detail));
            }
            targets.Add(storage);
        }
        return new(sources, targets);
    }

    /// <summary>Checks one root: the adapter, the access, the exclusive area, the path and every visible field.</summary>
    public static (ConfiguredStorage? Storage, string? Problem, string? Detail) Check(SetupStorage storage, bool output)
    {
        // An unknown adapter and a native request on an adapter without a native profile give the
        // same problem.
        if (StorageAdapters.Find(storage.AdapterType) is not { } adapter
            || (storage.UseNative && adapter.NativeProfile is null))
        {
            return (null, "StorageAdapterUnknown", null);
        }
        var profile = storage.UseNative ? adapter.NativeProfile!.Value : adapter.Profile;
        // A ticked exclusive area only counts where the profile has one. On other profiles the box
        // is ignored.
        var exclusive = storage.ExclusiveIxvotixArea && StorageAdapters.UsesExclusiveArea(profile);
        // Deleting source files needs the exclusive area on every profile that supports one, even
        // where the profile would not require it otherwise.
        if (!exclusive && (StorageAdapters.NeedsExclusiveArea(profile, output)
            || (storage is SetupSource { DeleteSourceFiles: true } && StorageAdapters.UsesExclusiveArea(profile))))
        {
            return (null, "StorageFieldRequired", "StorageExclusiveArea");
        }

        var root = (storage.Path ?? "").Trim();
        if (root.Length == 0 && StorageAdapters.NeedsPath(profile, exclusive))
        {
            return (null, "StoragePathRequired", null);
        }
        // Any path over 1024 characters is refused. Local paths must be rooted. Other paths may
        // not contain a ".." segment, with backslashes counted as slashes, so "a\..\b" fails.
        if (root.Length > 1024 || (profile == StorageProfile.Local
                ? root.Length > 0 && !AbsolutePath().IsMatch(root)
                : root.Replace('\\', '/').Split('/').Contains("..")))
        {
            return (null, "StoragePathInvalid", null);
        }
        if (profile != StorageProfile.Local)
        {
            // Non-local roots keep only forward slashes and lose outer slashes: "\fotos\2020\"
            // becomes "fotos/2020".
            root = root.Replace('\\', '/').Trim('/');
        }

        Dictionary<string, object?> settings = new(StringComparer.Ordinal);
        Dictionary<string, object?> secret = new(StringComparer.Ordinal);
        foreach (var field in StorageAdapters.Visible(adapter, profile, storage.Settings))
        {
            var text = storage.Settings.GetValueOrDefault(field.Key)?.Trim();
            // An empty checkbox takes its default and an empty choice takes its example. Other
            // empty fields stay null and are either required or skipped.
            if (string.IsNullOrEmpty(text))
            {
                text = field.Kind switch
                {
                    StorageFieldKind.Checkbox => field.DefaultChecked ? "true" : "false",
                    StorageFieldKind.Choice => field.Example,
                    _ => null
                };
            }
            if (text is null)
            {
                if (field.Required)
                {
                    return (null, "StorageFieldRequired", field.Label);
                }
                continue;
            }
            if (text.Length > field.MaximumLength)
            {
                return (null, "StorageFieldTooLong", field.Label);
            }
            if (Value(field, text) is not { } value)
            {
                return (null, "StorageFieldInvalid", field.Label);
            }
            (field.IsSecret ? secret : settings)[field.Key] = value;
        }

        // These keys are written after the fields, so they replace any field with the same key.
        settings["Path"] = root;
        if (adapter.NativeProfile is not null)
        {
            settings["UseNative"] = storage.UseNative;
        }
        if (StorageAdapters.UsesExclusiveArea(profile))
        {
            settings["ExclusiveIxvotixArea"] = exclusive;
        }
        // Without a secret field the root gets no credential at all.
        if (secret.Count == 0)
        {
            return (new(adapter, settings, output ? "Output" : "Source", root), null, null);
        }
        // The "/rclone" suffix keeps rclone credentials apart from the adapter's own ones for the
        // same service.
        var credentialType = adapter.Service + (profile == StorageProfile.Rclone ? "/rclone" : "");
        // Roots reached with the same account share one stored credential.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new SortedDictionary<string, object?>(secret, StringComparer.Ordinal))));
        // The key is the type, a colon and 64 hex digits of SHA-256 over the secrets serialized
        // with ordinally sorted keys, so the order of entry does not change it.
        return (new(adapter, settings, output ? "Output" : "Source", root, credentialType, secret,
            credentialType + ":" + Convert.ToHexString(hash)), null, null);
    }

    /// <summary>The typed value of a field, or null when the text does not fit the field.</summary>
    private static object? Value(StorageField field, string text)
    {
        // The wrapping makes the pattern match the whole text, alternations included. Bare "a|b"
        // would also match "xb".
        if (field.Pattern is { } pattern && !Regex.IsMatch(text, "^(?:" + pattern + ")$"))
        {
            return null;
        }
        if (field.Json)
        {
            try
            {
                // Only a JSON object is accepted. Arrays, strings and numbers give null.
                return JsonNode.Parse(text) is JsonObject json ? json : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
        // Integers allow digits only, no sign, spaces or separators, and must lie between 1 and
        // the maximum, so "0" and "1,000" fail. Decimals take the invariant number format
        // ("1,234.5" is 1234.5), with no lower bound. URLs must be absolute http or https and are
        // kept as text.
        return field.Kind switch
        {
            StorageFieldKind.Checkbox => text switch { "true" => true, "false" => false, _ => null },
            StorageFieldKind.Choice => field.Choices?.Contains(text) == true ? text : null,
            StorageFieldKind.Integer => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                && number >= 1 && number <= (field.Maximum ?? int.MaxValue) ? number : null,
            StorageFieldKind.Decimal => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
                && (field.Maximum is not { } maximum || amount <= maximum) ? amount : null,
            StorageFieldKind.Url => Uri.TryCreate(text, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? text : null,
            _ => text
        };
    }

    /// <summary>A rooted path on Linux or Windows: /srv/fotos, C:\Fotos or \\server\share.</summary>
[GeneratedRegex(@"^(/|[A-Za-z]:[\\/]|\\\\)")] private static partial Regex AbsolutePath();
}
