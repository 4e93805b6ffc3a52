/*
 * Checks the text resources of the shared front end against the keys the code uses. Keys are
 * gathered by regular expression from literal Look calls in the shared project's .cs and .razor
 * files, from fixed activity states, and from codes the web project's compiled services return.
 * Each key must have German and English text, and no text may be empty. A second test switches
 * Appearance's language and reads, formats and misses keys.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Tests;

public class TextResourceTests
{
    /// <summary>
    /// Resources and scanned sources live in the shared project under the solution root.
    /// </summary>
    private static readonly string Shared = Path.Combine(Root(), "Ixvotix.Frontend.Shared");

    [Fact]
    public void EveryLiteralKeyHasGermanAndEnglishText()
    {
        var german = Texts("Strings.resx");
        var english = Texts("Strings.en.resx");
        var keys = Directory.EnumerateFiles(Shared, "*.*", SearchOption.AllDirectories)
            .Where(file => file.EndsWith(".cs") || file.EndsWith(".razor"))
            .SelectMany(file => LiteralKeys(File.ReadAllText(file)))
            .ToHashSet();
        // Activity states are shown by a built key, never as literals, so the scan cannot find
        // them.
        keys.UnionWith(new[] { "NEU", "STARTED", "RestartRequested", "CancelRequested", "Cancelled" }.Select(state => "Activity_" + state)); // request states the Activities list shows
        keys.UnionWith(ReturnedCodes().Select(code => code.Contains('_') ? code : "WorkspaceAction_" + code)); // a CertificateCheck_ code is shown as it is

        // A low count would mean the regular expression stopped matching, not that the keys are
        // complete.
        Assert.True(keys.Count > 800, $"only {keys.Count} keys found");
        // Sorted so a failure lists the missing keys in a stable order.
        Assert.Empty(keys.Where(key => !german.ContainsKey(key) || !english.ContainsKey(key)).Order());
        Assert.Empty(german.Concat(english).Where(x => x.Value.Length == 0).Select(x => x.Key));
    }

    [Fact]
    public void LanguageSwitchChangesTheText()
    {
        var look = new Appearance();
        // Before Apply, German text is shown.
        Assert.Equal("Anmelden", look["SignIn"]);
        look.Apply("beer", "en-GB");
        Assert.Equal("Sign in", look["SignIn"]);
        Assert.Equal("Welcome, Anna", look.Format("Welcome", "Anna"));
        // A missing key gives null rather than the key itself.
        Assert.Null(look.Text("NoSuchKey"));
    }

    // Literal keys of Look[...], Look.Text(...) and Look.Format(...), also in conditionals; not prefixes ("X" + code).
    private static IEnumerable<string> LiteralKeys(string source)
        => Regex.Matches(source, @"Look!?(?:\[([^\[\]]*)\]|\.(?:Text|Format)\(([^,)]*))")
            .SelectMany(call => Regex.Matches(call.Groups[1].Value + call.Groups[2].Value,
                @"(?<![$\w])""([^""]+)""(?!\s*\+)"))
            .Select(literal => literal.Groups[1].Value);

    // Codes the web app's compiled services return as new("Code") or new WorkspaceAction("Code"); the pages show WorkspaceAction_<Code>.
    private static IEnumerable<string> ReturnedCodes()
    {
        var web = Path.Combine(Root(), "Ixvotix.Frontend.Web");
        // Files the project file removes from compilation are left out, so their codes do not
        // count.
        var removed = XDocument.Load(Path.Combine(web, "Ixvotix.Frontend.Web.csproj")).Descendants("Compile")
            .Select(x => (string?)x.Attribute("Remove")).OfType<string>().Select(x => Path.GetFullPath(Path.Combine(web, x))).ToHashSet();
        // A code is taken only after return, ?, : or => followed by new("Code") or new
        // WorkspaceAction("Code").
        return Directory.EnumerateFiles(web, "*.cs", SearchOption.AllDirectories).Where(file => !removed.Contains(file))
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"(?:return|[?:]|=>)\s*new(?: WorkspaceAction)?\(""(\w+)""")
            .Select(match => match.Groups[1].Value));
    }

    /// <summary>
    /// Maps each data element's name to its value, using "" when a value is missing so the
    /// empty-text check catches it; a repeated name throws.
    /// </summary>
    internal static Dictionary<string, string> Texts(string file)
        => XDocument.Load(Path.Combine(Shared, "Resources", file)).Root!.Elements("data")
            .ToDictionary(x => (string)x.Attribute("name")!, x => (string?)x.Element("value") ?? "");

    internal static string Root()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Ixvotix.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
