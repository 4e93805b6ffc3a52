using System.Text.RegularExpressions;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>One level of the mirrored output folder structure.</summary>
public sealed class FolderNode
{
    /// <summary>The literal folder name, without a trailing slash.</summary>
    public string Segment { get; init; } = "";

    /// <summary>Rules that can place something anywhere below this folder.</summary>
    public List<int> Rules { get; } = [];

    /// <summary>Nested subfolders in the order the rules introduce them.</summary>
    public List<FolderNode> Children { get; } = [];

    /// <summary>Files written directly into this folder, by rule and name mask.</summary>
    public List<(int Rule, string Name)> Files { get; } = [];
}

/// <summary>One part of a name mask: literal text or a placeholder such as ${date}.</summary>
public record MaskPiece(string Text, bool IsPlaceholder, string? Format = null);

/// <summary>
/// Arranges sorting rules into their output folder structure for the configuration preview,
/// so the modal can show where every mask ends up before any adapter is touched. Kept out of
/// the Blazor component so the splitting is unit-testable.
/// </summary>
public static partial class FolderTree
{
    /// <summary>Splits a mask into its folder levels and builds the shared tree.</summary>
    public static FolderNode Build(IReadOnlyList<RuleDraft> rules)
    {
        var root = new FolderNode();
        for (var index = 0; index < rules.Count; index++)
        {
            // Backslashes are turned into slashes so that Windows-style masks split into the same
            // levels as "/" masks.
            var mask = rules[index].PathMask.Trim().Replace('\\', '/');
            // An invalid mask has no tree shape yet; the save and test endpoints reject it.
            if (mask.Length == 0 || RuleFormat.Preview(mask) is null)
            {
                continue;
            }
            var segments = Split(mask);
            var node = root;
            // Every segment but the last is a folder level. The last segment is the file name
            // mask.
            foreach (var segment in segments.Take(segments.Count - 1))
            {
                // Folders are matched by exact, case-sensitive text. Rules that share a prefix
                // share nodes, but "Fotos" and "fotos" stay separate.
                var existing = node.Children.FirstOrDefault(child => child.Segment == segment);
                if (existing is null)
                {
                    existing = new FolderNode { Segment = segment };
                    node.Children.Add(existing);
                }
                if (!existing.Rules.Contains(index))
                {
                    existing.Rules.Add(index);
                }
                node = existing;
            }
            // A mask with a single segment lands in the root's own Files.
            node.Files.Add((index, segments[segments.Count - 1]));
        }
        return root;
    }

    /// <summary>Splits a mask on "/" outside ${...} placeholders, which may contain "/" inside
    /// strftime date formats.</summary>
    public static IReadOnlyList<string> Split(string mask)
    {
        var segments = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < mask.Length; i++)
        {
            // A "{" opens a placeholder only directly after "$", so plain braces leave the depth
            // unchanged. For example, "${date:%Y/%m}/x" splits into "${date:%Y/%m}" and "x".
            if (mask[i] == '{' && i > 0 && mask[i - 1] == '$')
            {
                depth++;
            }
            else if (mask[i] == '}' && depth > 0)
            {
                // The depth > 0 guard stops a stray "}" from driving the depth negative.
                depth--;
            }
            else if (mask[i] == '/' && depth == 0)
            {
                segments.Add(mask[start..i]);
                start = i + 1;
            }
        }
        segments.Add(mask[start..]);
        // Blank levels from "//", or from leading and trailing slashes, are dropped. For example,
        // "/a//b/" gives "a" and "b". Kept segments are not trimmed.
        return segments.Where(segment => segment.Trim().Length > 0).ToList();
    }

    /// <summary>Splits one folder level into literal text and ${placeholder} pieces, each with
    /// an optional format such as ${date:yyyy}.</summary>
    public static IReadOnlyList<MaskPiece> Pieces(string segment)
    {
        var pieces = new List<MaskPiece>();
        var position = 0;
        foreach (Match match in Placeholder().Matches(segment))
        {
            if (match.Index > position)
            {
                pieces.Add(new MaskPiece(segment[position..match.Index], false));
            }
            // The split is at the first colon only, so a format may itself contain colons.
            // "${date:HH:mm}" gives the name "date" and the format "HH:mm".
            var parts = match.Groups[1].Value.Split(':', 2);
            pieces.Add(new MaskPiece(parts[0], true, parts.Length == 2 ? parts[1] : null));
            position = match.Index + match.Length;
        }
        if (position < segment.Length)
        {
            pieces.Add(new MaskPiece(segment[position..], false));
        }
        return pieces;
    }

    /// <summary>
    /// A placeholder body may not contain braces, so nested braces are never matched as one piece.
    /// </summary>
    [GeneratedRegex(@"\$\{([^{}]+)\}")]
    private static partial Regex Placeholder();
}
