/*
 * Renders the administration page for AI servers as a hand-built render tree: a toolbar, a
 * selectable table of servers with their availability, load and latest evaluation, a detail block
 * for the selected server's evaluation, and modal dialogs for adding, editing and deleting. Every
 * read goes through LoadAsync, which replaces the whole page model. Selection is held only as an
 * id and is resolved against the fresh page through Current, so a row that disappears drops out of
 * the toolbar and dialogs. Edits happen on a Draft copy that becomes an input record only when
 * testing or saving. After the first load, a background loop re-reads every ten seconds unless a
 * dialog is open or a request is busy, and Dispose cancels that loop.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

/// <summary>
/// <c>/ai-servers</c> — the system administrator's catalogue of servers
/// this process may call: where each one is, which <em>interface</em> we
/// speak to it, the <em>profile</em> its model runs with, and which tenants
/// it is offered to.
///
/// <para>The evaluation button asks the backend to evaluate the selected
/// server; its latest summary is shown below the table.</para>
/// </summary>
[Route("/ai-servers")]
public class AiServers : ComponentBase, IDisposable
{
    /// <summary>
    /// Every backend round trip on this page goes through this client: loading the catalogue,
    /// starting an evaluation, testing, saving and deleting.
    /// </summary>
    [Inject] private IIxvotixClient Client { get; set; } = null!;
    /// <summary>
    /// Supplies every visible string by key, plus time formatting and the culture used for
    /// decimals. Keys are often built by concatenation, such as "AiServerState_" + state, so a new
    /// state, interface or profile value needs a matching text entry.
    /// </summary>
    [CascadingParameter] private Appearance Look { get; set; } = null!;

    /// <summary>One editable copy of the selected row (or a fresh one),
    /// so partial edits never reach the page.</summary>
    private sealed class Draft
    {
        /// <summary>
        /// Bound to a required input with a maxlength of 100. The browser enforces both only when
        /// the form is submitted, not when the Test button is used.
        /// </summary>
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        /// <summary>
        /// The default matches the Placeholder switch's first arm, so a fresh draft shows the port
        /// hint for that interface.
        /// </summary>
        public string Interface { get; set; } = "Ollama";
        /// <summary>
        /// Typing here re-runs the profile suggestion on every keystroke, because the model input
        /// is bound through oninput rather than onchange.
        /// </summary>
        public string Model { get; set; } = "";
        /// <summary>
        /// Passed to the backend unchanged. It is never filled from an existing row, so the stored
        /// key is not shown in the form.
        /// </summary>
        public string? Key { get; set; }       // null keeps
        /// <summary>
        /// The checkbox that sets this flag is rendered only when the edited row reports HasKey, so
        /// in add mode it stays false.
        /// </summary>
        public bool RemoveKey { get; set; }    // true clears
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// The number input limits this to 1..64 in the browser only. The field itself accepts any
        /// int.
        /// </summary>
        public int MaxConcurrent { get; set; } = 2;
        /// <summary>
        /// Tenant ids that the server is offered to. OpenEdit builds a new set from the row's
        /// TenantIds, so toggling checkboxes never touches the loaded row.
        /// </summary>
        public HashSet<long> Tenants { get; set; } = new();
        /// <summary>
        /// Starts equal to the initial value of followed, and to what Suggest returns for an empty
        /// model, so a new draft begins in "following" mode.
        /// </summary>
        public string Profile { get; set; } = "General";
    }

    /// <summary>
    /// The last catalogue read. It is null before the first load finishes and also when the load
    /// returns nothing; unavailable tells those two cases apart.
    /// </summary>
    private AiServerPage? page;
    /// <summary>
    /// Holds the row being edited. Its Id is sent with test and save calls, and its HasKey decides
    /// how the key field is labelled.
    /// </summary>
    private AiServerItem? editing;     // null while adding
    /// <summary>
    /// The result of the last Test press. OpenNew and OpenEdit clear it, so a result never carries
    /// over to another draft.
    /// </summary>
    private AiServerTestResult? test;
    private Draft draft = new();
    /// <summary>
    /// The profile that was last suggested automatically. While draft.Profile still equals this
    /// value, model edits may replace the profile; once the operator picks something else, they no
    /// longer do.
    /// </summary>
    private string followed = "General";
    /// <summary>
    /// Only the id is kept, never the row, so every read resolves it against the current page
    /// through Current.
    /// </summary>
    private long? selected;
    /// <summary>
    /// Set when LoadAsync gets no page back. The empty state then shows the admins-only text
    /// instead of the loading text.
    /// </summary>
    private bool unavailable;
    /// <summary>
    /// True while a test, save or delete request is running. It disables dialog buttons and makes
    /// the polling loop skip its reload.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Page-level status text. It stays visible above the table until another evaluate, save or
    /// delete replaces it.
    /// </summary>
    private string? notice;
    /// <summary>
    /// Validation message from a save that did not return "Saved". It is shown inside the dialog
    /// and cleared when a dialog opens.
    /// </summary>
    private string? formError;
    private Dialog dialog;
    /// <summary>
    /// Created in OnInitializedAsync and cancelled in Dispose. Its token is the only thing that
    /// stops the polling loop.
    /// </summary>
    private CancellationTokenSource? lifetime;

    /// <summary>
    /// Only one dialog can be open at a time. Any value other than None also pauses polling.
    /// </summary>
    private enum Dialog { None, Edit, Delete }

    /// <summary>The selected row, if it still exists on a fresh read.</summary>
    private AiServerItem? Current =>
        page?.Servers.FirstOrDefault(x => x.Id == selected);

    /// <summary>The active interface's conventional local address.</summary>
    private string Placeholder => draft.Interface switch
    {
        "Ollama"     => "http://ai-server:11434",
        "LlamaCpp"   => "http://ai-server:8080",
        _            => "http://ai-server:8000",   // Whisper
    };

    /// <summary>Maps an availability state to a status-pill style.</summary>
    private static string Pill(string state) => state switch
    {
        "Ready"       => "Online",
        "Busy"        => "Working",
        "Unreachable" => "Failed",
        _             => "",
    };

    /// <summary>
    /// Builds the whole page on each render. The sequence numbers are fixed per source position so
    /// the renderer can diff consecutive renders. The title, heading and toolbar always render; the
    /// catalogue area picks a loading, empty or table state; the evaluation details and one of the
    /// two dialogs render only when their conditions hold.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            // The browser tab title is the localized page name followed by a fixed suffix.
            title.AddContent(2, Look["AiServers"]);
            title.AddMarkupContent(3, " · Ixvotix");
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "workspace-page");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "workspace-heading");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "eyebrow");
        builder.AddContent(11, Look["SystemMenu"]);
        builder.CloseElement();
        builder.OpenElement(13, "h1");
        builder.AddContent(14, Look["AiServers"]);
        builder.CloseElement();
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "muted");
        builder.AddContent(18, Look["AiServersIntro"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "class", "panel workspace-panel catalog-panel");

        // Toolbar
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "catalog-toolbar");
        builder.AddAttribute(24, "role", "toolbar");
        builder.AddAttribute(25, "aria-label", Look["AiServers"]);
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "toolbar-buttons");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "primary-button");
        // Adding needs a loaded page, because the edit form lists the tenants from page.Tenants
        // and the edit dialog renders only when page is set.
        builder.AddAttribute(31, "disabled", page is null);
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
        builder.OpenComponent<Glyph>(33);
        builder.AddComponentParameter(34, "Name", "plus");
        builder.CloseComponent();
        builder.AddContent(35, " ");
        builder.OpenElement(36, "span");
        builder.AddContent(37, Look["AiServerAdd"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "secondary-button");
        // Edit and Delete depend on Current rather than selected, so a selection whose row
        // vanished on the last read disables them.
        builder.AddAttribute(42, "disabled", Current is null);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEdit));
        builder.OpenComponent<Glyph>(44);
        builder.AddComponentParameter(45, "Name", "edit");
        builder.CloseComponent();
        builder.AddContent(46, " ");
        builder.OpenElement(47, "span");
        builder.AddContent(48, Look["Edit"]);
        builder.CloseElement();
        builder.CloseElement();

        // Read once so the evaluability test and the button below work from the same row.
        AiServerItem? current = Current;
        // Evaluation is offered only for a row with no run in progress, a state of "Ready" or
        // "Busy", and an interface accepted by AiInterfaces.Sees. For example, an "Unreachable"
        // row, or one whose Evaluating text is set, leaves the button disabled.
        bool evaluable = current is { Evaluating: null, State: "Ready" or "Busy" }
            && AiInterfaces.Sees(current.Interface);
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "secondary-button");
        builder.AddAttribute(53, "disabled", !evaluable);
        builder.AddAttribute(54, "title", Look["AiEvaluateHint"]);
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EvaluateAsync));
        builder.OpenComponent<Glyph>(56);
        builder.AddComponentParameter(57, "Name", "gauge");
        builder.CloseComponent();
        builder.AddContent(58, " ");
        builder.OpenElement(59, "span");
        builder.AddContent(60, Look["AiEvaluate"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "class", "secondary-button danger-button");
        builder.AddAttribute(65, "disabled", Current is null);
        // Delete only switches the dialog. The actual request waits for the confirmation button,
        // which calls DeleteAsync.
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { dialog = Dialog.Delete; }));
        builder.OpenComponent<Glyph>(67);
        builder.AddComponentParameter(68, "Name", "trash");
        builder.CloseComponent();
        builder.AddContent(69, " ");
        builder.OpenElement(70, "span");
        builder.AddContent(71, Look["Delete"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The notice sits between the toolbar and the catalogue, so the result of the last action
        // stays visible while the table refreshes.
        if (notice is not null)
        {
            builder.OpenElement(72, "p");
            builder.AddAttribute(73, "class", "notice");
            builder.AddAttribute(74, "role", "status");
            builder.AddContent(75, notice);
            builder.CloseElement();
        }

        // Catalogue
        if (page is null)
        {
            builder.OpenElement(76, "p");
            builder.AddAttribute(77, "class", "muted section-empty");
            builder.AddAttribute(78, "role", "status");
            // When page is null, the unavailable flag decides the text: false means the first read
            // has not finished, true means the read returned nothing.
            builder.AddContent(79, Look[unavailable ? "SystemAdminsOnly" : "Loading"]);
            builder.CloseElement();
        }
        else if (page.Servers.Count == 0)
        {
            builder.OpenElement(80, "p");
            builder.AddAttribute(81, "class", "muted section-empty");
            builder.AddContent(82, Look["AiServersNone"]);
            builder.CloseElement();
        }
        else
        {
            // The generic table handles rows and selection, while this page supplies the header
            // and row fragments. The id function and selected value let the table mark the chosen
            // row.
            builder.OpenComponent<CatalogTable<AiServerItem>>(83);
            builder.AddComponentParameter(84, "Items", page.Servers);
            builder.AddComponentParameter(85, "IdOf", (Func<AiServerItem, long>)(x => x.Id));
            builder.AddComponentParameter(86, "Selected", selected);
            builder.AddComponentParameter(87, "Label", Look["AiServers"]);
            builder.AddComponentParameter(88, "SelectedChanged",
                EventCallback.Factory.Create<long?>(this, id => { selected = id; }));
            builder.AddComponentParameter(89, "Opened",
                EventCallback.Factory.Create<long>(this, _ => { OpenEdit(); }));
            builder.AddAttribute(90, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(91, "th");
                header.AddAttribute(92, "scope", "col");
                header.AddContent(93, Look["AiServerName"]);
                header.CloseElement();
                header.OpenElement(94, "th");
                header.AddAttribute(95, "scope", "col");
                header.AddContent(96, Look["Status"]);
                header.CloseElement();
                header.OpenElement(97, "th");
                header.AddAttribute(98, "scope", "col");
                header.AddContent(99, Look["AiServerModel"]);
                header.CloseElement();
                header.OpenElement(101, "th");
                header.AddAttribute(102, "scope", "col");
                header.AddContent(103, Look["AiServerTenants"]);
                header.CloseElement();
                header.OpenElement(104, "th");
                header.AddAttribute(105, "scope", "col");
                header.AddContent(106, Look["AiServerLoad"]);
                header.CloseElement();
                header.OpenElement(107, "th");
                header.AddAttribute(108, "scope", "col");
                header.AddContent(109, Look["AiEvaluation"]);
                header.CloseElement();
            }));
            builder.AddAttribute(110, "Row", (RenderFragment<AiServerItem>)(item => row =>
            {
                // Name and address
                row.OpenElement(111, "td");
                row.OpenElement(112, "strong");
                row.AddContent(113, item.Name);
                row.CloseElement();
                row.AddMarkupContent(114, "<br>");
                row.OpenElement(115, "small");
                row.AddAttribute(116, "class", "muted");
                row.AddContent(117, item.Address);
                row.CloseElement();
                row.CloseElement();

                // Availability
                row.OpenElement(119, "td");
                row.OpenElement(120, "span");
                row.AddAttribute(121, "class", "status-pill");
                // Pill maps only Ready, Busy and Unreachable to styles; any other state gets an
                // empty data-state, so it shows unstyled. The label text still comes from the
                // "AiServerState_" key for that state.
                row.AddAttribute(122, "data-state", Pill(item.State));
                row.AddAttribute(123, "title", SearchTexts.ServerReason(Look, item.Reason));
                if (item.State == "Unreachable")
                {
                    row.OpenComponent<Glyph>(124);
                    row.AddComponentParameter(125, "Name", "alert");
                    row.CloseComponent();
                }
                row.AddContent(126, Look["AiServerState_" + item.State]);
                row.CloseElement();
                // The reason is written out under the pill only for unreachable rows. For other
                // states it appears only as the hover title above.
                if (item.State == "Unreachable" && item.Reason is { } reason)
                {
                    row.OpenElement(127, "small");
                    row.AddAttribute(128, "class", "ai-server-state");
                    row.AddContent(129, SearchTexts.ServerReason(Look, reason));
                    row.CloseElement();
                }
                // The time of the last availability check is shown only when the row carries one.
                if (item.CheckedAt is { } checkedAt)
                {
                    row.OpenElement(130, "small");
                    row.AddAttribute(131, "class", "ai-server-state");
                    row.AddContent(132, Look.Format("AiServerChecked", Look.Time(checkedAt)));
                    row.CloseElement();
                }
                row.CloseElement();

                // Model, interface and profile
                row.OpenElement(134, "td");
                row.AddContent(135, item.Model);
                row.AddMarkupContent(136, "<br>");
                row.OpenElement(137, "small");
                row.AddAttribute(138, "class", "muted");
                row.AddContent(139, Look["AiInterface_" + item.Interface]);
                row.AddMarkupContent(140, " · ");
                row.AddContent(141, Look["AiProfile_" + item.Profile]);
                row.CloseElement();
                // An extra muted line is added only for rows whose Derives flag is set.
                if (item.Derives)
                {
                    row.AddMarkupContent(142, "<br>");
                    row.OpenElement(143, "small");
                    row.AddAttribute(144, "class", "muted");
                    row.AddContent(145, Look["AiProfileDerives"]);
                    row.CloseElement();
                }
                row.CloseElement();

                // Tenants
                row.OpenElement(147, "td");
                // An empty tenant list is displayed with the all-tenants text, so "no tenants
                // chosen" appears as "offered to all". The draft behaves the same way: leaving
                // every tenant box unticked saves an empty list.
                row.AddContent(148, item.TenantNames.Count == 0
                    ? Look["EngineAllTenants"]
                    : string.Join(", ", item.TenantNames));
                row.CloseElement();

                // Load
                row.OpenElement(150, "td");
                // Shows current use against capacity, for example Active 1 and MaxConcurrent 2
                // fill the format as 1 and 2.
                row.AddContent(151, Look.Format("AiServerLoadValue", item.Active, item.MaxConcurrent));
                row.CloseElement();

                // Evaluation
                row.OpenElement(153, "td");
                // A running evaluation takes priority over an older summary. Its Evaluating text
                // is shown as-is under a processing pill.
                if (item.Evaluating is { } evaluating)
                {
                    row.OpenElement(154, "span");
                    row.AddAttribute(155, "class", "status-pill");
                    row.AddAttribute(156, "data-state", "Processing");
                    row.AddContent(157, Look["AiEvaluating"]);
                    row.CloseElement();
                    row.AddMarkupContent(158, "<br>");
                    row.OpenElement(159, "small");
                    row.AddAttribute(160, "class", "muted");
                    row.AddContent(161, evaluating);
                    row.CloseElement();
                }
                else if (item.Evaluation is { } summary)
                {
                    row.OpenElement(162, "span");
                    // One decimal in the page's culture: a SecondsPerImage of 2.34 becomes "2.3",
                    // or "2,3" where the culture uses a comma.
                    row.AddContent(163, Look.Format("AiEvaluationShort",
                        summary.Same, summary.SameTotal, summary.Images, summary.ImagesTotal,
                        summary.SecondsPerImage.ToString("0.0", Look.Culture)));
                    row.CloseElement();
                    // The warning line appears when any of the three dangerous counts is above
                    // zero. The derive and facts counts are merged into one figure: SameDangerous
                    // 1, DeriveDangerous 2, FactsDangerous 0 renders as 1 and 2.
                    if (summary.SameDangerous + summary.DeriveDangerous + summary.FactsDangerous > 0)
                    {
                        row.AddMarkupContent(164, "<br>");
                        row.OpenElement(165, "small");
                        row.AddAttribute(166, "class", "muted");
                        row.AddContent(167, Look.Format("AiEvaluationDangerous",
                            summary.SameDangerous, summary.DeriveDangerous + summary.FactsDangerous));
                        row.CloseElement();
                    }
                }
                else
                {
                    // A dash placeholder for rows that have neither a running nor a finished
                    // evaluation.
                    row.AddMarkupContent(168, "<span class=\"muted\">–</span>");
                }
                row.CloseElement();
            }));
            builder.CloseComponent();
        }

        // Latest evaluation of the selected server
        if (Current?.Evaluation is { } evaluation)
        {
            builder.OpenElement(169, "section");
            builder.AddAttribute(170, "class", "evaluation-details");
            builder.AddAttribute(171, "aria-label", Look["AiEvaluation"]);
            builder.OpenElement(172, "h2");
            // Current is known to be set here because the pattern above matched on its Evaluation.
            builder.AddContent(173, Look.Format("AiEvaluationOf", Current!.Name, Look.Time(evaluation.At)));
            builder.CloseElement();
            builder.OpenElement(175, "ul");
            builder.OpenElement(176, "li");
            builder.AddContent(177, Look.Format("AiEvaluationSame",
                evaluation.Same, evaluation.SameTotal, evaluation.SameDangerous));
            builder.CloseElement();
            builder.OpenElement(179, "li");
            builder.AddContent(180, Look.Format("AiEvaluationDerive",
                evaluation.Derive, evaluation.DeriveTotal, evaluation.DeriveDangerous));
            builder.CloseElement();
            builder.OpenElement(182, "li");
            builder.AddContent(183, Look.Format("AiEvaluationFacts",
                evaluation.Facts, evaluation.FactsTotal, evaluation.FactsDangerous));
            builder.CloseElement();
            builder.OpenElement(185, "li");
            builder.AddContent(186, Look.Format("AiEvaluationImages",
                evaluation.Images, evaluation.ImagesTotal,
                evaluation.SecondsPerImage.ToString("0.0", Look.Culture),
                evaluation.SecondsPerText.ToString("0.0", Look.Culture)));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(188, "p");
            builder.AddAttribute(189, "class", "field-hint");
            // Three outcomes: DeriveRecommended wins; otherwise a run with some derive successes
            // and no dangerous ones gets the rules text; anything else gets the negative text. For
            // example, Derive 5 with DeriveDangerous 0 and no recommendation picks
            // "AiEvaluationDeriveRules", while Derive 0 picks "AiEvaluationDeriveNo".
            builder.AddContent(190, Look[evaluation.DeriveRecommended
                ? "AiEvaluationDeriveOk"
                : evaluation.DeriveDangerous == 0 && evaluation.Derive > 0
                    ? "AiEvaluationDeriveRules"
                    : "AiEvaluationDeriveNo"]);
            builder.CloseElement();
            // The failure list is collapsed under a summary with its count and is left out when
            // there are no failures.
            if (evaluation.Failures.Count > 0)
            {
                builder.OpenElement(191, "details");
                builder.OpenElement(192, "summary");
                builder.AddContent(193, Look.Format("AiEvaluationFailures", evaluation.Failures.Count));
                builder.CloseElement();
                builder.OpenElement(195, "ul");
                builder.AddAttribute(196, "class", "notice-list");
                foreach (string failure in evaluation.Failures)
                {
                    builder.OpenElement(197, "li");
                    builder.AddContent(198, failure);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(199, "p");
        builder.AddAttribute(200, "class", "field-hint");
        builder.AddContent(201, Look["AiServersHint"]);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The edit dialog also requires page, because BuildEditForm reads page!.Tenants and would
        // fail without it.
        if (dialog == Dialog.Edit && page is not null)
        {
            builder.OpenComponent<ModalDialog>(202);
            // The title depends on editing: null means add mode.
            builder.AddComponentParameter(203, "Title", Look[editing is null ? "AiServerAdd" : "AiServerEdit"]);
            builder.AddComponentParameter(204, "Busy", busy);
            builder.AddComponentParameter(205, "Closed", EventCallback.Factory.Create(this, Close));
            builder.AddComponentParameter(206, "CssClass", "engine-dialog");
            builder.AddAttribute(207, "ChildContent", (RenderFragment)BuildEditForm);
            builder.CloseComponent();
        }
        else if (dialog == Dialog.Delete && Current is { } doomed)
        {
            builder.OpenComponent<ModalDialog>(362);
            builder.AddComponentParameter(363, "Title", Look["AiServerDelete"]);
            builder.AddComponentParameter(364, "Busy", busy);
            builder.AddComponentParameter(365, "Closed", EventCallback.Factory.Create(this, Close));
            builder.AddAttribute(366, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(367, "p");
                body.AddContent(368, Look.Format("ConfirmDeleteAiServer", doomed.Name));
                body.CloseElement();
                body.OpenElement(370, "div");
                body.AddAttribute(371, "class", "wizard-actions");
                body.OpenElement(372, "button");
                body.AddAttribute(373, "class", "secondary-button");
                body.AddAttribute(374, "type", "button");
                body.AddAttribute(375, "disabled", busy);
                body.AddAttribute(376, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                body.AddContent(377, Look["Cancel"]);
                body.CloseElement();
                body.OpenElement(379, "button");
                body.AddAttribute(380, "class", "primary-button danger-button");
                body.AddAttribute(381, "type", "button");
                body.AddAttribute(382, "disabled", busy);
                body.AddAttribute(383, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
                body.OpenComponent<Glyph>(384);
                body.AddComponentParameter(385, "Name", "trash");
                body.CloseComponent();
                body.AddContent(386, " ");
                body.AddContent(387, Look["Delete"]);
                body.CloseElement();
                body.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>The add/edit form inside the edit dialog.</summary>
    private void BuildEditForm(RenderTreeBuilder form)
    {
        form.OpenElement(208, "form");
        form.AddAttribute(209, "class", "dialog-form");
        // Submitting runs SaveAsync inside Blazor, and the preventDefault attribute stops the
        // browser from also posting the form and reloading the page.
        form.AddAttribute(210, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
        // Because Save is the only submit button, the browser checks the required, maxlength, url
        // and min/max rules on Save but not on Test.
        form.AddEventPreventDefaultAttribute(211, "onsubmit", true);

        // Name and interface
        form.OpenElement(212, "div");
        form.AddAttribute(213, "class", "form-columns");
        form.OpenElement(214, "label");
        form.AddAttribute(215, "class", "field");
        form.AddContent(216, Look["AiServerName"]);
        form.OpenElement(217, "input");
        form.AddAttribute(218, "required");
        form.AddAttribute(219, "maxlength", "100");
        form.AddAttribute(220, "value", BindConverter.FormatValue(draft.Name));
        form.AddAttribute(221, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Name = value, draft.Name));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();
        form.OpenElement(223, "label");
        form.AddAttribute(224, "class", "field");
        form.AddContent(225, Look["AiServerInterface"]);
        form.OpenElement(227, "select");
        form.AddAttribute(228, "value", BindConverter.FormatValue(draft.Interface));
        // Changing the interface also changes the address placeholder, since Placeholder reads
        // draft.Interface on the next render.
        form.AddAttribute(229, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Interface = value, draft.Interface));
        form.SetUpdatesAttributeName("value");
        foreach (string kind in AiInterfaces.All)
        {
            form.OpenElement(230, "option");
            form.AddAttribute(231, "value", kind);
            form.AddContent(232, Look["AiInterface_" + kind]);
            form.CloseElement();
        }
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();

        // Address
        form.OpenElement(234, "label");
        form.AddAttribute(235, "class", "field");
        form.AddContent(236, Look["AiServerAddress"]);
        form.OpenElement(237, "input");
        form.AddAttribute(238, "required");
        form.AddAttribute(239, "maxlength", "500");
        form.AddAttribute(240, "type", "url");
        // The placeholder is only a hint. An empty address still fails the required check on Save.
        form.AddAttribute(241, "placeholder", Placeholder);
        form.AddAttribute(242, "value", BindConverter.FormatValue(draft.Address));
        form.AddAttribute(243, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Address = value, draft.Address));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();

        // Model and profile
        form.OpenElement(245, "div");
        form.AddAttribute(246, "class", "form-columns");
        form.OpenElement(247, "label");
        form.AddAttribute(248, "class", "field");
        form.AddContent(249, Look["AiServerModel"]);
        form.OpenElement(250, "input");
        form.AddAttribute(251, "required");
        form.AddAttribute(252, "maxlength", "200");
        form.AddAttribute(253, "placeholder", "qwen3-vl:8b-instruct-q4_K_M");
        form.AddAttribute(254, "value", BindConverter.FormatValue(draft.Model));
        // Bound on input rather than change, so the profile suggestion and its marker in the list
        // follow each keystroke.
        form.AddAttribute(255, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            draft.Model = value;
            ModelChanged();
        }, draft.Model));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();
        form.OpenElement(257, "label");
        form.AddAttribute(258, "class", "field");
        form.AddContent(259, Look["AiServerProfile"]);
        form.OpenElement(261, "select");
        form.AddAttribute(262, "value", BindConverter.FormatValue(draft.Profile));
        form.AddAttribute(263, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Profile = value, draft.Profile));
        form.SetUpdatesAttributeName("value");
        foreach (string profile in AiProfiles.All)
        {
            form.OpenElement(264, "option");
            form.AddAttribute(265, "value", profile);
            form.AddContent(266, Look["AiProfile_" + profile]);
            // The option matching the current suggestion gets a marker appended, whether or not it
            // is selected.
            form.AddContent(267, profile == Suggestion ? " " + Look["AiProfileSuggested"] : "");
            form.CloseElement();
        }
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();

        form.OpenElement(269, "p");
        form.AddAttribute(270, "class", "field-hint");
        // The hint under the selector follows the chosen profile through a key built from its
        // name.
        form.AddContent(271, Look["AiProfileHint_" + draft.Profile]);
        form.CloseElement();

        // Concurrency
        form.OpenElement(273, "div");
        form.AddAttribute(274, "class", "form-columns");
        form.OpenElement(275, "label");
        form.AddAttribute(276, "class", "field");
        form.AddContent(277, Look["AiServerMaxConcurrent"]);
        form.OpenElement(278, "input");
        form.AddAttribute(279, "type", "number");
        form.AddAttribute(280, "min", "1");
        form.AddAttribute(281, "max", "64");
        form.AddAttribute(282, "required");
        // The number is formatted and parsed with the invariant culture so the value of a number
        // input stays in plain digits in every page culture.
        form.AddAttribute(283, "value", BindConverter.FormatValue(draft.MaxConcurrent, CultureInfo.InvariantCulture));
        form.AddAttribute(284, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.MaxConcurrent = value, draft.MaxConcurrent, CultureInfo.InvariantCulture));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();

        // Key
        bool hasKey = editing?.HasKey ?? false;
        form.OpenElement(286, "label");
        form.AddAttribute(287, "class", "field");
        form.AddContent(288, Look[hasKey ? "AiServerKeyKeep" : "AiServerKey"]);
        form.OpenElement(289, "input");
        form.AddAttribute(290, "type", "password");
        form.AddAttribute(291, "maxlength", "500");
        // Asks the browser not to fill in a saved password, which would otherwise be sent as this
        // server's key.
        form.AddAttribute(292, "autocomplete", "new-password");
        form.AddAttribute(293, "value", BindConverter.FormatValue(draft.Key));
        form.AddAttribute(294, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Key = value, draft.Key));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();
        if (hasKey)
        {
            form.OpenElement(295, "label");
            form.AddAttribute(296, "class", "storage-toggle");
            form.OpenElement(297, "input");
            form.AddAttribute(298, "type", "checkbox");
            form.AddAttribute(299, "checked", BindConverter.FormatValue(draft.RemoveKey));
            form.AddAttribute(300, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.RemoveKey = value, draft.RemoveKey));
            form.SetUpdatesAttributeName("checked");
            form.CloseElement();
            form.AddContent(301, " ");
            form.AddContent(302, Look["AiServerRemoveKey"]);
            form.CloseElement();
        }

        // Enabled
        form.OpenElement(303, "label");
        form.AddAttribute(304, "class", "storage-toggle");
        form.OpenElement(305, "input");
        form.AddAttribute(306, "type", "checkbox");
        form.AddAttribute(307, "checked", BindConverter.FormatValue(draft.Enabled));
        form.AddAttribute(308, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Enabled = value, draft.Enabled));
        form.SetUpdatesAttributeName("checked");
        form.CloseElement();
        form.AddContent(309, " ");
        form.AddContent(310, Look["AiServerEnabled"]);
        form.CloseElement();

        // Tenants
        form.OpenElement(312, "fieldset");
        form.AddAttribute(313, "class", "location-editor provider-options");
        form.OpenElement(314, "legend");
        form.AddContent(315, Look["AiServerTenants"]);
        form.CloseElement();
        // One checkbox per tenant the page reports. SetKey ties each label to the tenant id, so
        // the diff keeps the right box checked when the list changes between renders.
        foreach (TenantOption option in page!.Tenants)
        {
            form.OpenElement(316, "label");
            form.AddAttribute(317, "class", "storage-toggle");
            form.SetKey(option.Id);
            form.OpenElement(318, "input");
            form.AddAttribute(319, "type", "checkbox");
            // Checked state is derived from the draft set rather than bound, and ToggleTenant
            // flips membership on each change.
            form.AddAttribute(320, "checked", draft.Tenants.Contains(option.Id));
            form.AddAttribute(321, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleTenant(option.Id)));
            form.CloseElement();
            form.AddContent(322, " ");
            form.AddContent(323, option.Name);
            form.CloseElement();
        }
        form.OpenElement(324, "p");
        form.AddAttribute(325, "class", "field-hint");
        form.AddContent(326, Look["AiServerTenantsHint"]);
        form.CloseElement();
        form.CloseElement();

        // Test result and validation error
        if (test is { } result)
        {
            form.OpenElement(327, "p");
            form.AddAttribute(328, "class", "notice " + (result.Ok ? "success-notice" : "warning-notice"));
            form.AddAttribute(329, "role", "status");
            form.AddContent(330, result.Ok
                ? Look["AiServerTestOk"]
                : SearchTexts.ServerReason(Look, result.Code + (result.Detail != null ? "|" + result.Detail : "")));
            form.CloseElement();
        }
        // Uses role alert so the rejection is announced. It stays until the next dialog is opened,
        // because a later successful save does not clear it.
        if (formError is not null)
        {
            form.OpenElement(331, "p");
            form.AddAttribute(332, "class", "notice error-notice");
            form.AddAttribute(333, "role", "alert");
            form.AddContent(334, formError);
            form.CloseElement();
        }

        // Actions
        form.OpenElement(335, "div");
        form.AddAttribute(336, "class", "wizard-actions");
        form.OpenElement(337, "button");
        form.AddAttribute(338, "class", "secondary-button");
        form.AddAttribute(339, "type", "button");
        form.AddAttribute(340, "disabled", busy);
        form.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        form.AddContent(342, Look["Cancel"]);
        form.CloseElement();
        form.OpenElement(344, "button");
        form.AddAttribute(345, "class", "secondary-button");
        form.AddAttribute(346, "type", "button");
        // Test is a plain button, so it skips browser validation and runs with whatever the draft
        // holds.
        form.AddAttribute(347, "disabled", busy);
        form.AddAttribute(348, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
        form.OpenComponent<Glyph>(349);
        form.AddComponentParameter(350, "Name", "arrow");
        form.CloseComponent();
        form.AddContent(351, " ");
        form.AddContent(352, Look["AiServerTest"]);
        form.CloseElement();
        form.OpenElement(354, "button");
        form.AddAttribute(355, "class", "primary-button");
        form.AddAttribute(356, "type", "submit");
        form.AddAttribute(357, "disabled", busy);
        form.OpenComponent<Glyph>(358);
        form.AddComponentParameter(359, "Name", "check");
        form.CloseComponent();
        form.AddContent(360, " ");
        form.AddContent(361, Look["Save"]);
        form.CloseElement();
        form.CloseElement();

        form.CloseElement();
    }

    /// <summary>
    /// Loads once before the first full render, then starts polling with the token this page owns.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        lifetime = new CancellationTokenSource();
        var token = lifetime.Token;
        await LoadAsync();

        // Configuration that changes by itself is shown, not driven by clicks:
        // a server that goes away, or one whose evaluation finishes from
        // another screen, must appear without a reload.
        _ = PollAsync(token);
    }

    /// <summary>
    /// Re-reads the catalogue every ten seconds.
    /// Skipped while a dialog or a request is in flight, so the operator is
    /// never reset under their hands.
    /// </summary>
    private async Task PollAsync(CancellationToken token)
    {
        // Disposed when the loop ends, whether by cancellation or otherwise.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            // Cancellation makes WaitForNextTickAsync throw instead of returning false. The filter
            // below swallows only that case, so other failures still surface from the task.
            while (await timer.WaitForNextTickAsync(token))
            {
                await InvokeAsync(async () =>
                {
                    if (dialog != Dialog.None || busy) return;
                    await LoadAsync();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>Re-reads the catalogue.</summary>
    private async Task LoadAsync()
    {
        page = await Client.LoadAiServersAsync();
        // A null result counts as unavailable, and the empty state then shows the admins-only
        // text.
        unavailable = page is null;

        // A selected id that no longer exists is dropped. When page is null, the selection is
        // kept, so a row reselects itself if a later read brings it back.
        if (selected is { } id && page is not null
            && page.Servers.All(x => x.Id != id))
        {
            selected = null;
        }
    }

    /// <summary>Opens an empty draft in add mode.</summary>
    private void OpenNew()
    {
        editing = null;
        test = null;
        formError = null;
        draft = new Draft();
        followed = draft.Profile;
        dialog = Dialog.Edit;
    }

    /// <summary>Opens the selected row for editing.</summary>
    private void OpenEdit()
    {
        // Works only from a row present on the current page. A stale selection opens nothing.
        AiServerItem? chosen = Current;
        if (chosen is null) return;

        editing = chosen;
        test = null;
        formError = null;
        draft = new Draft
        {
            Name = chosen.Name,
            Address = chosen.Address,
            Interface = chosen.Interface,
            Model = chosen.Model,
            Enabled = chosen.Enabled,
            MaxConcurrent = chosen.MaxConcurrent,
            Tenants = chosen.TenantIds.ToHashSet(),
            Profile = chosen.Profile,
        };
        // Following starts from what the stored model suggests. If the saved profile equals that
        // suggestion, editing the model keeps adjusting the profile; if the operator chose
        // something else earlier, that choice is left alone.
        followed = Suggestion;
        dialog = Dialog.Edit;
    }

    /// <summary>Closes the dialog unchanged.</summary>
    private void Close() => dialog = Dialog.None;

    /// <summary>Offers or withdraws the server from one tenant.</summary>
    private void ToggleTenant(long id)
    {
        // Add returns false when the id is already there, which means the box was unticked, so the
        // id is removed instead. For example, {3} toggled with 3 becomes {}, and toggled with 5
        // becomes {3, 5}.
        if (!draft.Tenants.Add(id))
        {
            draft.Tenants.Remove(id);
        }
    }

    /// <summary>The draft as the boundary's input record.</summary>
    private AiServerInput Input() => new(
        draft.Name, draft.Address, draft.Interface, draft.Model, draft.Key,
        draft.RemoveKey, draft.Enabled, draft.MaxConcurrent,
        draft.Tenants.ToList(), draft.Profile);

    /// <summary>
    /// The profile this model's name suggests — only ever a prefilled
    /// suggestion; the operator picks the real value. The listed parameter
    /// counts from 70B up are "large"; the Qwen3-VL thinking variants get
    /// their own profile; the other supported families map directly.
    /// </summary>
    private string Suggestion
    {
        get => Suggest(draft.Model);
    }

    /// <summary>
    /// Re-suggests the profile when the operator changes the model — but only
    /// while the profile still equals the last suggestion. Picking a profile
    /// ends the following.
    /// </summary>
    private void ModelChanged()
    {
        string suggested = Suggestion;
        if (draft.Profile == followed) draft.Profile = suggested;
        followed = suggested;
    }

    /// <summary>
    /// Works on the lower-cased name, and the first matching rule wins, so the "Large" check comes
    /// before any family rule. An empty name falls through to "General".
    /// </summary>
    private static string Suggest(string model)
    {
        string lowered = model.ToLowerInvariant();
        // A listed count followed by "b" must start the text or follow a non-digit, so
        // "llama3.3:70b" is "Large" while "170b" is not. The name fragments match anywhere, so
        // "qwen3-vl-large" is also "Large" rather than "Qwen3VL".
        if (Regex.IsMatch(lowered, @"(^|[^\d])(70|72|90|110|120|123|235|405)b|gpt-oss|maverick|scout|-large"))
            return "Large";

        // Both spellings are accepted. A "thinking" anywhere in the name picks the thinking
        // profile, so "qwen3-vl:8b-thinking" gives "Qwen3VLThinking".
        if (lowered.Contains("qwen3-vl") || lowered.Contains("qwen3vl"))
            return lowered.Contains("thinking") ? "Qwen3VLThinking" : "Qwen3VL";

        // Qwen2.5-VL names are given the same profile as Qwen3-VL.
        if (lowered.Contains("qwen2.5vl") || lowered.Contains("qwen2.5-vl")) return "Qwen3VL";
        if (lowered.Contains("gemma3") || lowered.Contains("gemma-3")) return "Gemma3";
        if (lowered.Contains("mistral-small")) return "MistralSmall";

        return "General";
    }

    /// <summary>Asks the backend to evaluate the selected server.</summary>
    private async Task EvaluateAsync()
    {
        AiServerItem? chosen = Current;
        // A selection that has vanished makes the button do nothing.
        if (chosen is null) return;

        WorkspaceAction result = await Client!.EvaluateAiServerAsync(chosen.Id);
        notice = Look!["WorkspaceAction_" + result.Code];
        await LoadAsync();
    }

    /// <summary>Tries the typed address with the typed key, saving nothing.</summary>
    private async Task TestAsync()
    {
        busy = true;
        try
        {
            test = await Client.TestAiServerAsync(editing?.Id, Input());
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>Adds or updates the server, reporting a validation failure
    /// quietly inside the dialog.</summary>
    private async Task SaveAsync()
    {
        busy = true;
        try
        {
            WorkspaceAction saved = await Client.SaveAiServerAsync(editing?.Id, Input());
            if (saved.Code != "Saved")
            {
                formError = Look!["WorkspaceAction_" + saved.Code];
                // The finally block still clears busy on this early return.
                return;
            }

            notice = Look!["WorkspaceAction_Saved"];
            // When the backend returns an id, for example for a newly added row, that row becomes
            // selected. Otherwise the previous selection is kept.
            selected = saved.Id ?? selected;
            dialog = Dialog.None;
            // The dialog is already closed at this point, so this read is not blocked by the same
            // checks the polling loop uses.
            await LoadAsync();
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>Removes the selected row.</summary>
    private async Task DeleteAsync()
    {
        // The row is resolved again here, so a selection that vanished since the dialog opened
        // turns the click into a no-op.
        AiServerItem? doomed = Current;
        if (doomed is null) return;

        busy = true;
        try
        {
            WorkspaceAction result = await Client.DeleteAiServerAsync(doomed.Id);
            notice = Look!["WorkspaceAction_" + result.Code];
            dialog = Dialog.None;
            // Cleared before the reload so the toolbar and the details block drop the deleted row
            // at once.
            selected = null;
            await LoadAsync();
        }
        finally
        {
            busy = false;
        }
    }
    /// <summary>Stops availability checks when the page closes.</summary>
    public void Dispose()
    {
        lifetime?.Cancel();
        lifetime?.Dispose();
    }
}
