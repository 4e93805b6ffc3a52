/*
 * Renders a tenant-scoped media search page and runs its searches, selection actions and device
 * imports. A submitted form goes one of two ways. A standard or semantic search returns pages that
 * MoreAsync extends using the stored query. An AI search is refreshed by PollAsync through ShowAi
 * every 1.5 seconds until it stops running. Both paths fill the same results and matches fields,
 * which the list, gallery, timeline and map views render. One id set holds the selection and feeds
 * the checkboxes, the ZIP link, tagging and AI corrections. OnParametersSetAsync resets all of
 * this state on a tenant change, and the search, paging, AI and device paths check the tenant
 * again after each await before writing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

/// Search people, events, tags, dates, exact counts, video content and extracted text for media items; select,
/// show on a map, download or tag the result.
[Route("/media")]
public partial class MediaItems : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Local storage key for the result view preference. OnAfterRenderAsync reads it after every
    /// render, and SetViewAsync writes it when the user switches views.
    /// </summary>
    private const string ViewKey = "ixvotix.media.view";
    /// <summary>
    /// Current radio choice among Modes. When it is "Ai", the submit handler goes to StartAiAsync
    /// instead of the paged search. A tenant change resets it to "Standard".
    /// </summary>
    private string mode = "Standard";
    /// <summary>
    /// Rows the views actually render. Each search fills it with a copy of the page's matches,
    /// MoreAsync appends to it, and MarkWrongAsync removes rows from it. It can therefore differ
    /// from results.Matches.
    /// </summary>
    private List<MediaItemMatch> matches = [];
    /// <summary>
    /// Per-tenant flags and coverage loaded in OnParametersSetAsync. While it is null,
    /// ModeAvailable reports Semantic and Ai as unusable, so those radios stay disabled.
    /// </summary>
    private SearchAvailability? availability;
    /// <summary>
    /// Latest AI search status. While it is non-null, the progress panel is rendered and CanCorrect
    /// and SourceText consult it. A standard or semantic search clears it.
    /// </summary>
    private AiSearchStatus? ai;
    /// <summary>
    /// Checkbox value sent with the AI search request. It is bound two-way in the Ai branch of the
    /// form.
    /// </summary>
    private bool recheck;
    /// <summary>
    /// Token source of the single running poll loop. StopPolling runs before any new one is
    /// created, so at most one loop can be live at a time.
    /// </summary>
    private CancellationTokenSource? polling;
    /// <summary>
    /// Tags of the current tenant, loaded with the maximum page size. The selection tagging
    /// dropdown and the device photo tag checkboxes both use this list.
    /// </summary>
    private IReadOnlyList<TagItem> tags = [];
    /// <summary>
    /// Platform device photo service, resolved once from the service provider. When it is null, the
    /// device section is not rendered and EditPhotoAsync returns immediately.
    /// </summary>
    private IDevicePhotoTools? device;
    /// <summary>
    /// Page that produced the current matches: either a server page or the synthetic one ShowAi
    /// builds. Its Total, Limit, Mode and GpsEnabled values control the heading, the hints, the
    /// load-more button and the available views.
    /// </summary>
    private MediaItemSearchPage? results;
    /// <summary>
    /// Text bound to the search field. Edits only reach it through the change event, not while
    /// typing.
    /// </summary>
    private string query = "";
    /// <summary>
    /// Query of the last submitted search. MoreAsync pages with this value, so edits made in the
    /// field after a search do not change the continuation.
    /// </summary>
    private string lastQuery = "";
    /// <summary>
    /// Active presentation: "list", "gallery", "timeline" or "map". Any value not handled by the
    /// switch renders as the list table.
    /// </summary>
    private string view = "list";
    /// <summary>
    /// Tenant whose state was last loaded. Both start out null, so if the first parameter set has
    /// no tenant, OnParametersSetAsync returns early and nothing is reset or loaded until a tenant
    /// arrives.
    /// </summary>
    private long? loadedTenant;
    /// <summary>
    /// Id of the item shown in the detail dialog. A row, a tile, the map or a navigation parameter
    /// sets it, and the dialog's Closed callback clears it.
    /// </summary>
    private long? opened;
    /// <summary>
    /// Tag chosen in the selection bar. It is null while the placeholder option is chosen, and the
    /// tag button stays disabled in that state.
    /// </summary>
    private long? tagId;
    /// <summary>
    /// Ids of the selected items. The ZIP link, TagSelectionAsync and MarkWrongAsync read it.
    /// Toggle and SelectAll change it, and every new search clears it.
    /// </summary>
    private readonly HashSet<long> selected = [];
    /// <summary>
    /// Text key, not display text. It is passed through Look when rendered, for example
    /// "NoMediaItemMatches" or "Search_SemanticOff".
    /// </summary>
    private string? message;
    /// <summary>
    /// Key suffix returned by the device service. It is rendered as "DevicePhoto_" plus this value.
    /// </summary>
    private string? deviceResult;
    /// <summary>
    /// Already-localized text from tagging or an AI correction. It is rendered inside the selection
    /// bar, so it is only visible while some item is selected. Toggle and SelectAll clear it.
    /// </summary>
    private string? selectionNotice;
    /// <summary>
    /// True while a search, an AI start or a page load is awaiting. It disables the form controls
    /// and the load-more button, and the handlers use it as a reentry guard.
    /// </summary>
    private bool searching;
    /// <summary>
    /// True while tagging or a device import runs. It disables those buttons and blocks a second
    /// concurrent run.
    /// </summary>
    private bool working;
    /// <summary>
    /// User wish to attach the current GPS position to a device photo. EditPhotoAsync honours it
    /// only while the last result has GPS enabled.
    /// </summary>
    private bool attachGps;
    /// <summary>
    /// Set once MoreAsync has appended a page. It hides the limit hint, because the loaded count no
    /// longer matches the first page's limit.
    /// </summary>
    private bool moreLoaded;
    /// <summary>
    /// Edit right reported with the tag list. It gates the tagging controls and AI corrections.
    /// </summary>
    private bool canEdit;
    /// <summary>
    /// Tag names, not ids, chosen for the next device photo. EditPhotoAsync filters them against a
    /// freshly loaded tag list.
    /// </summary>
    private readonly HashSet<string> photoTags = [];

    /// <summary>
    /// Each name is a suffix for two text keys, "SearchExample_" and "SearchExplain_", which form
    /// one example row in the guide. The same suffixes supply the placeholder in the search field.
    /// </summary>
    private static readonly string[] Examples =
    [
        "Combined", "Dates", "Person", "Tags", "Count", "Area", "Features", "Problems", "Video",
    ];

    /// Search modes the user can choose from.
    private static readonly string[] Modes = ["Standard", "Semantic", "Ai"];

    /// <summary>
    /// Captured by the map view's div during rendering. It only refers to a live element after a
    /// render that drew the map view.
    /// </summary>
    private ElementReference mapElement;
    /// <summary>
    /// Map JavaScript module, imported lazily on first use. It is released in DisposeAsync.
    /// </summary>
    private IJSObjectReference? mapModule;
    /// <summary>
    /// Reference handed to the map script so it can call OpenMediaItem. It is created once and
    /// released last in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<MediaItems>? self;
    /// <summary>
    /// Asks OnAfterRenderAsync to draw the map. It is set after a search, a page load or a view
    /// switch, whenever the view is "map".
    /// </summary>
    private bool mapPending;

    /// Texts, culture and formatting of the chrome.
    [CascadingParameter] private Appearance Look { get; set; } = default!;

    /// Tenant selected in the chrome.
    [CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }

    /// Browser storage used for the persisted result style.
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// Service provider that can offer platform device-photo services.
    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// Backend client.
    [Inject] private IIxvotixClient Client { get; set; } = default!;

    /// Absolute address for the selected-media-item ZIP.
    private string ZipAddress => FormattableString.Invariant(
        $"media/zip/{Tenant}?ids={string.Join(",", selected.Take(50))}");

    /// <summary>
    /// Builds the page by hand. The sequence numbers are fixed literals so that Blazor's diff can
    /// match frames between renders. Branches reuse distinct numbers instead of computed ones, and
    /// changing them carelessly makes the diff rebuild or mismatch elements. Without a tenant, only
    /// the heading and a notice render. With one, the page shows the guide, the form with its
    /// mode-specific hints and AI progress, the message, the results section, the detail dialog and
    /// the device section, in that order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Look["MediaItemSearch"]);
            title.AddMarkupContent(3, " · Ixvotix");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "workspace-page");
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "workspace-heading");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "eyebrow");
        builder.AddContent(11, Look["WorkspaceMenu"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "h1");
        builder.AddContent(14, Look["MediaItemSearch"]);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n        ");
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "muted");
        builder.AddContent(18, Look["MediaItemSearchIntro"]);
        builder.CloseElement();
        builder.CloseElement();
        // A null tenant shows only the notice. All search, result and device markup lives in the
        // else branch, so no tenant-specific data can render without a tenant.
        if (Tenant is not { } tenant)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "panel section-empty");
            builder.AddContent(21, Look["NoTenant"]);
            builder.CloseElement();
        }
        else
        {
            // Examples of the query language.
            builder.OpenElement(22, "section");
            builder.AddAttribute(23, "class", "panel workspace-panel search-guide");
            builder.OpenElement(24, "h2");
            builder.AddContent(25, Look["SearchGuide"]);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n            ");
            builder.OpenElement(27, "p");
            builder.AddContent(28, Look["SearchGuideIntro"]);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n            ");
            builder.OpenElement(30, "dl");
            builder.AddAttribute(31, "class", "search-examples");
            foreach (var example in Examples)
            {
                builder.OpenElement(32, "div");
                builder.OpenElement(33, "dt");
                builder.OpenElement(34, "code");
                builder.AddContent(35, Look["SearchExample_" + example]);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(36, "dd");
                builder.AddContent(37, Look["SearchExplain_" + example]);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n        ");

            // Search form.
            builder.OpenElement(39, "form");
            builder.AddAttribute(40, "class", "panel workspace-panel");
            // Submitting by button or Enter runs SearchAsync. The preventDefault on the next line
            // stops the browser from posting the form and reloading the page.
            builder.AddAttribute(41, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SearchAsync));
            builder.AddEventPreventDefaultAttribute(42, "onsubmit", true);
            builder.OpenElement(43, "fieldset");
            builder.AddAttribute(44, "class", "search-modes");
            builder.AddAttribute(45, "aria-label", Look["SearchMode"]);
            foreach (var option in Modes)
            {
                builder.OpenElement(46, "label");
                // A null title is omitted by Blazor, so only unavailable modes carry an
                // explanatory tooltip. Its key is "SearchModeUnavailable_" plus the mode name.
                builder.AddAttribute(47, "title", ModeAvailable(option) ? null : Look["SearchModeUnavailable_" + option]);
                builder.OpenElement(48, "input");
                builder.AddAttribute(49, "type", "radio");
                builder.AddAttribute(50, "name", "search-mode");
                builder.AddAttribute(51, "value", option);
                builder.AddAttribute(52, "checked", mode == option);
                // Unavailable modes cannot be picked, and no mode can change while a search is in
                // flight. This keeps mode stable during SearchAsync.
                builder.AddAttribute(53, "disabled", !ModeAvailable(option) || searching);
                builder.AddAttribute(54, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetMode(option)));
                builder.CloseElement();
                builder.AddContent(55, " ");
                builder.AddContent(56, Look["SearchMode_" + option]);
                builder.CloseElement();
            }

            builder.CloseElement();
            // Semantic mode adds a warning, an explanation and, when coverage is known, a count
            // line. With 800 of 1000 items vectorised, the line shows 800 and 1,000 in the
            // culture's N0 format. Because 800 is less than 1000, it also appends the analyze
            // sentence if CanAnalyze is set, and the ask sentence otherwise.
            if (mode == "Semantic")
            {
                builder.OpenElement(57, "p");
                builder.AddAttribute(58, "class", "notice warning-notice danger-notice");
                builder.AddAttribute(59, "role", "note");
                builder.OpenComponent<Glyph>(60);
                builder.AddComponentParameter(61, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(62, " ");
                builder.AddContent(63, Look["SemanticWarning"]);
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n                ");
                builder.OpenElement(65, "p");
                builder.AddAttribute(66, "class", "muted search-explain");
                builder.AddContent(67, Look["SemanticExplain"]);
                builder.CloseElement();
                if (availability?.Coverage is { } coverage)
                {
                    builder.OpenElement(68, "p");
                    builder.AddAttribute(69, "class", "field-hint");
                    builder.AddContent(70, Look.Format("SemanticCoverage",
                        coverage.WithVector.ToString("N0", Look.Culture),
                        coverage.MediaItems.ToString("N0", Look.Culture)));
                    if (coverage.WithVector < coverage.MediaItems)
                    {
                        builder.AddContent(71,
                            Look[availability!.CanAnalyze ? "SemanticCoverageAnalyze" : "SemanticCoverageAsk"]);
                    }

                    builder.CloseElement();
                }
            }
            else if (mode == "Ai")
            {
                builder.OpenElement(72, "p");
                builder.AddAttribute(73, "class", "muted search-explain");
                builder.AddContent(74, Look["AiSearchExplain"]);
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n                ");
                builder.OpenElement(76, "label");
                builder.AddAttribute(77, "class", "storage-toggle");
                builder.OpenElement(78, "input");
                builder.AddAttribute(79, "type", "checkbox");
                builder.AddAttribute(80, "disabled", searching);
                // Standard manual binding for a checkbox: the formatted value, a binder that
                // writes recheck, and SetUpdatesAttributeName. The last call tells the diff that
                // the browser itself changes "checked".
                builder.AddAttribute(81, "checked", BindConverter.FormatValue(recheck));
                builder.AddAttribute(82, "onchange",
                    EventCallback.Factory.CreateBinder(this, (bool value) => recheck = value, recheck));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(83, " ");
                builder.AddContent(84, Look["AiRecheck"]);
                builder.CloseElement();
            }

            builder.OpenElement(85, "label");
            builder.AddAttribute(86, "class", "field");
            builder.AddAttribute(87, "for", "picture-query");
            // The label asks for a query in Standard mode and for a question in the other modes.
            // The placeholder below follows the same split using the Examples keys.
            builder.AddContent(88, Look[mode == "Standard" ? "SearchQuery" : "SearchQuestion"]);
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n            ");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "picture-query");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "id", "picture-query");
            builder.AddAttribute(94, "type", "search");
            // The 1000-character limit matches the upper bound TryQuery accepts for a query handed
            // over by navigation.
            builder.AddAttribute(95, "maxlength", "1000");
            builder.AddAttribute(96, "placeholder",
                Look[mode == "Standard" ? "SearchExample_Combined" : "SearchExample_" + mode]);
            builder.AddAttribute(97, "value", BindConverter.FormatValue(query));
            builder.AddAttribute(98, "onchange",
                EventCallback.Factory.CreateBinder(this, (string value) => query = value, query));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n                ");
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "type", "submit");
            builder.AddAttribute(102, "class", "primary-button");
            builder.AddAttribute(103, "disabled", searching);
            builder.OpenComponent<Glyph>(104);
            builder.AddComponentParameter(105, "Name", "search");
            builder.CloseComponent();
            builder.AddContent(106, " ");
            builder.AddContent(107, Look["SearchButton"]);
            builder.CloseElement();
            builder.CloseElement();
            // The AI panel appears whenever an AI status exists, whether it is running, failed or
            // finished. It is an aria-live region, so progress updates from PollAsync are
            // announced.
            if (ai is { } status)
            {
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "ai-progress");
                builder.AddAttribute(110, "role", "status");
                builder.AddAttribute(111, "aria-live", "polite");
                if (status.Running)
                {
                    builder.OpenElement(112, "span");
                    builder.AddContent(113, Look["AiState_" + status.State]);
                    builder.CloseElement();
                    builder.AddMarkupContent(114, "\n                        ");
                    builder.OpenElement(115, "progress");
                    // The max is at least 1, so a status with zero candidates still renders a
                    // valid progress bar, with max 1 and value 0, instead of a max of 0.
                    builder.AddAttribute(116, "max", Math.Max(1, status.Candidates));
                    builder.AddAttribute(117, "value", status.Checked);
                    builder.CloseElement();
                    builder.AddMarkupContent(118, "\n                        ");
                    builder.OpenElement(119, "span");
                    builder.AddContent(120, Look.Format("AiProgress", status.Checked, status.Candidates, status.Matches.Count));
                    builder.CloseElement();
                    builder.AddMarkupContent(121, "\n                        ");
                    builder.OpenElement(122, "button");
                    builder.AddAttribute(123, "type", "button");
                    builder.AddAttribute(124, "class", "secondary-button");
                    builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAiAsync));
                    builder.OpenComponent<Glyph>(126);
                    builder.AddComponentParameter(127, "Name", "stop");
                    builder.CloseComponent();
                    builder.AddContent(128, " ");
                    builder.AddContent(129, Look["AiCancel"]);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(130, "span");
                    // A finished status picks its text by state, such as "AiFinished_" plus
                    // "Completed". The checked, candidate and match counts are offered to that
                    // format.
                    builder.AddContent(131, Look.Format("AiFinished_" + status.State,
                        status.Checked, status.Candidates, status.Matches.Count));
                    builder.CloseElement();
                }

                builder.CloseElement();
                if (status.Description is { Length: > 0 } description)
                {
                    builder.OpenElement(132, "p");
                    builder.AddAttribute(133, "class", "field-hint");
                    builder.AddContent(134, Look.Format("AiUnderstood", description));
                    builder.CloseElement();
                }

                // The knowledge line appears only when the AI used at least one known, derived or
                // looked-up fact. For example, 0, 0 and 0 hides it, while 2, 0 and 5 shows it.
                if (status.Known + status.Derived + status.Looked > 0)
                {
                    builder.OpenElement(135, "p");
                    builder.AddAttribute(136, "class", "field-hint");
                    builder.AddContent(137, Look.Format("AiKnowledgeUsed", status.Known, status.Derived, status.Looked));
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            if (message != null)
            {
                builder.OpenElement(138, "p");
                builder.AddAttribute(139, "class", "panel section-empty");
                builder.AddAttribute(140, "role", "status");
                // message holds a key, so the text is looked up here. Changing it to raw text
                // would render the key lookup result instead.
                builder.AddContent(141, Look[message]);
                builder.CloseElement();
            }

            // Result list in the chosen presentation.
            if (results is { } page && matches.Count > 0)
            {
                // These flags are computed once per render. They decide whether the table gets
                // thumbnail and reason columns at all, so rows without values still keep the
                // column layout.
                var thumbnails = matches.Any(x => x.Thumbnail != null);
                var reasons = matches.Any(x => x.Reason != null);
                builder.OpenElement(142, "section");
                builder.AddAttribute(143, "class", "panel workspace-panel");
                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "results-heading");
                builder.OpenElement(146, "h2");
                builder.AddContent(147, Look[page.Mode == "Semantic" ? "SemanticResults" : "SearchResults"]);
                builder.AddMarkupContent(148, " · ");
                // If the server total fits within the loaded rows, only the count shows. Otherwise
                // both appear; with 100 loaded of 500, SearchResultsOf is formatted with 100 and
                // 500.
                builder.AddContent(149, page.Total <= matches.Count
                    ? matches.Count.ToString(Look.Culture)
                    : Look.Format("SearchResultsOf", matches.Count, page.Total));
                builder.CloseElement();
                builder.AddMarkupContent(150, "\n                    ");
                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "view-switch");
                builder.AddAttribute(153, "role", "group");
                builder.AddAttribute(154, "aria-label", Look["ResultView"]);
                // The view buttons come from Views, so the map button exists only for GPS-enabled
                // results. If view is "map" and a result without GPS arrives, the switch still
                // renders the map branch.
                foreach (var option in Views(page))
                {
                    builder.OpenElement(155, "button");
                    builder.AddAttribute(156, "type", "button");
                    builder.AddAttribute(157, "class", "secondary-button");
                    // aria-pressed needs the literal strings "true" or "false". Boolean.ToString
                    // gives "True", hence the lowercasing.
                    builder.AddAttribute(158, "aria-pressed", (view == option).ToString().ToLowerInvariant());
                    builder.AddAttribute(159, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewAsync(option)));
                    builder.OpenComponent<Glyph>(160);
                    builder.AddComponentParameter(161, "Name", ViewGlyph(option));
                    builder.CloseComponent();
                    builder.AddContent(162, " ");
                    builder.AddContent(163, Look["ResultView_" + option]);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                // The selection bar, its tag and download actions and the selection notice exist
                // only while at least one item is selected.
                if (selected.Count > 0)
                {
                    builder.OpenElement(164, "div");
                    builder.AddAttribute(165, "class", "selection-bar");
                    builder.AddAttribute(166, "role", "toolbar");
                    builder.AddAttribute(167, "aria-label", Look["Selection"]);
                    builder.OpenElement(168, "strong");
                    builder.AddContent(169, Look.Format("SelectedCount", selected.Count));
                    builder.CloseElement();
                    if (canEdit && tags.Count > 0)
                    {
                        builder.OpenElement(170, "select");
                        builder.AddAttribute(171, "aria-label", Look["MediaItemTags"]);
                        // The nullable long binding converts the placeholder option's empty value
                        // to null and any other option to its tag id.
                        builder.AddAttribute(172, "value", BindConverter.FormatValue(tagId));
                        builder.AddAttribute(173, "onchange",
                            EventCallback.Factory.CreateBinder(this, (long? value) => tagId = value, tagId));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(174, "option");
                        // A valueless attribute gives the placeholder option an empty value, which
                        // the binder maps back to a null tagId.
                        builder.AddAttribute(175, "value");
                        builder.AddContent(176, Look["ChooseTag"]);
                        builder.CloseElement();
                        foreach (var tag in tags)
                        {
                            builder.OpenElement(177, "option");
                            builder.AddAttribute(178, "value", tag.Id);
                            builder.AddContent(179, tag.Name);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.AddMarkupContent(180, "\n                            ");
                        builder.OpenElement(181, "button");
                        builder.AddAttribute(182, "type", "button");
                        builder.AddAttribute(183, "class", "secondary-button");
                        builder.AddAttribute(184, "disabled", tagId is null || working);
                        builder.AddAttribute(185, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, TagSelectionAsync));
                        builder.OpenComponent<Glyph>(186);
                        builder.AddComponentParameter(187, "Name", "tag");
                        builder.CloseComponent();
                        builder.AddContent(188, " ");
                        builder.AddContent(189, Look["TagSelection"]);
                        builder.CloseElement();
                    }

                    // The ZIP download link is hidden on mobile clients. Its address comes from
                    // ZipAddress, which carries at most the first 50 ids the selection set yields.
                    if (!Client.IsMobile)
                    {
                        builder.OpenElement(190, "a");
                        builder.AddAttribute(191, "class", "secondary-button");
                        builder.AddAttribute(192, "href", ZipAddress);
                        builder.AddAttribute(193, "download");
                        // The link is excluded from Blazor's enhanced navigation, so the browser
                        // fetches the ZIP as a download and does not try to load it as a page.
                        builder.AddAttribute(194, "data-enhance-nav", "false");
                        builder.OpenComponent<Glyph>(195);
                        builder.AddComponentParameter(196, "Name", "down");
                        builder.CloseComponent();
                        builder.AddContent(197, " ");
                        builder.AddContent(198, Look["DownloadSelection"]);
                        builder.CloseElement();
                    }

                    builder.OpenElement(199, "button");
                    builder.AddAttribute(200, "type", "button");
                    builder.AddAttribute(201, "class", "secondary-button");
                    builder.AddAttribute(202, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => selected.Clear()));
                    builder.AddContent(203, Look["ClearSelection"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    if (selectionNotice != null)
                    {
                        builder.OpenElement(204, "p");
                        builder.AddAttribute(205, "class", "notice");
                        builder.AddAttribute(206, "role", "status");
                        builder.AddContent(207, selectionNotice);
                        builder.CloseElement();
                    }
                }

                // AI results offer a select-all action that adds every current match id. With edit
                // rights and tags, a hint points to tagging the selection.
                if (page.Mode == "Ai" && matches.Count > 0)
                {
                    builder.OpenElement(208, "div");
                    builder.AddAttribute(209, "class", "dashboard-actions");
                    builder.OpenElement(210, "button");
                    builder.AddAttribute(211, "type", "button");
                    builder.AddAttribute(212, "class", "secondary-button");
                    builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAll));
                    builder.OpenComponent<Glyph>(214);
                    builder.AddComponentParameter(215, "Name", "check");
                    builder.CloseComponent();
                    builder.AddContent(216, " ");
                    builder.AddContent(217, Look["SelectAllMatches"]);
                    builder.CloseElement();
                    if (canEdit && tags.Count > 0)
                    {
                        builder.OpenElement(218, "span");
                        builder.AddAttribute(219, "class", "field-hint");
                        builder.AddContent(220, Look["AiTagHint"]);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                // The limit hint shows only when the server holds more matches, the page reported
                // a positive limit and no further page has been loaded yet. Synthetic AI pages
                // have a limit of 0, so they never show it. Its third value is capped: a total of
                // 350 gives 200, a total of 120 gives 120.
                if (page.Total > matches.Count && page.Limit > 0 && !moreLoaded)
                {
                    builder.OpenElement(221, "p");
                    builder.AddAttribute(222, "class", "notice");
                    builder.AddAttribute(223, "role", "status");
                    builder.AddContent(224, Look.Format(page.Mode == "Semantic" ? "SemanticLimitHint" : "SearchLimitHint",
                        matches.Count, page.Total, Math.Min(200, page.Total)));
                    builder.CloseElement();
                }

                // Gallery and timeline tiles use thumbnails as their picture. When no match has
                // one, a note explains the placeholder icons.
                if ((view == "gallery" || view == "timeline") && !thumbnails)
                {
                    builder.OpenElement(225, "p");
                    builder.AddAttribute(226, "class", "muted");
                    builder.AddContent(227, Look["GalleryWithoutPreviews"]);
                    builder.CloseElement();
                }

                switch (view)
                {
                    case "gallery":
                        builder.OpenElement(228, "ul");
                        builder.AddAttribute(229, "class", "picture-gallery");
                        foreach (var match in matches)
                        {
                            builder.AddContent(230, Tile(match));
                        }

                        builder.CloseElement();
                        break;
                    case "timeline":
                        // Matches are grouped by the first day of their month, newest month first.
                        // Items dated the 14th and the 2nd of the same month share one group, and
                        // within a group the original match order is kept.
                        foreach (var month in matches
                                     .GroupBy(x => new DateTime(x.Date.Year, x.Date.Month, 1))
                                     .OrderByDescending(x => x.Key))
                        {
                            builder.OpenElement(231, "h3");
                            builder.AddAttribute(232, "class", "timeline-heading");
                            builder.AddContent(233, month.Key.ToString("MMMM yyyy", Look.Culture));
                            builder.AddContent(234, " ");
                            builder.OpenElement(235, "small");
                            builder.AddAttribute(236, "class", "muted");
                            builder.AddMarkupContent(237, "· ");
                            builder.AddContent(238, month.Count());
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(239, "\n                            ");
                            builder.OpenElement(240, "ul");
                            builder.AddAttribute(241, "class", "picture-gallery timeline-strip");
                            foreach (var match in month)
                            {
                                builder.AddContent(242, Tile(match));
                            }

                            builder.CloseElement();
                        }

                        break;
                    case "map":
                        builder.OpenElement(243, "div");
                        builder.AddAttribute(244, "class", "picture-map");
                        // The capture stores the div's reference in mapElement. ShowMapAsync can
                        // only use it after this render completes, which is why drawing happens in
                        // OnAfterRenderAsync.
                        builder.AddElementReferenceCapture(245, value => mapElement = value);
                        builder.CloseElement();
                        builder.AddMarkupContent(246, "\n                        ");
                        builder.OpenElement(247, "p");
                        builder.AddAttribute(248, "class", "field-hint");
                        builder.AddContent(249, Look.Format("MapHint",
                            matches.Count(x => x.Latitude is not null && x.Longitude is not null), matches.Count));
                        builder.CloseElement();
                        break;
                    default:
                        builder.OpenElement(250, "div");
                        builder.AddAttribute(251, "class", "workspace-table-scroll");
                        builder.OpenElement(252, "table");
                        builder.AddAttribute(253, "class", "workspace-table");
                        builder.OpenElement(254, "thead");
                        builder.OpenElement(255, "tr");
                        builder.OpenElement(256, "th");
                        builder.AddAttribute(257, "scope", "col");
                        builder.OpenElement(258, "span");
                        builder.AddAttribute(259, "class", "sr-only");
                        builder.AddContent(260, Look["Selection"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        if (thumbnails)
                        {
                            builder.OpenElement(261, "th");
                            builder.AddAttribute(262, "scope", "col");
                            builder.OpenElement(263, "span");
                            builder.AddAttribute(264, "class", "sr-only");
                            builder.AddContent(265, Look["Thumbnails"]);
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.OpenElement(266, "th");
                        builder.AddAttribute(267, "scope", "col");
                        builder.AddContent(268, Look["MediaItemName"]);
                        builder.CloseElement();
                        builder.OpenElement(269, "th");
                        builder.AddAttribute(270, "scope", "col");
                        builder.AddContent(271, Look["MediaItemDate"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(272, "\n                                    ");
                        builder.OpenElement(273, "th");
                        builder.AddAttribute(274, "scope", "col");
                        builder.AddContent(275, Look["MediaItemEvent"]);
                        builder.CloseElement();
                        builder.OpenElement(276, "th");
                        builder.AddAttribute(277, "scope", "col");
                        builder.AddContent(278, Look["MediaItemTags"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(279, "\n                                    ");
                        builder.OpenElement(280, "th");
                        builder.AddAttribute(281, "scope", "col");
                        builder.AddContent(282, Look["MediaItemPeople"]);
                        builder.CloseElement();
                        if (reasons)
                        {
                            builder.OpenElement(283, "th");
                            builder.AddAttribute(284, "scope", "col");
                            builder.AddContent(285, Look["MatchReason"]);
                            builder.CloseElement();
                        }

                        if (page.GpsEnabled)
                        {
                            builder.OpenElement(286, "th");
                            builder.AddAttribute(287, "scope", "col");
                            builder.AddContent(288, Look["MediaItemLocation"]);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(289, "\n                                ");
                        builder.OpenElement(290, "tbody");
                        foreach (var row in matches)
                        {
                            builder.OpenElement(291, "tr");
                            // Keying rows by item id keeps each row's checkbox and button tied to
                            // the same item when rows are removed or appended.
                            builder.SetKey(row.Id);
                            builder.OpenElement(292, "td");
                            builder.OpenElement(293, "input");
                            builder.AddAttribute(294, "type", "checkbox");
                            // The checkbox reflects the selection set on every render. Its change
                            // event only flips membership through Toggle and ignores the event
                            // value.
                            builder.AddAttribute(295, "checked", selected.Contains(row.Id));
                            builder.AddAttribute(296, "aria-label", Look.Format("SelectMediaItem", row.Name));
                            builder.AddAttribute(297, "onchange",
                                EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(row.Id)));
                            builder.CloseElement();
                            builder.CloseElement();
                            if (thumbnails)
                            {
                                builder.OpenElement(298, "td");
                                builder.AddAttribute(299, "class", "list-thumb");
                                if (row.Thumbnail is { } thumbnail)
                                {
                                    builder.OpenElement(300, "img");
                                    builder.AddAttribute(301, "src", thumbnail);
                                    // An empty alt marks the thumbnail as decorative, because the
                                    // row header already names the item.
                                    builder.AddAttribute(302, "alt");
                                    builder.AddAttribute(303, "loading", "lazy");
                                    builder.CloseElement();
                                }

                                builder.CloseElement();
                            }

                            builder.OpenElement(304, "th");
                            builder.AddAttribute(305, "scope", "row");
                            builder.OpenElement(306, "button");
                            builder.AddAttribute(307, "type", "button");
                            builder.AddAttribute(308, "class", "link-button");
                            builder.AddAttribute(309, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => opened = row.Id));
                            builder.AddAttribute(310, "title", Look["ShowMediaItemDetails"]);
                            builder.AddContent(311, row.Name);
                            builder.CloseElement();
                            builder.AddContent(312, " ");
                            builder.OpenElement(313, "small");
                            builder.AddContent(314, "#");
                            builder.AddContent(315, row.Id);
                            builder.CloseElement();
                            if (row.MediaType == "Video")
                            {
                                builder.OpenElement(316, "span");
                                builder.AddAttribute(317, "class", "chip video-badge");
                                builder.AddMarkupContent(318, "▶ ");
                                // Videos get a badge with their length, plus the found position
                                // when the match lies inside the video.
                                builder.AddContent(319, VideoLength(row));
                                builder.CloseElement();
                            }

                            if (!string.IsNullOrEmpty(row.Path))
                            {
                                builder.OpenElement(320, "small");
                                builder.AddAttribute(321, "class", "picture-path");
                                builder.AddContent(322, row.Path);
                                builder.CloseElement();
                            }

                            builder.CloseElement();
                            builder.AddMarkupContent(323, "\n                                        ");
                            builder.OpenElement(324, "td");
                            builder.AddContent(325, row.Date.ToString("d", Look.Culture));
                            builder.CloseElement();
                            builder.AddMarkupContent(326, "\n                                        ");
                            builder.OpenElement(327, "td");
                            builder.AddContent(328, row.Event ?? "–");
                            builder.CloseElement();
                            builder.AddMarkupContent(329, "\n                                        ");
                            builder.OpenElement(330, "td");
                            builder.AddContent(331, string.Join(", ", row.Tags));
                            builder.CloseElement();
                            builder.AddMarkupContent(332, "\n                                        ");
                            builder.OpenElement(333, "td");
                            builder.AddContent(334, string.Join(", ", row.People));
                            builder.CloseElement();
                            if (reasons)
                            {
                                builder.OpenElement(335, "td");
                                builder.AddAttribute(336, "class", "reason-cell");
                                // Rows without a source show their raw reason. Rows with one show
                                // ReasonText and, below it, the source line from SourceText.
                                builder.AddContent(337, row.Source == null ? row.Reason : ReasonText(row));
                                if (row.Source != null)
                                {
                                    builder.AddMarkupContent(338, "<br>");
                                    builder.OpenElement(339, "small");
                                    builder.AddAttribute(340, "class", "muted");
                                    builder.AddContent(341, SourceText(row));
                                    builder.CloseElement();
                                }

                                // The correction link is only offered when CanCorrect holds, which
                                // needs edit rights, a finding id on the AI status and a non-user
                                // source.
                                if (CanCorrect(row))
                                {
                                    builder.AddMarkupContent(342, "<br>");
                                    builder.OpenElement(343, "button");
                                    builder.AddAttribute(344, "type", "button");
                                    builder.AddAttribute(345, "class", "link-button");
                                    builder.AddAttribute(346, "onclick",
                                        EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkWrongAsync(row)));
                                    builder.AddContent(347, Look["AiMarkWrong"]);
                                    builder.CloseElement();
                                }

                                builder.CloseElement();
                            }

                            if (page.GpsEnabled)
                            {
                                builder.OpenElement(348, "td");
                                // Coordinates show with five decimals each, as latitude /
                                // longitude. A dash appears when either value is missing.
                                builder.AddContent(349, row.Latitude is { } latitude && row.Longitude is { } longitude
                                    ? $"{latitude:0.00000} / {longitude:0.00000}"
                                    : "–");
                                builder.CloseElement();
                            }

                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        break;
                }

                if (page.Total > matches.Count && page.Mode != "Ai")
                {
                    builder.OpenElement(350, "div");
                    builder.AddAttribute(351, "class", "load-more");
                    builder.OpenElement(352, "button");
                    builder.AddAttribute(353, "type", "button");
                    builder.AddAttribute(354, "class", "secondary-button");
                    builder.AddAttribute(355, "disabled", searching);
                    builder.AddAttribute(356, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MoreAsync));
                    builder.OpenComponent<Glyph>(357);
                    builder.AddComponentParameter(358, "Name", "down");
                    builder.CloseComponent();
                    builder.AddContent(359, " ");
                    builder.AddContent(360, Look["LoadMoreMatches"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Detail viewer for the opened media item.
            if (opened is { } pictureId)
            {
                // The dialog receives the whole id list of the current matches so it can step
                // through them. Closed clears opened, and the start position is the matched video
                // position of the opened item, or null.
                builder.OpenComponent<MediaItemDetailsDialog>(361);
                builder.AddComponentParameter(362, "Tenant", tenant);
                builder.AddComponentParameter(363, "MediaItemId", pictureId);
                builder.AddComponentParameter(364, "MediaItemIds", (IReadOnlyList<long>)matches.Select(x => x.Id).ToList());
                builder.AddComponentParameter(365, "Closed", EventCallback.Factory.Create(this, () => opened = null));
                // FirstOrDefault yields null when the opened id is not among the matches, for
                // example an id handed over by navigation. The dialog then gets no start position.
                builder.AddComponentParameter(366, "StartPosition", matches.FirstOrDefault(x => x.Id == pictureId)?.Position);
                builder.CloseComponent();
            }

            // Device photos, only where the platform offers them.
            if (device != null)
            {
                builder.OpenElement(367, "section");
                builder.AddAttribute(368, "class", "panel workspace-panel");
                builder.OpenElement(369, "h2");
                builder.AddContent(370, Look["DevicePhotos"]);
                builder.CloseElement();
                builder.AddMarkupContent(371, "\n                ");
                builder.OpenElement(372, "p");
                builder.AddAttribute(373, "class", "muted");
                builder.AddContent(374, Look["DevicePhotoIntro"]);
                builder.CloseElement();
                if (tags.Count > 0)
                {
                    builder.OpenElement(375, "fieldset");
                    builder.AddAttribute(376, "class", "location-editor provider-options");
                    builder.OpenElement(377, "legend");
                    builder.AddContent(378, Look["MediaItemTags"]);
                    builder.CloseElement();
                    foreach (var tag in tags)
                    {
                        builder.OpenElement(379, "label");
                        builder.AddAttribute(380, "class", "storage-toggle");
                        builder.SetKey(tag.Id);
                        builder.OpenElement(381, "input");
                        builder.AddAttribute(382, "type", "checkbox");
                        builder.AddAttribute(383, "disabled", working);
                        // Tag checkboxes track names in photoTags. Keying the labels by tag id
                        // keeps each checkbox bound to its tag when the list changes.
                        builder.AddAttribute(384, "checked", photoTags.Contains(tag.Name));
                        builder.AddAttribute(385, "onchange",
                            EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleTag(tag.Name)));
                        builder.CloseElement();
                        builder.AddContent(386, " ");
                        builder.AddContent(387, tag.Name);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                // The GPS toggle appears only when the last result reports GPS enabled.
                // EditPhotoAsync checks the same flag again before using attachGps.
                if (results?.GpsEnabled == true)
                {
                    builder.OpenElement(388, "label");
                    builder.AddAttribute(389, "class", "storage-toggle");
                    builder.OpenElement(390, "input");
                    builder.AddAttribute(391, "type", "checkbox");
                    builder.AddAttribute(392, "disabled", working);
                    builder.AddAttribute(393, "checked", BindConverter.FormatValue(attachGps));
                    builder.AddAttribute(394, "onchange",
                        EventCallback.Factory.CreateBinder(this, (bool value) => attachGps = value, attachGps));
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddContent(395, " ");
                    builder.AddContent(396, Look["AttachCurrentGps"]);
                    builder.CloseElement();
                }

                builder.OpenElement(397, "div");
                builder.AddAttribute(398, "class", "dashboard-actions");
                // Capture and video recording need CanCapture. Picking an existing photo is always
                // offered.
                if (device.CanCapture)
                {
                    builder.OpenElement(399, "button");
                    builder.AddAttribute(400, "type", "button");
                    builder.AddAttribute(401, "class", "primary-button");
                    builder.AddAttribute(402, "disabled", working);
                    builder.AddAttribute(403, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => EditPhotoAsync(true)));
                    builder.OpenComponent<Glyph>(404);
                    builder.AddComponentParameter(405, "Name", "plus");
                    builder.CloseComponent();
                    builder.AddContent(406, " ");
                    builder.AddContent(407, Look["CapturePhoto"]);
                    builder.CloseElement();
                }

                builder.OpenElement(408, "button");
                builder.AddAttribute(409, "type", "button");
                builder.AddAttribute(410, "class", "secondary-button");
                builder.AddAttribute(411, "disabled", working);
                builder.AddAttribute(412, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => EditPhotoAsync(false)));
                builder.OpenComponent<Glyph>(413);
                builder.AddComponentParameter(414, "Name", "images");
                builder.CloseComponent();
                builder.AddContent(415, " ");
                builder.AddContent(416, Look["PickPhoto"]);
                builder.CloseElement();
                if (device.CanCapture)
                {
                    builder.OpenElement(417, "button");
                    builder.AddAttribute(418, "type", "button");
                    builder.AddAttribute(419, "class", "secondary-button");
                    builder.AddAttribute(420, "disabled", working);
                    builder.AddAttribute(421, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => EditPhotoAsync(true, true)));
                    builder.OpenComponent<Glyph>(422);
                    builder.AddComponentParameter(423, "Name", "plus");
                    builder.CloseComponent();
                    builder.AddContent(424, " ");
                    builder.AddContent(425, Look["RecordVideo"]);
                    builder.CloseElement();
                }

                builder.CloseElement();
                if (deviceResult != null)
                {
                    builder.OpenElement(426, "p");
                    builder.AddAttribute(427, "class", "muted");
                    builder.AddAttribute(428, "role", "status");
                    // deviceResult is a suffix, so each outcome maps to a "DevicePhoto_" text key.
                    builder.AddContent(429, Look["DevicePhoto_" + deviceResult]);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// Video length and, for a match inside the video, the position where it was found.
    private string VideoLength(MediaItemMatch row)
    {
        // Formats milliseconds as a clock. 3,725,000 ms gives 1:02:05, while 65,000 ms is under an
        // hour and gives 1:05.
        static string Clock(int ms)
        {
            var span = TimeSpan.FromMilliseconds(ms);
            return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
        }

        // Without a duration, the length part is empty. The found-at part is then appended after
        // an empty string.
        var length = row.Duration is { } duration ? Clock(duration) : "";
        // A position of 0 or null adds nothing. A position of 90,000 ms appends VideoFoundAt with
        // 1:30 after the length.
        return row.Position is { } position && position > 0
            ? length + " · " + Look.Format("VideoFoundAt", Clock(position))
            : length;
    }

    /// One gallery or timeline tile.
    private RenderFragment Tile(MediaItemMatch row) => builder =>
    {
        // Each tile is keyed by item id and gets the "selected" class while the item is in the
        // selection. A null class value is omitted by Blazor.
        builder.OpenElement(430, "li");
        builder.AddAttribute(431, "class", selected.Contains(row.Id) ? "selected" : null);
        builder.SetKey(row.Id);
        builder.OpenElement(432, "button");
        builder.AddAttribute(433, "type", "button");
        builder.AddAttribute(434, "class", "gallery-tile");
        builder.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => opened = row.Id));
        builder.AddAttribute(436, "aria-label", Look.Format("OpenMediaItem", row.Name));
        builder.OpenElement(437, "span");
        builder.AddAttribute(438, "class", "gallery-image");
        if (row.Thumbnail is { } thumbnail)
        {
            builder.OpenElement(439, "img");
            builder.AddAttribute(440, "src", thumbnail);
            builder.AddAttribute(441, "alt");
            builder.AddAttribute(442, "loading", "lazy");
            builder.CloseElement();
        }

        if (row.MediaType == "Video")
        {
            builder.OpenElement(443, "span");
            builder.AddAttribute(444, "class", "video-badge gallery-video");
            builder.AddMarkupContent(445, "▶ ");
            builder.AddContent(446, VideoLength(row));
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<Glyph>(447);
            builder.AddComponentParameter(448, "Name", "images");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(449, "\n                ");
        builder.OpenElement(450, "span");
        builder.AddAttribute(451, "class", "gallery-caption");
        builder.OpenElement(452, "strong");
        builder.AddContent(453, row.Name);
        builder.CloseElement();
        builder.AddMarkupContent(454, "\n                    ");
        builder.OpenElement(455, "small");
        builder.AddContent(456, row.Date.ToString("d", Look.Culture));
        builder.AddContent(457, row.Event is { } name ? " · " + name : "");
        builder.CloseElement();
        // Tiles follow the same rule as the table's reason cell. A source gives the formatted
        // reason plus the source line, otherwise a non-empty raw reason is shown alone.
        if (row.Source != null)
        {
            builder.OpenElement(458, "span");
            builder.AddAttribute(459, "class", "match-reason");
            builder.AddAttribute(460, "title", ReasonText(row));
            builder.AddContent(461, ReasonText(row));
            builder.CloseElement();
            builder.AddMarkupContent(462, "\n                        ");
            builder.OpenElement(463, "small");
            builder.AddAttribute(464, "class", "match-source");
            builder.AddContent(465, SourceText(row));
            builder.CloseElement();
        }
        else if (row.Reason is { Length: > 0 } reason)
        {
            builder.OpenElement(466, "span");
            builder.AddAttribute(467, "class", "match-reason");
            builder.AddAttribute(468, "title", reason);
            builder.AddContent(469, reason);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(470, "\n            ");
        // The checkbox is a sibling of the tile button, not inside it. Ticking it toggles the
        // selection without opening the detail dialog.
        builder.OpenElement(471, "input");
        builder.AddAttribute(472, "class", "gallery-check");
        builder.AddAttribute(473, "type", "checkbox");
        builder.AddAttribute(474, "checked", selected.Contains(row.Id));
        builder.AddAttribute(475, "aria-label", Look.Format("SelectMediaItem", row.Name));
        builder.AddAttribute(476, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(row.Id)));
        builder.CloseElement();
        if (CanCorrect(row))
        {
            builder.OpenElement(477, "button");
            builder.AddAttribute(478, "type", "button");
            builder.AddAttribute(479, "class", "match-wrong");
            builder.AddAttribute(480, "title", Look["AiMarkWrong"]);
            builder.AddAttribute(481, "aria-label", Look.Format("AiMarkWrongMediaItem", row.Name));
            builder.AddAttribute(482, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkWrongAsync(row)));
            builder.OpenComponent<Glyph>(483);
            builder.AddComponentParameter(484, "Name", "close");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Offers the views for a given page; only the GPS flag changes the list.
    /// </summary>
    private static IEnumerable<string> Views(MediaItemSearchPage results)
        // A result without GPS support is not offered a map.
        => results.GpsEnabled
            ? ["list", "gallery", "timeline", "map"]
            : ["list", "gallery", "timeline"];

    /// <summary>
    /// Maps a view name to its glyph. Unknown names fall back to the list icon, matching the list
    /// table being the default render branch.
    /// </summary>
    private static string ViewGlyph(string option) => option switch
    {
        "gallery" => "grid",
        "timeline" => "calendar",
        "map" => "globe",
        _ => "list",
    };

    /// Reload the tenant's tags.
    protected override async Task OnParametersSetAsync()
    {
        // Blazor calls this on every parameter set, including cascading updates. The guard limits
        // the reset and reload to real tenant changes.
        if (loadedTenant == Tenant)
        {
            return;
        }

        loadedTenant = Tenant;
        // A result set is tenant-specific and must never remain visible after the tenant changes.
        results = null;
        opened = null;
        message = null;
        deviceResult = null;
        selectionNotice = null;
        // The poll is stopped before ai is cleared. A poll that was already awaiting then sees its
        // cancelled token and does not write an old tenant's status back.
        StopPolling();
        ai = null;
        availability = null;
        mode = "Standard";
        matches = [];
        // A tenant identifier can be reused after login. Never carry a selection from one tenant into another.
        selected.Clear();
        attachGps = false;
        photoTags.Clear();
        // The device service is looked up only once. Later tenant changes reuse the same instance.
        device ??= Services.GetService(typeof(IDevicePhotoTools)) as IDevicePhotoTools;
        if (Tenant is { } id)
        {
            // The tags and the edit flag are stored only if the tenant is still the same after the
            // await. A faster tenant switch then keeps the newer tenant's data.
            var page = await Client.LoadTagsAsync(id, new ListQuery(0, Catalog.MaximumPageSize, null));
            if (Tenant == id)
            {
                tags = page?.Items ?? [];
                canEdit = page?.CanEdit == true;
            }

            // The workspace decides whether the controls are present; the feature decides whether search is available.
            var found = await Client.LoadSearchAvailabilityAsync(id);
            // Availability gets the same tenant check. Until it arrives, the Semantic and Ai
            // radios stay disabled.
            if (Tenant == id)
            {
                availability = found;
            }
        }
    }

    // Forward the query (and a starting photo, if there is one) once the page is up.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render. changed collects whether a handed-over query, a media item
        // parameter or the stored view preference altered state. StateHasChanged runs only then,
        // which keeps each render from triggering another render.
        var changed = false;
        var pending = await JS.InvokeAsync<string?>("ixvotixNavigation.consume");
        // A blank or over-long handed-over query is ignored, so the search field keeps its value.
        // The query is only placed in the field, not submitted.
        if (!string.IsNullOrWhiteSpace(pending) && TryQuery(pending, out var next))
        {
            changed |= query != next;
            query = next;
        }

        var mediaItem = await JS.InvokeAsync<string?>("ixvotixNavigation.consumeParam", "mediaItem");
        // Only a numeric parameter opens the dialog. Anything that long.TryParse rejects,
        // including null, leaves opened unchanged.
        if (long.TryParse(mediaItem, out var pictureId))
        {
            changed |= opened != pictureId;
            opened = pictureId;
        }

        // The chosen presentation is a personal preference, not part of the data URL.
        var preference = await JS.InvokeAsync<string?>("localStorage.getItem", ViewKey);
        // Only the four known view names are accepted from storage. Any other stored value leaves
        // the current view as it is.
        if (preference is "list" or "gallery" or "timeline" or "map")
        {
            changed |= view != preference;
            view = preference;
        }

        // The map is drawn here and not in the handlers, because the map div and mapElement exist
        // only after the render that switched to the map view.
        if (mapPending && view == "map")
        {
            await ShowMapAsync();
        }

        if (changed)
        {
            StateHasChanged();
        }
    }

    /// A handed-over query is taken when it fits the search field.
    private static bool TryQuery(string text, out string query)
    {
        // Trims the text first, then accepts 1 to 1000 characters. "  cats  " becomes "cats", and
        // 1001 characters are rejected.
        query = text.Trim();
        return query.Length is > 0 and <= 1000;
    }

    /// Remember how the selection should be presented; a map can then be shown without a second form request.
    private async Task SetViewAsync(string option)
    {
        // The view changes at once. mapPending makes the following after-render pass draw the map
        // when the new view is "map".
        view = option;
        mapPending = option == "map";
        try
        {
            await JS.InvokeVoidAsync("localStorage.setItem", ViewKey, option);
        }
        catch (Exception error) when (error is JSException or JSDisconnectedException or InvalidOperationException)
        {
            // Private browsing can forbid storage; the selected view still remains for this page.
        }
    }

    /// Create or refresh the marker map for the matches that have coordinates.
    private async Task ShowMapAsync()
    {
        // Imports the module once and creates the callback reference once, then sends only located
        // matches as small objects with id, coordinates, name, thumbnail and reason. Drawing again
        // passes the same element and reference.
        try
        {
            mapModule ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Ixvotix.Frontend.Shared/map.js");
            self ??= DotNetObjectReference.Create(this);
            var items = matches.Where(x => x.Latitude is not null && x.Longitude is not null)
                .Select(x => new { x.Id, x.Latitude, x.Longitude, x.Name, x.Thumbnail, x.Reason }).ToArray();
            await mapModule.InvokeVoidAsync("show", mapElement, items, self);
        }
        catch (Exception error) when (error is JSException or JSDisconnectedException)
        {
            // The results remain available without a map.
        }
    }

    /// Let the map navigate through the same detail dialog as a normal media-item link.
    [JSInvokable]
    public void OpenMediaItem(long id)
    {
        // The map script calls this directly rather than through a Blazor event callback, so no
        // render follows by itself and StateHasChanged requests one.
        opened = id;
        StateHasChanged();
    }

    /// Toggle a picture in the selection.
    private void Toggle(long id)
    {
        // Remove returns false when the id was absent, so one call either removes or adds.
        // Toggling twice restores the original state.
        if (!selected.Remove(id))
        {
            selected.Add(id);
        }

        // The displayed ZIP and tags belong to one specific selection.
        selectionNotice = null;
    }

    /// Whether the server currently makes the selected mode usable.
    private bool ModeAvailable(string option) => option switch
    {
        "Semantic" => availability?.Semantic == true,
        "Ai" => availability?.Ai == true,
        _ => true,
    };

    /// Change the advanced mode without retaining an incompatible result set or request.
    private void SetMode(string option)
    {
        // Only the message is cleared. results and matches stay visible until the next search
        // replaces them.
        mode = option;
        message = null;
    }

    /// Query the result list.
    private async Task SearchAsync()
    {
        // The guard blocks overlapping submissions and searches without a tenant. The AI mode then
        // branches off completely.
        if (searching || Tenant is not { } id)
        {
            return;
        }

        if (mode == "Ai")
        {
            await StartAiAsync(id);
            return;
        }

        // A standard or semantic search ends any AI poll and clears its status first. A late poll
        // could otherwise overwrite these results with AI results.
        StopPolling();
        ai = null;
        searching = true;
        try
        {
            // This always asks for the first page (offset 0) with the current field text and mode.
            // MoreAsync continues later from lastQuery.
            var page = await Client.SearchMediaItemsAsync(id, query, 0, mode);
            // If the tenant changed during the await, the whole response is dropped, and the
            // finally block still clears searching.
            if (Tenant != id)
            {
                return;
            }

            // The result belongs to the query that was submitted; do not change the paging basis while typing.
            results = page;
            lastQuery = query;
            moreLoaded = false;
            matches = page?.Matches.ToList() ?? [];
            selected.Clear();
            // After a new search in map view, the next after-render pass draws the map again for
            // the new matches.
            mapPending = view == "map";
            // Maps the server code to a text key. "Ok" with no matches gives "NoMediaItemMatches".
            // The semantic codes are prefixed with "Search_". A null page has a null code and
            // falls to "Unavailable", with matches empty.
            message = page?.Code switch
            {
                "Ok" when page.Matches.Count == 0 => "NoMediaItemMatches",
                "Ok" => null,
                "GpsDisabled" => "SearchGpsDisabled",
                "Invalid" => "SearchInvalid",
                "SemanticOff" or "SemanticNeedsText" or "SemanticUnavailable" => "Search_" + page.Code,
                _ => "Unavailable",
            };
        }
        finally
        {
            // searching is reset even when the client call throws. The exception itself still
            // propagates to the event handler.
            searching = false;
        }
    }

    /// Start optional AI verification and show partial findings while it works.
    private async Task StartAiAsync(long id)
    {
        // Any earlier poll is stopped before a new AI search starts, so only the new search id is
        // polled.
        StopPolling();
        searching = true;
        try
        {
            // Any language starting with "en" sends "en", and every other language sends "de". For
            // example, "en-GB" gives "en" and "fr" gives "de".
            var status = await Client.StartAiSearchAsync(id, new AiSearchRequest(
                query, Look.Language.StartsWith("en", StringComparison.Ordinal) ? "en" : "de", recheck));
            if (Tenant != id)
            {
                return;
            }

            lastQuery = query;
            moreLoaded = false;
            selected.Clear();
            // The first status is shown immediately through the ordinary result views. Polling
            // starts only if the server reports it as still running.
            ShowAi(status);
            if (status?.Running == true)
            {
                polling = new();
                // The poll loop is started without awaiting, so this handler returns and the page
                // renders while the loop runs. The token ties the loop to this polling instance.
                _ = PollAsync(id, status.Id, polling.Token);
            }
        }
        finally
        {
            searching = false;
        }
    }

    /// Render a running, failed or completed AI search through the ordinary result list and detail viewer.
    private void ShowAi(AiSearchStatus? status)
    {
        // A null status clears the results and shows "Unavailable". Otherwise the status is
        // wrapped as a result page so that the list, gallery, timeline, map and dialog work
        // unchanged.
        ai = status;
        if (status is null)
        {
            results = null;
            matches = [];
            message = "Unavailable";
            return;
        }

        // The synthetic page uses code "Ok", the GPS flag, the AI matches, a total equal to their
        // count, a limit of 0, mode "Ai" and a null last value. With total equal to count and
        // limit 0, neither the load-more button nor the limit hint appears.
        results = new(
            "Ok", status.GpsEnabled, status.Matches, status.Matches.Count, 0, "Ai", null);
        matches = status.Matches.ToList();
        mapPending = view == "map";
        // A failed search shows "AiCode_" plus its code, or "AiCode_Unavailable" without one. A
        // finished search with no matches shows the no-match key, and a running one shows no
        // message.
        message = status.State == "Failed"
            ? "AiCode_" + (status.Code ?? "Unavailable")
            : !status.Running && status.Matches.Count == 0
                ? "NoMediaItemMatches"
                : null;
    }

    /// Poll only while this workspace instance remains mounted and has not moved to another tenant.
    private async Task PollAsync(long id, string searchId, CancellationToken token)
    {
        // Waits 1.5 seconds between status loads. It stops when the token is cancelled, the tenant
        // changes, the status is null or the search is no longer running.
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(1500, token);
                var status = await Client.LoadAiSearchAsync(id, searchId);
                // The status is checked again after the load. If the user cancelled, searched
                // again or switched tenant during the await, it is discarded.
                if (token.IsCancellationRequested || Tenant != id)
                {
                    return;
                }

                // The loop runs outside any Blazor event. InvokeAsync moves the state change onto
                // the renderer's dispatcher, and StateHasChanged requests the render.
                await InvokeAsync(() =>
                {
                    ShowAi(status);
                    StateHasChanged();
                });
                if (status?.Running != true)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The user started a new search, changed tenant or left the page.
        }
    }

    /// <summary>
    /// Polling stops before the cancel request, so a late poll cannot overwrite the status returned
    /// here. If the server returns nothing, the last known status is shown again.
    /// </summary>
    private async Task CancelAiAsync()
    {
        if (Tenant is not { } id || ai is not { } running)
        {
            return;
        }

        StopPolling();
        var status = await Client.CancelAiSearchAsync(id, running.Id);
        if (Tenant != id)
        {
            return;
        }

        ShowAi(status ?? running);
    }

    /// <summary>
    /// A correction needs edit rights, a finding id on the current AI status and a machine-made
    /// source. Rows with a "User" source are already confirmed and cannot be corrected here.
    /// </summary>
    private bool CanCorrect(MediaItemMatch row) => canEdit && ai?.FindingId is not null && row.Source is not null
                                                   && row.Source != "User";
    /// <summary>
    /// A user-confirmed match shows its reason inside AiConfirmedBy. Any other source shows the raw
    /// reason, and an empty string when there is none.
    /// </summary>
    private string ReasonText(MediaItemMatch row) => row.Source == "User"
        ? Look.Format("AiConfirmedBy", row.Reason ?? "")
        : row.Reason ?? "";

    /// <summary>
    /// User and derived sources have fixed texts. Other sources count as known when their check
    /// time precedes the current AI run, or when no AI run exists, and they then show that time.
    /// Everything else counts as looked at in this run.
    /// </summary>
    private string SourceText(MediaItemMatch row)
    {
        if (row.Source == "User")
        {
            return Look["AiSource_User"];
        }

        if (row.Source == "Derived")
        {
            return Look["AiSource_Derived"];
        }

        // Suppose the current run started later than an item's check time. Then AiSource_Known
        // shows that time. An item checked during the run, or any item when the run has no start
        // time, falls through to AiSource_Image.
        if (row.CheckedAt is { } checkedAt && (ai is null || ai.Started is { } started && checkedAt < started))
        {
            return Look.Format("AiSource_Known", Look.Time(checkedAt));
        }

        return Look["AiSource_Image"];
    }

    /// <summary>
    /// Adds every loaded match id to the selection without removing existing ones, and clears any
    /// notice tied to the previous selection.
    /// </summary>
    private void SelectAll()
    {
        selected.UnionWith(matches.Select(x => x.Id));
        selectionNotice = null;
    }

    /// <summary>
    /// Sends a correction for this row on the current finding. Only a "Saved" reply removes the row
    /// from the matches and the selection, but the reply code always becomes the notice.
    /// </summary>
    private async Task MarkWrongAsync(MediaItemMatch row)
    {
        if (Tenant is not { } id || ai?.FindingId is not { } finding)
        {
            return;
        }

        var corrected = await Client.CorrectAiFindingAsync(id, finding, row.Id, new(false));
        if (corrected.Code == "Saved")
        {
            matches.RemoveAll(x => x.Id == row.Id);
            selected.Remove(row.Id);
        }

        selectionNotice = Look["AiCorrection_" + corrected.Code];
    }

    /// <summary>
    /// Cancels and disposes the current token source and forgets it. It does nothing when no poll
    /// exists.
    /// </summary>
    private void StopPolling()
    {
        polling?.Cancel();
        polling?.Dispose();
        polling = null;
    }

    /// Append the next bounded page for the query that produced these matches.
    private async Task MoreAsync()
    {
        // Appends the next page after the rows already loaded. The offset is matches.Count and the
        // mode is that of the current results, so corrections that removed rows shift the offset
        // accordingly.
        if (searching || Tenant is not { } id)
        {
            return;
        }

        searching = true;
        try
        {
            // Continue the same immutable result set; changing the search text belongs only to a new first search.
            var next = await Client.SearchMediaItemsAsync(id, lastQuery, matches.Count, results?.Mode ?? "Standard");
            // A null page or a tenant change leaves the matches untouched. results is never
            // replaced here, so the heading keeps the first page's total.
            if (Tenant != id || next is null)
            {
                return;
            }

            // Semantic ranking can occasionally repeat an identifier at a page boundary.
            var known = matches.Select(x => x.Id).ToHashSet();
            // HashSet.Add returns false for ids already seen, so page-boundary duplicates are
            // skipped. If ids 1 to 100 are loaded and the next page holds 100 and 101, only 101 is
            // appended.
            matches.AddRange(next.Matches.Where(x => known.Add(x.Id)));
            moreLoaded = true;
            mapPending = view == "map";
        }
        finally
        {
            searching = false;
        }
    }

    /// Tag all selected pictures with the chosen tag.
    private async Task TagSelectionAsync()
    {
        // Needs no running action, a tenant and a chosen tag. The whole selection is sent, not the
        // 50-id subset used by the ZIP link.
        if (working || Tenant is not { } id || tagId is not { } chosen)
        {
            return;
        }

        working = true;
        try
        {
            var action = await Client.TagMediaItemsAsync(id, new(selected.ToList(), chosen));
            // "Tagged" formats the success text with action.Id, or 0 when it is absent. Any other
            // code becomes a "WorkspaceAction_" text key.
            selectionNotice = action.Code == "Tagged"
                ? Look.Format("TaggedMediaItems", action.Id.GetValueOrDefault())
                : Look["WorkspaceAction_" + action.Code];
        }
        finally
        {
            working = false;
        }
    }

    /// Toggle a tag for the next captured photo.
    private void ToggleTag(string tag)
    {
        // Add returns false when the name is already present, so the same call either adds or
        // removes it.
        if (!photoTags.Add(tag))
        {
            photoTags.Remove(tag);
        }
    }

    /// Import, tag and optionally geocode a device photo using the native device clock.
    private async Task EditPhotoAsync(bool capture, bool video = false)
    {
        // Guards against a second run, a missing device service and a missing tenant. It clears
        // the previous outcome before starting.
        if (working || device is null || Tenant is not { } id)
        {
            return;
        }

        working = true;
        deviceResult = null;
        try
        {
            // The tags are loaded again just before the import, and the chosen names are filtered
            // against them. A tag deleted elsewhere since the page loaded is therefore not sent.
            var page = await Client.LoadTagsAsync(id, new(0, Catalog.MaximumPageSize, null));
            if (Tenant != id || page is null)
            {
                return;
            }

            var existing = page.Items.Select(x => x.Name).ToHashSet();
            // This local tags array shadows the field. Only names both ticked and still existing
            // reach the device call.
            var tags = photoTags.Where(existing.Contains).ToArray();
            // GPS is attached only if the user ticked it and the last result has GPS enabled. The
            // toggle can stay ticked after a new search turns GPS off.
            var gps = attachGps && results?.GpsEnabled == true;
            // Video recording and photo capture or pick go to different device calls. Both receive
            // the filtered tags, the GPS flag, a title text and the server-time loader as a
            // delegate.
            var outcome = video
                ? await device.RecordVideoAsync(tags, gps, Look["DevicePhotos"], Client.LoadServerTimeAsync)
                : await device.PrepareAsync(capture, tags, gps, Look["DevicePhotos"], Client.LoadServerTimeAsync);
            // The outcome is shown only if the tenant is unchanged, so an import started for one
            // tenant reports nothing under another.
            if (Tenant == id)
            {
                deviceResult = outcome;
            }
        }
        finally
        {
            working = false;
        }
    }

    /// Release JavaScript objects that are still alive.
    public async ValueTask DisposeAsync()
    {
        // Stops polling first so no status update arrives after disposal. Then it disposes the map
        // in the browser and releases its module. The callback reference is released last, after
        // the map that held it.
        StopPolling();
        try
        {
            if (mapModule is not null)
            {
                await mapModule.InvokeVoidAsync("dispose", mapElement);
                await mapModule.DisposeAsync();
            }
        }
        catch (Exception error) when (error is JSException or JSDisconnectedException)
        {
            // The browser may already have discarded the map.
        }

        self?.Dispose();
    }

    /// Navigation service of the workspace.
    [Inject] private WorkspaceNavigation Workspace { get; set; } = default!;
}
