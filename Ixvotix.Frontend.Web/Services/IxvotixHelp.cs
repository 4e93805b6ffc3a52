/*
 * Registers GET routes that serve the handbook pages and their images from resources embedded in
 * this assembly. Each entry in Pages yields a German route and an English one ending in /en. A
 * page's HTML is read and rewritten on its first request, then kept. The rewriting maps
 * repository-relative links for the root, the stylesheet, images and the other handbook pages onto
 * these routes, so pages reach each other through the same PagePath scheme the routes are mapped
 * with.
 */
namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Serves the technical handbook in German and English from embedded
/// resources; links, the stylesheet and image paths are rewritten to the
/// application's own routes.
/// </summary>
internal static class IxvotixHelp
{
    private const string ResourcePrefix = "Ixvotix.Help.";

    private static readonly (string File, string Route)[] Pages =
    [
        ("Handbook", "hilfe"),
        ("Installation", "hilfe/installation"),
        ("Hardware", "hilfe/hardware"),
        ("Adapters", "hilfe/speicheradapter")
    ];

    public static void MapIxvotixHelp(this WebApplication app)
    {
        foreach ((string file, string route) in Pages)
        {
            foreach (string language in new[] { "de", "en" })
            {
                // Deferred so startup reads no resources; a missing page throws on its first
                // request, and the text is reused for later requests.
                Lazy<string> page = new(() => ReadPage(file, language));
                app.MapGet(PagePath(route, language), () => Results.Content(page.Value, "text/html; charset=utf-8"));
            }
        }

        app.MapGet("/hilfe/bilder/{name}", static (string name) =>
        {
            // The name check limits lookups to flat .png or .svg names of ASCII letters, digits,
            // hyphens and dots, so no slash can reach into another folder.
            if (!IsImageName(name) || OpenResource("Images." + name) is not { } stream)
            {
                return Results.NotFound();
            }
            return Results.Stream(stream, name.EndsWith(".svg", StringComparison.Ordinal) ? "image/svg+xml" : "image/png");
        });
    }

    /// <summary>
    /// For example, route hilfe/hardware in English gives /hilfe/hardware/en, while German keeps
    /// the bare /hilfe/hardware.
    /// </summary>
    private static string PagePath(string route, string language) => "/" + route + (language == "en" ? "/en" : "");

    private static string ReadPage(string file, string language)
    {
        string resource = $"{file}.{language}.html";
        using Stream stream = OpenResource(resource) ?? throw new InvalidOperationException($"Missing help resource {resource}.");
        using StreamReader reader = new(stream);
        string html = reader.ReadToEnd()
            .Replace("href=\"../../README.md\"", "href=\"/\"", StringComparison.Ordinal)
            .Replace("href=\"../Ixvotix.Frontend/Ixvotix.Frontend.Web/wwwroot/help.css\"", "href=\"/help.css\"", StringComparison.Ordinal)
            .Replace("src=\"images/", "src=\"/hilfe/bilder/", StringComparison.Ordinal);

        foreach ((string targetFile, string targetRoute) in Pages)
        {
            foreach (string targetLanguage in new[] { "de", "en" })
            {
                // The closing quote is left out of the pattern, so a fragment such as #part stays
                // after the rewritten path.
                html = html.Replace(
                    $"href=\"{targetFile}.{targetLanguage}.html",
                    "href=\"" + PagePath(targetRoute, targetLanguage),
                    StringComparison.Ordinal);
            }
        }

        return html;
    }

    private static Stream? OpenResource(string name)
        => typeof(IxvotixHelp).Assembly.GetManifestResourceStream(ResourcePrefix + name);

    private static bool IsImageName(string name) =>
        (name.EndsWith(".png", StringComparison.Ordinal) || name.EndsWith(".svg", StringComparison.Ordinal))
        && name.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.');
}
