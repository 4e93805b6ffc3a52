/*
 * Renders an admin page that lists engine instances fetched through Client, with a toolbar to
 * edit, inspect or delete the selected one and warning notices derived from the loaded list. All
 * state lives in fields: page holds the list, selected the chosen id, dialog the open modal, and
 * the edit form values copied out of details by OpenEditAsync. OnInitializedAsync loads once and
 * then starts a loop that reloads every ten seconds until Dispose cancels it. LoadAsync numbers
 * its calls so a slow response cannot overwrite a newer one. Save and delete run under the busy
 * flag and reload the list once they succeed.
 */
namespace Ixvotix.Frontend.Shared.Pages;

using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Implements IDisposable so that Dispose can cancel the polling loop started in OnInitializedAsync
/// when the component is removed.
/// </summary>
[Route("/engines")]
public class Engines : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the text lookups (indexer, Format, Time) and the Culture used for numbers shown to
    /// the user; the null! default only quiets nullability, because the real value arrives as a
    /// cascading parameter.
    /// </summary>
    [CascadingParameter] private Appearance Look { get; set; } = null!;
    [Inject] private IIxvotixClient Client { get; set; } = null!;

    /// <summary>
    /// The last list returned by LoadAsync. It is null both before the first load finishes and
    /// after a load that returned null, and the unavailable flag tells these two cases apart.
    /// </summary>
    private EnginePage? page;
    /// <summary>
    /// The full record of the engine last fetched by LoadDetailsAsync. The Edit and Details dialogs
    /// read it, and SaveAsync takes the engine id to save from it rather than from the current
    /// selection.
    /// </summary>
    private EngineDetails? details;
    /// <summary>
    /// selected is the id picked in the table. tenant is the edit form's choice, where null stands
    /// for the empty first option, which is labelled with the all tenants text.
    /// </summary>
    private long? selected, tenant;
    /// <summary>
    /// request counts LoadAsync calls so late responses can be recognised. jobs and instances are
    /// edit form values, and OpenEditAsync overwrites these defaults each time it fills the form.
    /// </summary>
    private int request, jobs = 4, instances = 1;
    /// <summary>
    /// Null leaves the thread count automatic, both in the form's placeholder and in the
    /// EngineChange sent on save.
    /// </summary>
    private int? threads;
    /// <summary>
    /// enabled and draining back the form checkboxes. unavailable records that the last load
    /// returned null. busy is true while a save or delete call runs, and it blocks polling, Close
    /// and repeated submits.
    /// </summary>
    private bool enabled, draining, unavailable, busy;
    /// <summary>
    /// notice is the page-level status line. formError shows inside whichever Edit or Delete dialog
    /// is open; it is cleared when one of them opens and when a provider is toggled.
    /// </summary>
    private string? notice, formError;
    private string name = "", mode = "Exclusive";
    /// <summary>
    /// Selects the modal that BuildRenderTree draws; its default value is Dialog.None.
    /// </summary>
    private Dialog dialog;
    /// <summary>
    /// Holds the provider ids ticked in the edit form, compared ordinally, so ids that differ only
    /// in letter case are separate entries.
    /// </summary>
    private readonly HashSet<string> providers = new(StringComparer.Ordinal);
    /// <summary>
    /// Created in OnInitializedAsync and cancelled in Dispose to stop PollAsync. It stays null
    /// until initialization begins.
    /// </summary>
    private CancellationTokenSource? lifetime;

    /// <summary>
    /// Resolved again on every access, so it is null when nothing is selected, no list is loaded,
    /// or the selected engine is missing from the latest load.
    /// </summary>
    private EngineInfo? Current => page?.Engines.FirstOrDefault(x => x.Id == selected);

    /// <summary>
    /// Builds the heading, toolbar, notices, engine table and at most one modal by hand. Blazor's
    /// diffing needs each sequence number to stay tied to its place in the source, so numbers
    /// inside loops repeat on every pass, and the provider options add SetKey so they are matched
    /// by id. The render is a pure read of the fields; all changes happen in the handlers below.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            // The tab title is the translated Engines text followed by a fixed product suffix.
            title.AddContent(2, Look["Engines"]);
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
        builder.AddContent(11, Look["SystemMenu"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "h1");
        builder.AddContent(14, Look["Engines"]);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "muted");
        builder.AddContent(18, Look["EnginesIntro"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "class", "panel workspace-panel catalog-panel");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "catalog-toolbar");
        builder.AddAttribute(24, "role", "toolbar");
        builder.AddAttribute(25, "aria-label", Look["EngineToolbar"]);
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "toolbar-buttons");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "secondary-button");
        // Blazor leaves a boolean attribute out when its value is false, so these expressions
        // alone decide whether a button can be clicked. The check page?.CanEdit != true also
        // disables editing while no page is loaded.
        builder.AddAttribute(31, "disabled", Current is null || page?.CanEdit != true);
        builder.AddAttribute(32, "title", Look["EngineEdit"]);
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEditAsync));
        builder.OpenComponent<Glyph>(34);
        builder.AddComponentParameter(35, "Name", "edit");
        builder.CloseComponent();
        builder.AddContent(36, " ");
        builder.OpenElement(37, "span");
        builder.AddContent(38, Look["Edit"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n");

        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "class", "secondary-button");
        // Details needs only a selection, not edit rights, because viewing changes nothing.
        builder.AddAttribute(43, "disabled", Current is null);
        builder.AddAttribute(44, "title", Look["ShowDetails"]);
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDetailsAsync));
        builder.OpenComponent<Glyph>(46);
        builder.AddComponentParameter(47, "Name", "info");
        builder.CloseComponent();
        builder.AddContent(48, " ");
        builder.OpenElement(49, "span");
        builder.AddContent(50, Look["Details"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n");

        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "type", "button");
        builder.AddAttribute(54, "class", "secondary-button danger-button");
        // The pattern Current is not { Online: false } is true when nothing is selected or the
        // selected engine is online. Deletion is therefore offered only for an engine that is
        // offline, and only when the page allows edits.
        builder.AddAttribute(55, "disabled", Current is not { Online: false } || page?.CanEdit != true);
        builder.AddAttribute(56, "title", Look["EngineDelete"]);
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDelete));
        builder.OpenComponent<Glyph>(58);
        builder.AddComponentParameter(59, "Name", "trash");
        builder.CloseComponent();
        builder.AddContent(60, " ");
        builder.OpenElement(61, "span");
        builder.AddContent(62, Look["Delete"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The notice stays on screen until a later action replaces it, because polling never
        // clears it.
        if (notice is not null)
        {
            builder.OpenElement(63, "p");
            builder.AddAttribute(64, "class", "notice");
            builder.AddAttribute(65, "role", "status");
            builder.AddContent(66, notice);
            builder.CloseElement();
        }

        if (page is null)
        {
            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "class", "muted section-empty");
            builder.AddAttribute(69, "role", "status");
            // With no page, the text depends on whether a load has already come back null; before
            // the first response unavailable is still false, so Loading shows.
            builder.AddContent(70, Look[unavailable ? "EnginesNoAccess" : "Loading"]);
            builder.CloseElement();
        }
        else if (page.Engines.Count == 0)
        {
            builder.OpenElement(71, "p");
            builder.AddAttribute(72, "class", "muted section-empty");
            builder.AddContent(73, Look["NoEngines"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<CatalogTable<EngineInfo>>(74);
            // The table receives the same list instance that page holds, so a reload that replaces
            // page also gives the table new items.
            builder.AddComponentParameter(75, "Items", page.Engines);
            builder.AddComponentParameter(76, "IdOf", (Func<EngineInfo, long>)(x => x.Id));
            builder.AddComponentParameter(77, "Selected", selected);
            builder.AddComponentParameter(78, "Label", Look["Engines"]);
            // The table reports selection changes here. Because the field is set inside an
            // EventCallback, the component re-renders and the toolbar buttons update.
            builder.AddComponentParameter(79, "SelectedChanged", EventCallback.Factory.Create<long?>(this, (long? id) => selected = id));
            // The id the table passes is ignored; OpenDetailsAsync works from Current, which is
            // resolved from selected.
            builder.AddComponentParameter(80, "Opened", EventCallback.Factory.Create<long>(this, _ => OpenDetailsAsync()));
            builder.AddAttribute(81, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(82, "th");
                header.AddAttribute(83, "scope", "col");
                header.AddContent(84, Look["EngineName"]);
                header.CloseElement();
                header.OpenElement(85, "th");
                header.AddAttribute(86, "scope", "col");
                header.AddContent(87, Look["Status"]);
                header.CloseElement();
                header.AddMarkupContent(88, "\n");
                header.OpenElement(89, "th");
                header.AddAttribute(90, "scope", "col");
                header.AddContent(91, Look["EngineServes"]);
                header.CloseElement();
                header.OpenElement(92, "th");
                header.AddAttribute(93, "scope", "col");
                header.AddContent(94, Look["EngineHardware"]);
                header.CloseElement();
                header.AddMarkupContent(95, "\n");
                header.OpenElement(96, "th");
                header.AddAttribute(97, "scope", "col");
                header.AddContent(98, Look["EngineSettings"]);
                header.CloseElement();
                header.OpenElement(99, "th");
                header.AddAttribute(100, "scope", "col");
                header.AddContent(101, Look["EngineDetectionSize"]);
                header.CloseElement();
                header.AddMarkupContent(102, "\n");
                header.OpenElement(103, "th");
                header.AddAttribute(104, "scope", "col");
                header.AddContent(105, Look["EngineActivity"]);
                header.CloseElement();
            }));
            builder.AddAttribute(106, "Row", (RenderFragment<EngineInfo>)(context => row =>
            {
                row.OpenElement(107, "td");
                row.OpenElement(108, "strong");
                row.AddContent(109, context.Name);
                row.CloseElement();
                row.AddMarkupContent(110, "<br>");
                row.OpenElement(111, "small");
                row.AddAttribute(112, "class", "muted");
                row.AddContent(113, context.Host ?? "–");
                row.CloseElement();
                row.CloseElement();
                row.AddMarkupContent(114, "\n");

                row.OpenElement(115, "td");
                row.OpenElement(116, "span");
                row.AddAttribute(117, "class", "status-pill");
                // The same State string serves as the styling attribute and as the suffix of a
                // text key, for example "Working" looks up EngineState_Working.
                row.AddAttribute(118, "data-state", State(context));
                row.AddContent(119, Look["EngineState_" + State(context)]);
                row.CloseElement();
                // A semantic pill appears only when the page has semantic search on and the engine
                // is in any state other than "Supported".
                if (page is { SemanticEnabled: true } && context.SemanticState != "Supported")
                {
                    // Only "Checking" gets the Processing style and the checking text. Any other
                    // value, including unexpected ones, is styled as Failed and labelled
                    // unsupported.
                    var checking = context.SemanticState == "Checking";
                    row.AddMarkupContent(120, "<br>");
                    row.OpenElement(121, "span");
                    row.AddAttribute(122, "class", "status-pill semantic-pill");
                    row.AddAttribute(123, "data-state", checking ? "Processing" : "Failed");
                    row.AddAttribute(124, "title", SearchTexts.SemanticReason(Look, context.SemanticReason));
                    row.OpenComponent<Glyph>(125);
                    row.AddComponentParameter(126, "Name", "alert");
                    row.CloseComponent();
                    row.AddMarkupContent(127, "\n");
                    row.AddContent(128, Look[checking ? "SemanticChecking" : "SemanticUnsupported"]);
                    row.CloseElement();
                }
                row.CloseElement();
                row.AddMarkupContent(129, "\n");

                row.OpenElement(130, "td");
                // A null TenantName means the engine is not tied to one tenant, so the all tenants
                // text is shown.
                row.AddContent(131, context.TenantName ?? Look["EngineAllTenants"]);
                row.CloseElement();
                row.AddMarkupContent(132, "\n");

                row.OpenElement(133, "td");
                row.AddContent(134, HardwareText(context));
                row.CloseElement();
                row.AddMarkupContent(135, "\n");

                row.OpenElement(136, "td");
                // Fills the settings template with parallel jobs, instances and threads; a null
                // thread count shows the Automatic text, and other values are formatted in the
                // page culture.
                row.AddContent(137, Look.Format("EngineSettingsValue", context.ParallelJobs, context.Instances,
                    context.Threads?.ToString(Look.Culture) ?? Look["Automatic"]));
                row.CloseElement();
                row.AddMarkupContent(138, "\n");

                row.OpenElement(139, "td");
                // Engines that limit detection get a highlighted pill using the Draining style,
                // while the others show the same text plainly.
                if (context.LimitsDetection)
                {
                    row.OpenElement(140, "span");
                    row.AddAttribute(141, "class", "status-pill");
                    row.AddAttribute(142, "data-state", "Draining");
                    row.OpenComponent<Glyph>(143);
                    row.AddComponentParameter(144, "Name", "alert");
                    row.CloseComponent();
                    row.AddContent(145, " ");
                    row.AddContent(146, DetectionText(context));
                    row.CloseElement();
                }
                else
                {
                    row.AddContent(147, DetectionText(context));
                }
                row.CloseElement();
                row.AddMarkupContent(148, "\n");

                row.OpenElement(149, "td");
                // An engine with an activity shows the text under the key "Run" plus the activity
                // type, followed by the tenant name; an idle engine shows a dash.
                row.AddContent(150, context.ActivityType is { } activity
                    ? Look["Run" + activity] + " · " + context.ActivityTenant
                    : "–");
                row.CloseElement();
            }));
            builder.CloseComponent();
        }

        if (page is { } loaded)
        {
            // Collects the names of every engine whose version EngineRules.SameVersion does not
            // match the web version; one notice then lists them all, joined by commas.
            var outdated = loaded.Engines
                .Where(x => !EngineRules.SameVersion(x.Version, loaded.WebVersion))
                .Select(x => x.Name)
                .ToList();
            if (outdated.Count > 0)
            {
                builder.OpenElement(151, "p");
                builder.AddAttribute(152, "class", "notice warning-notice");
                builder.AddAttribute(153, "role", "status");
                builder.OpenComponent<Glyph>(154);
                builder.AddComponentParameter(155, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(156, " ");
                // A null WebVersion is passed as an empty string so the template still formats.
                builder.AddContent(157, Look.Format("EngineVersionDiffers", string.Join(", ", outdated), loaded.WebVersion ?? ""));
                builder.CloseElement();
            }

            // Disks may be null. The { Count: > 0 } pattern skips both a null list and an empty
            // one, and each low disk then gets its own notice.
            var lowDisks = loaded.Disks?.Where(x => x.Low).ToList();
            if (lowDisks is { Count: > 0 })
            {
                foreach (var disk in lowDisks)
                {
                    builder.OpenElement(158, "p");
                    builder.AddAttribute(159, "class", "notice warning-notice");
                    builder.AddAttribute(160, "role", "status");
                    builder.OpenComponent<Glyph>(161);
                    builder.AddComponentParameter(162, "Name", "alert");
                    builder.CloseComponent();
                    builder.AddContent(163, " ");
                    // Bytes are divided by 2^30. For example, 5368709120 free becomes "5.0" and
                    // 107374182400 total becomes "100". When no loaded engine has the disk's
                    // EngineId, the name slot is left empty.
                    builder.AddContent(164, Look.Format("EngineDiskLow",
                        loaded.Engines.FirstOrDefault(x => x.Id == disk.EngineId)?.Name ?? "",
                        (disk.FreeBytes / 1073741824d).ToString("0.0", Look.Culture),
                        (disk.TotalBytes / 1073741824d).ToString("0", Look.Culture)));
                    builder.CloseElement();
                }
            }

            if (loaded.SemanticEnabled)
            {
                // Only the exact state "Unsupported" is listed here, while table rows flag every
                // state other than "Supported", so engines still checking appear in rows but not
                // in this list.
                var unsupported = loaded.Engines.Where(x => x.SemanticState == "Unsupported").ToList();
                if (unsupported.Count > 0)
                {
                    builder.OpenElement(165, "p");
                    builder.AddAttribute(166, "class", "notice warning-notice danger-notice");
                    // Unlike the other notices, this one uses the alert role, so assistive
                    // technology announces it at once.
                    builder.AddAttribute(167, "role", "alert");
                    builder.OpenComponent<Glyph>(168);
                    builder.AddComponentParameter(169, "Name", "alert");
                    builder.CloseComponent();
                    builder.AddContent(170, " ");
                    builder.AddContent(171, Look["SemanticUnsupportedHint"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(172, "\n");
                    builder.OpenElement(173, "ul");
                    builder.AddAttribute(174, "class", "notice-list");
                    foreach (var engine in unsupported)
                    {
                        builder.OpenElement(175, "li");
                        builder.OpenElement(176, "strong");
                        builder.AddContent(177, engine.Name);
                        builder.CloseElement();
                        builder.AddContent(178, ": ");
                        builder.AddContent(179, SearchTexts.SemanticReason(Look, engine.SemanticReason));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            // Every engine that limits detection shares a single hint; the table rows show which
            // engines they are.
            if (loaded.Engines.Any(x => x.LimitsDetection))
            {
                builder.OpenElement(180, "p");
                builder.AddAttribute(181, "class", "notice warning-notice");
                builder.AddAttribute(182, "role", "status");
                builder.OpenComponent<Glyph>(183);
                builder.AddComponentParameter(184, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(185, " ");
                builder.AddContent(186, Look["EngineDetectionLimitedHint"]);
                builder.CloseElement();
            }
        }

        builder.OpenElement(187, "p");
        builder.AddAttribute(188, "class", "field-hint");
        builder.AddContent(189, Look["EnginesHint"]);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Each dialog draws only when its data is present: Edit and Details need details, and
        // Delete needs Current. If that data is missing, nothing is drawn even though dialog keeps
        // its value.
        if (dialog == Dialog.Edit && details is { } edited)
        {
            builder.OpenComponent<ModalDialog>(190);
            builder.AddComponentParameter(191, "Title", Look.Format("EngineEditTitle", edited.Engine.Name));
            builder.AddComponentParameter(192, "Busy", busy);
            // Closing routes through Close, which ignores the request while busy, so the dialog
            // cannot be dismissed in the middle of a save.
            builder.AddComponentParameter(193, "Closed", EventCallback.Factory.Create(this, Close));
            builder.AddComponentParameter(194, "CssClass", "engine-dialog");
            builder.AddAttribute(195, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenElement(196, "form");
                form.AddAttribute(197, "class", "dialog-form");
                // The browser checks required, maxlength, min and max before it raises submit.
                // Preventing the default then keeps the page from navigating, and SaveAsync runs
                // instead.
                form.AddAttribute(198, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
                form.AddEventPreventDefaultAttribute(199, "onsubmit", true);

                form.OpenElement(200, "div");
                form.AddAttribute(201, "class", "field");
                form.OpenElement(202, "label");
                form.AddAttribute(203, "for", "engine-name");
                form.AddContent(204, Look["EngineName"]);
                form.CloseElement();
                form.AddMarkupContent(205, "\n");
                form.OpenElement(206, "input");
                form.AddAttribute(207, "id", "engine-name");
                form.AddAttribute(208, "required");
                form.AddAttribute(209, "maxlength", EngineRules.MaximumNameLength);
                form.AddAttribute(210, "value", BindConverter.FormatValue(name));
                // Bound on change rather than on input, so name updates when the field loses focus
                // or is committed, not on every keystroke. SetUpdatesAttributeName tells the
                // renderer that the browser changes this attribute itself.
                form.AddAttribute(211, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => name = value, name));
                form.SetUpdatesAttributeName("value");
                form.CloseElement();
                form.CloseElement();
                form.AddMarkupContent(212, "\n");

                form.OpenElement(213, "label");
                form.AddAttribute(214, "class", "storage-toggle");
                form.OpenElement(215, "input");
                form.AddAttribute(216, "type", "checkbox");
                form.AddAttribute(217, "checked", BindConverter.FormatValue(enabled));
                // Checkbox binding works on the checked attribute; the binder receives the new
                // bool and stores it in the field.
                form.AddAttribute(218, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => enabled = value, enabled));
                form.SetUpdatesAttributeName("checked");
                form.CloseElement();
                form.AddContent(219, " ");
                form.AddContent(220, Look["EngineEnabled"]);
                form.CloseElement();
                form.AddMarkupContent(221, "\n");

                form.OpenElement(222, "label");
                form.AddAttribute(223, "class", "storage-toggle");
                form.OpenElement(224, "input");
                form.AddAttribute(225, "type", "checkbox");
                form.AddAttribute(226, "aria-describedby", "engine-draining-hint");
                form.AddAttribute(227, "checked", BindConverter.FormatValue(draining));
                form.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => draining = value, draining));
                form.SetUpdatesAttributeName("checked");
                form.CloseElement();
                form.AddContent(229, " ");
                form.AddContent(230, Look["EngineDraining"]);
                form.CloseElement();
                form.AddMarkupContent(231, "\n");

                form.OpenElement(232, "p");
                form.AddAttribute(233, "id", "engine-draining-hint");
                form.AddAttribute(234, "class", "field-hint");
                form.AddContent(235, Look["EngineDrainingHint"]);
                form.CloseElement();
                form.AddMarkupContent(236, "\n");

                form.OpenElement(237, "div");
                form.AddAttribute(238, "class", "form-columns");

                form.OpenElement(239, "div");
                form.AddAttribute(240, "class", "field");
                form.OpenElement(241, "label");
                form.AddAttribute(242, "for", "engine-tenant");
                form.AddContent(243, Look["EngineServes"]);
                form.CloseElement();
                form.AddMarkupContent(244, "\n");
                form.OpenElement(245, "select");
                form.AddAttribute(246, "id", "engine-tenant");
                form.AddAttribute(247, "aria-describedby", "engine-tenant-hint");
                // The select binds to a nullable long. The first option has no id, and choosing it
                // sets tenant to null, which the rows show as all tenants.
                form.AddAttribute(248, "value", BindConverter.FormatValue(tenant));
                form.AddAttribute(249, "onchange", EventCallback.Factory.CreateBinder(this, (long? value) => tenant = value, tenant));
                form.SetUpdatesAttributeName("value");
                form.OpenElement(250, "option");
                form.AddAttribute(251, "value");
                form.AddContent(252, Look["EngineAllTenants"]);
                form.CloseElement();
                // The tenant choices come from details, so the list matches the engine that was
                // loaded for editing.
                foreach (var option in edited.Tenants)
                {
                    form.OpenElement(253, "option");
                    form.AddAttribute(254, "value", option.Id);
                    form.AddContent(255, option.Name);
                    form.CloseElement();
                }
                form.CloseElement();
                form.AddMarkupContent(256, "\n");
                form.OpenElement(257, "span");
                form.AddAttribute(258, "id", "engine-tenant-hint");
                form.AddAttribute(259, "class", "field-hint");
                form.AddContent(260, Look["EngineServesHint"]);
                form.CloseElement();
                form.CloseElement();
                form.AddMarkupContent(261, "\n");

                form.OpenElement(262, "div");
                form.AddAttribute(263, "class", "field");
                form.OpenElement(264, "label");
                form.AddAttribute(265, "for", "engine-mode");
                form.AddContent(266, Look["EngineMode"]);
                form.CloseElement();
                form.AddMarkupContent(267, "\n");
                form.OpenElement(268, "select");
                form.AddAttribute(269, "id", "engine-mode");
                form.AddAttribute(270, "aria-describedby", "engine-mode-hint");
                // The option values "Exclusive" and "Shared" are the same strings that
                // OpenEditAsync copies from Engine.Mode, and the Details dialog uses them as the
                // suffix of EngineMode_ text keys.
                form.AddAttribute(271, "value", BindConverter.FormatValue(mode));
                form.AddAttribute(272, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => mode = value, mode));
                form.SetUpdatesAttributeName("value");
                form.OpenElement(273, "option");
                form.AddAttribute(274, "value", "Exclusive");
                form.AddContent(275, Look["EngineMode_Exclusive"]);
                form.CloseElement();
                form.AddMarkupContent(276, "\n");
                form.OpenElement(277, "option");
                form.AddAttribute(278, "value", "Shared");
                form.AddContent(279, Look["EngineMode_Shared"]);
                form.CloseElement();
                form.CloseElement();
                form.AddMarkupContent(280, "\n");
                form.OpenElement(281, "span");
                form.AddAttribute(282, "id", "engine-mode-hint");
                form.AddAttribute(283, "class", "field-hint");
                form.AddContent(284, Look["EngineModeHint"]);
                form.CloseElement();
                form.CloseElement();

                form.CloseElement();
                form.AddMarkupContent(285, "\n");

                form.OpenElement(286, "fieldset");
                form.AddAttribute(287, "class", "location-editor");
                form.OpenElement(288, "legend");
                form.AddAttribute(289, "class", "label");
                form.AddContent(290, Look["PerformanceSettings"]);
                form.CloseElement();
                form.AddMarkupContent(291, "\n");
                form.OpenElement(292, "div");
                form.AddAttribute(293, "class", "form-columns settings-columns");

                form.OpenElement(294, "label");
                form.AddAttribute(295, "class", "field");
                form.AddContent(296, Look["ParallelJobs"]);
                form.OpenElement(297, "input");
                form.AddAttribute(298, "type", "number");
                form.AddAttribute(299, "min", "1");
                form.AddAttribute(300, "max", EngineRules.MaximumParallelJobs);
                form.AddAttribute(301, "required");
                // Number inputs are formatted and parsed in the invariant culture, because the
                // browser's number field always exchanges plain digits, whatever Look.Culture is.
                form.AddAttribute(302, "value", BindConverter.FormatValue(jobs, CultureInfo.InvariantCulture));
                form.AddAttribute(303, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => jobs = value, jobs, CultureInfo.InvariantCulture));
                form.SetUpdatesAttributeName("value");
                form.CloseElement();
                form.CloseElement();
                form.AddMarkupContent(304, "\n");

                form.OpenElement(305, "label");
                form.AddAttribute(306, "class", "field");
                form.AddContent(307, Look["InferenceInstances"]);
                form.OpenElement(308, "input");
                form.AddAttribute(309, "type", "number");
                form.AddAttribute(310, "min", "1");
                form.AddAttribute(311, "max", PerformanceAdjustment.MaximumInstances);
                form.AddAttribute(312, "required");
                form.AddAttribute(313, "value", BindConverter.FormatValue(instances, CultureInfo.InvariantCulture));
                form.AddAttribute(314, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => instances = value, instances, CultureInfo.InvariantCulture));
                form.SetUpdatesAttributeName("value");
                form.CloseElement();
                form.CloseElement();
                form.AddMarkupContent(315, "\n");

                form.OpenElement(316, "label");
                form.AddAttribute(317, "class", "field");
                form.AddContent(318, Look["InferenceThreads"]);
                form.OpenElement(319, "input");
                form.AddAttribute(320, "type", "number");
                form.AddAttribute(321, "min", "1");
                form.AddAttribute(322, "max", PerformanceAdjustment.MaximumThreads);
                form.AddAttribute(323, "placeholder", Look["Automatic"]);
                // Threads binds to a nullable int, so clearing the field stores null and the
                // placeholder shows the Automatic text.
                form.AddAttribute(324, "value", BindConverter.FormatValue(threads, CultureInfo.InvariantCulture));
                form.AddAttribute(325, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => threads = value, threads, CultureInfo.InvariantCulture));
                form.SetUpdatesAttributeName("value");
                form.CloseElement();
                form.CloseElement();

                form.CloseElement();
                form.AddMarkupContent(326, "\n");
                form.OpenElement(327, "p");
                form.AddAttribute(328, "class", "field-hint");
                form.AddContent(329, Look["InferenceHint"]);
                form.CloseElement();
                // Shown only when the engine reports its logical core count; the hint gives that
                // count and EngineRules.JobsPerCore multiplied by it.
                if (edited.Engine.LogicalCores is { } cores)
                {
                    form.OpenElement(330, "p");
                    form.AddAttribute(331, "class", "field-hint");
                    form.AddContent(332, Look.Format("EngineCoresHint", cores, EngineRules.JobsPerCore * cores));
                    form.CloseElement();
                }

                form.OpenElement(333, "div");
                form.AddAttribute(334, "class", "provider-field");
                form.AddAttribute(335, "role", "group");
                form.AddAttribute(336, "aria-labelledby", "engine-providers-label");
                form.AddAttribute(337, "aria-describedby", "engine-providers-hint");
                form.OpenElement(338, "span");
                form.AddAttribute(339, "id", "engine-providers-label");
                form.AddAttribute(340, "class", "label");
                form.AddContent(341, Look["ExecutionProviders"]);
                form.CloseElement();
                form.AddMarkupContent(342, "\n");
                form.OpenElement(343, "div");
                form.AddAttribute(344, "class", "provider-options");
                // Lists each provider the engine can run, plus any provider already ticked even
                // though it is unavailable. That way a ticked provider stays visible and can still
                // be unticked.
                foreach (var provider in InferenceSettings.Providers.Where(x => ProviderAvailable(edited, x.Id) || providers.Contains(x.Id)))
                {
                    var available = ProviderAvailable(edited, provider.Id);
                    form.OpenElement(345, "label");
                    form.AddAttribute(346, "class", "storage-toggle provider-option");
                    // Boolean attributes are left out when false, so data-unavailable appears only
                    // on providers the engine lacks.
                    form.AddAttribute(347, "data-unavailable", !available);
                    // Keying by provider id keeps each checkbox tied to its provider when the
                    // filtered list grows or shrinks between renders.
                    form.SetKey(provider.Id);
                    form.OpenElement(348, "input");
                    form.AddAttribute(349, "type", "checkbox");
                    // The checkbox is not two-way bound: checked is drawn from the set, and
                    // onchange flips the set through ToggleProvider, so the next render shows the
                    // set's state.
                    form.AddAttribute(350, "checked", providers.Contains(provider.Id));
                    form.AddAttribute(351, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleProvider(provider.Id)));
                    form.CloseElement();
                    form.AddMarkupContent(352, "\n");
                    form.AddContent(353, provider.DisplayName);
                    if (!available)
                    {
                        form.OpenElement(354, "small");
                        form.AddAttribute(355, "class", "muted");
                        form.AddContent(356, "(");
                        form.AddContent(357, Look["EngineProviderMissing"]);
                        form.AddContent(358, ")");
                        form.CloseElement();
                    }
                    form.CloseElement();
                }
                form.CloseElement();
                form.AddMarkupContent(359, "\n");
                form.OpenElement(360, "span");
                form.AddAttribute(361, "id", "engine-providers-hint");
                form.AddAttribute(362, "class", "field-hint");
                form.AddContent(363, Look["EngineProvidersHint"]);
                form.CloseElement();
                form.CloseElement();

                form.CloseElement();

                // Shows the error text that SaveAsync looked up from the server's result code,
                // keeping the form open with the user's values intact.
                if (formError is not null)
                {
                    form.OpenElement(364, "p");
                    form.AddAttribute(365, "class", "notice error-notice");
                    form.AddAttribute(366, "role", "alert");
                    form.AddContent(367, formError);
                    form.CloseElement();
                }

                form.OpenElement(368, "div");
                form.AddAttribute(369, "class", "wizard-actions");
                form.OpenElement(370, "button");
                form.AddAttribute(371, "class", "secondary-button");
                form.AddAttribute(372, "type", "button");
                // Both buttons are disabled while busy, and SaveAsync also returns early when
                // busy, so a second submit cannot start another save.
                form.AddAttribute(373, "disabled", busy);
                form.AddAttribute(374, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                form.AddContent(375, Look["Cancel"]);
                form.CloseElement();
                form.AddMarkupContent(376, "\n");
                form.OpenElement(377, "button");
                form.AddAttribute(378, "class", "primary-button");
                form.AddAttribute(379, "type", "submit");
                form.AddAttribute(380, "disabled", busy);
                form.OpenComponent<Glyph>(381);
                form.AddComponentParameter(382, "Name", "check");
                form.CloseComponent();
                form.AddContent(383, " ");
                form.AddContent(384, Look["Save"]);
                form.CloseElement();
                form.CloseElement();

                form.CloseElement();
            }));
            builder.CloseComponent();
        }
        else if (dialog == Dialog.Details && details is { } shown)
        {
            // The details modal takes its fields from the fetched record, not from the list row,
            // so it reflects the engine as it was when the dialog opened.
            var engine = shown.Engine;
            builder.OpenComponent<ModalDialog>(385);
            builder.AddComponentParameter(386, "Title", engine.Name);
            builder.AddComponentParameter(387, "Closed", EventCallback.Factory.Create(this, Close));
            builder.AddComponentParameter(388, "CssClass", "engine-dialog");
            builder.AddAttribute(389, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(390, "dl");
                content.AddAttribute(391, "class", "detail-list");

                content.OpenElement(392, "div");
                content.OpenElement(393, "dt");
                content.AddContent(394, Look["Status"]);
                content.CloseElement();
                content.OpenElement(395, "dd");
                content.OpenElement(396, "span");
                content.AddAttribute(397, "class", "status-pill");
                content.AddAttribute(398, "data-state", State(engine));
                content.AddContent(399, Look["EngineState_" + State(engine)]);
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(400, "\n");

                content.OpenElement(401, "div");
                content.OpenElement(402, "dt");
                content.AddContent(403, Look["EngineAddress"]);
                content.CloseElement();
                content.OpenElement(404, "dd");
                content.AddContent(405, engine.Host ?? "–");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(406, "\n");

                content.OpenElement(407, "div");
                content.OpenElement(408, "dt");
                content.AddContent(409, Look["EngineVersion"]);
                content.CloseElement();
                content.OpenElement(410, "dd");
                content.AddContent(411, engine.Version ?? "–");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(412, "\n");

                content.OpenElement(413, "div");
                content.OpenElement(414, "dt");
                content.AddContent(415, Look["EngineStarted"]);
                content.CloseElement();
                content.OpenElement(416, "dd");
                // Start and last-seen times are formatted by Look.Time through the Time helper.
                content.AddContent(417, Time(engine.StartedAt));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(418, "\n");

                content.OpenElement(419, "div");
                content.OpenElement(420, "dt");
                content.AddContent(421, Look["EngineLastSeen"]);
                content.CloseElement();
                content.OpenElement(422, "dd");
                content.AddContent(423, Time(engine.LastSeen));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(424, "\n");

                content.OpenElement(425, "div");
                content.OpenElement(426, "dt");
                content.AddContent(427, Look["EngineServes"]);
                content.CloseElement();
                content.OpenElement(428, "dd");
                content.AddContent(429, engine.TenantName ?? Look["EngineAllTenants"]);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(430, "\n");

                content.OpenElement(431, "div");
                content.OpenElement(432, "dt");
                content.AddContent(433, Look["EngineMode"]);
                content.CloseElement();
                content.OpenElement(434, "dd");
                // The engine's Mode string picks a text key, for example "Shared" looks up
                // EngineMode_Shared.
                content.AddContent(435, Look["EngineMode_" + engine.Mode]);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(436, "\n");

                content.OpenElement(437, "div");
                content.OpenElement(438, "dt");
                content.AddContent(439, Look["EngineHardware"]);
                content.CloseElement();
                content.OpenElement(440, "dd");
                content.AddContent(441, HardwareText(engine));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(442, "\n");

                content.OpenElement(443, "div");
                content.OpenElement(444, "dt");
                content.AddContent(445, Look["EngineSystem"]);
                content.CloseElement();
                content.OpenElement(446, "dd");
                content.AddContent(447, engine.OperatingSystem ?? "–");
                // AVX and AVX2 support are shown as Yes, No or a dash, through Flag.
                content.AddMarkupContent(448, " · AVX ");
                content.AddContent(449, Flag(engine.Avx));
                content.AddMarkupContent(450, " · AVX2 ");
                content.AddContent(451, Flag(engine.Avx2));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(452, "\n");

                content.OpenElement(453, "div");
                content.OpenElement(454, "dt");
                content.AddContent(455, Look["EngineSettings"]);
                content.CloseElement();
                content.OpenElement(456, "dd");
                content.AddContent(457, Look.Format("EngineSettingsValue", engine.ParallelJobs, engine.Instances,
                    engine.Threads?.ToString(Look.Culture) ?? Look["Automatic"]));
                content.AddMarkupContent(458, " · ");
                // Provider ids are turned into display names, and an id with no known entry is
                // shown as it stands.
                content.AddContent(459, string.Join(", ", engine.Providers.Select(ProviderName)));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(460, "\n");

                content.OpenElement(461, "div");
                content.OpenElement(462, "dt");
                content.AddContent(463, Look["EngineDetectionSize"]);
                content.CloseElement();
                content.OpenElement(464, "dd");
                content.AddContent(465, DetectionText(engine));
                // The time of the last detection size check is appended only when it is known.
                content.AddContent(466, engine.DetectionSizeCheckedAt is { } checkedAt
                    ? " · " + Look.Format("EngineDetectionChecked", Look.Time(checkedAt))
                    : "");
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();

                // The return ends this render fragment early, so an engine with no capabilities
                // shows only the detail list and this message.
                if (shown.Capabilities.Count == 0)
                {
                    content.OpenElement(467, "p");
                    content.AddAttribute(468, "class", "muted");
                    content.AddContent(469, Look["EngineNoCapabilities"]);
                    content.CloseElement();
                    return;
                }

                // GroupBy keeps groups in the order they first appear, and OrderBy is stable, so
                // kinds that share rank 3 keep that order after the known kinds.
                foreach (var group in shown.Capabilities.GroupBy(x => x.Kind).OrderBy(x => KindOrder(x.Key)))
                {
                    content.OpenElement(470, "h3");
                    content.AddContent(471, Look["EngineCapability_" + group.Key]);
                    content.CloseElement();
                    content.AddMarkupContent(472, "\n");
                    content.OpenElement(473, "ul");
                    content.AddAttribute(474, "class", "capability-list");
                    foreach (var capability in group)
                    {
                        content.OpenElement(475, "li");
                        content.AddAttribute(476, "data-available", capability.Available);
                        content.OpenComponent<Glyph>(477);
                        content.AddComponentParameter(478, "Name", capability.Available ? "check" : "close");
                        content.CloseComponent();
                        content.AddMarkupContent(479, "\n");
                        content.OpenElement(480, "span");
                        // Provider and Adapter names are mapped to readable names; names of any
                        // other kind are shown as reported.
                        content.AddContent(481, group.Key switch
                        {
                            "Provider" => ProviderName(capability.Name),
                            "Adapter" => AdapterName(capability.Name),
                            _ => capability.Name,
                        });
                        content.CloseElement();
                        if (capability.Version is { } version)
                        {
                            content.OpenElement(482, "small");
                            content.AddAttribute(483, "class", "muted");
                            content.AddContent(484, version);
                            content.CloseElement();
                        }
                        content.OpenElement(485, "span");
                        content.AddAttribute(486, "class", "sr-only");
                        // Screen readers get an available or missing word, because the check or
                        // close icon carries that meaning only visually.
                        content.AddContent(487, Look[capability.Available ? "EngineCapabilityAvailable" : "EngineCapabilityMissing"]);
                        content.CloseElement();
                        content.CloseElement();
                    }
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
        else if (dialog == Dialog.Delete && Current is { } doomed)
        {
            builder.OpenComponent<ModalDialog>(488);
            builder.AddComponentParameter(489, "Title", Look["EngineDelete"]);
            builder.AddComponentParameter(490, "Busy", busy);
            builder.AddComponentParameter(491, "Closed", EventCallback.Factory.Create(this, Close));
            builder.AddAttribute(492, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(493, "p");
                // The confirmation text names the engine, so the user can see which one will be
                // removed.
                content.AddContent(494, Look.Format("ConfirmDeleteEngine", doomed.Name));
                content.CloseElement();
                if (formError is not null)
                {
                    content.OpenElement(495, "p");
                    content.AddAttribute(496, "class", "notice error-notice");
                    content.AddAttribute(497, "role", "alert");
                    content.AddContent(498, formError);
                    content.CloseElement();
                }
                content.OpenElement(499, "div");
                content.AddAttribute(500, "class", "wizard-actions");
                content.OpenElement(501, "button");
                content.AddAttribute(502, "class", "secondary-button");
                content.AddAttribute(503, "type", "button");
                content.AddAttribute(504, "disabled", busy);
                content.AddAttribute(505, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                content.AddContent(506, Look["Cancel"]);
                content.CloseElement();
                content.AddMarkupContent(507, "\n");
                content.OpenElement(508, "button");
                content.AddAttribute(509, "class", "primary-button danger-button");
                content.AddAttribute(510, "type", "button");
                content.AddAttribute(511, "disabled", busy);
                // The danger button calls DeleteAsync and is disabled while busy.
                content.AddAttribute(512, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
                content.OpenComponent<Glyph>(513);
                content.AddComponentParameter(514, "Name", "trash");
                content.CloseComponent();
                content.AddContent(515, " ");
                content.AddContent(516, Look["Delete"]);
                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Loads the list first, then starts polling without awaiting it, so the polling loop keeps
    /// running after initialization returns.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        lifetime = new CancellationTokenSource();
        // The token is taken before the await, so a Dispose that happens during the first load
        // still cancels the loop that starts after it.
        var token = lifetime.Token;
        await LoadAsync();
        _ = PollAsync(token);
    }

    /// <summary>
    /// Reloads the list every ten seconds until the token is cancelled.
    /// </summary>
    private async Task PollAsync(CancellationToken token)
    {
        // The first tick comes ten seconds after start. PeriodicTimer does not queue missed ticks,
        // so a slow reload delays the next one instead of causing a burst.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                // Timer ticks arrive off the renderer's context, so the reload runs through
                // InvokeAsync, and StateHasChanged must be called because no UI event triggers a
                // render.
                await InvokeAsync(async () =>
                {
                    // While a dialog is open or an action is running, the reload is skipped
                    // entirely, leaving page and Current unchanged under the dialog.
                    if (dialog != Dialog.None || busy) return;
                    await LoadAsync();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Fetches the list and stores it, but only if no newer call has started since this one began.
    /// </summary>
    private async Task LoadAsync()
    {
        // For example, a poll takes sequence 3 and a save then takes 4. If the poll's response
        // comes back after the save's, 3 no longer equals request and the result is dropped.
        var sequence = ++request;
        var value = await Client.LoadEnginesAsync();
        if (sequence != request) return;

        page = value;
        // A null response marks the page as unavailable, which the empty state shows as no access.
        unavailable = value is null;
        // Drops the selection when its engine is missing from a successful load, so Current and
        // the toolbar do not refer to a removed engine. A null load keeps the selection.
        if (selected is { } chosen && value is not null && value.Engines.All(x => x.Id != chosen)) selected = null;
    }

    /// <summary>
    /// Checks run in order, so the first matching state wins. An engine that is disabled and
    /// offline is "Disabled", and one that is enabled, online and draining is "Draining" even while
    /// it has an activity.
    /// </summary>
    private static string State(EngineInfo engine)
        => !engine.Enabled ? "Disabled"
            : !engine.Online ? "Offline"
            : engine.Draining ? "Draining"
            : engine.ActivityType is null ? "Idle" : "Working";

    /// <summary>
    /// Memory is divided by 2^30 after dividing by 1d, which makes the division floating point. For
    /// example, 1610612736 bytes becomes "1.5" and 17179869184 becomes "16". A missing core count
    /// or memory value counts as 0, and a missing Cpu shows a dash.
    /// </summary>
    private string HardwareText(EngineInfo engine)
        => engine.Cpu is null ? "–"
            : Look.Format("EngineHardwareValue", engine.Cpu, engine.LogicalCores ?? 0,
                ((engine.Memory ?? 0) / 1d / (1 << 30)).ToString("0.#", Look.Culture));

    private string Time(DateTime? value) => Look.Time(value);

    /// <summary>
    /// An engine that has never been checked shows the unknown text. Once checked, a
    /// MaxDetectionSize shows the limited text with that size, and a null size shows the original
    /// text.
    /// </summary>
    private string DetectionText(EngineInfo engine)
        => engine.DetectionSizeCheckedAt is null
            ? Look["EngineDetectionUnknown"]
            : engine.MaxDetectionSize is { } size
                ? Look.Format("EngineDetectionLimited", size)
                : Look["EngineDetectionOriginal"];

    /// <summary>
    /// Tri-state: null shows a dash, and true or false show the translated Yes or No.
    /// </summary>
    private string Flag(bool? value) => value is null ? "–" : value.Value ? Look["Yes"] : Look["No"];

    /// <summary>
    /// Falls back to the raw id when InferenceSettings.Providers has no entry with that id.
    /// </summary>
    private static string ProviderName(string id)
        => InferenceSettings.Providers.FirstOrDefault(x => x.Id == id)?.DisplayName ?? id;

    /// <summary>
    /// An unknown id is shown as it stands. A found adapter with an empty Name is labelled with the
    /// StorageFileSystem text.
    /// </summary>
    private string AdapterName(string id) => StorageAdapters.Find(id) is { } adapter
        ? adapter.Name is "" ? Look["StorageFileSystem"] : adapter.Name
        : id;

    // Capability groups are listed providers first, then adapters, then
    // features, then anything else.
    private static int KindOrder(string kind) => kind switch
    {
        "Provider" => 0,
        "Adapter" => 1,
        "Feature" => 2,
        _ => 3,
    };

    // An instance that reports no provider capabilities at all is treated
    // as offering every provider.
    private static bool ProviderAvailable(EngineDetails engine, string id)
    {
        // Only capabilities of kind Provider count. With none reported, every provider passes.
        // Otherwise a provider needs a matching entry marked Available, so an entry that is
        // present but unavailable, or no entry at all, gives false.
        var providers = engine.Capabilities.Where(x => x.Kind == "Provider").ToList();
        return providers.Count == 0
            || providers.Any(x => x.Name == id && x.Available);
    }

    /// <summary>
    /// Returns null without calling the client when nothing is selected; otherwise it fetches the
    /// selected engine's full record.
    /// </summary>
    private async Task<EngineDetails?> LoadDetailsAsync()
    {
        if (Current is not { } engine) return null;
        // Stores the result in details as well, including a null result, and both dialogs and
        // SaveAsync read that field.
        return details = await Client.LoadEngineAsync(engine.Id);
    }

    /// <summary>
    /// Fetches fresh details and copies them into the form fields before the Edit dialog opens, so
    /// edits start from the server's current values.
    /// </summary>
    private async Task OpenEditAsync()
    {
        formError = null;
        // When the fetch fails or nothing is selected, a page notice is shown and no dialog opens.
        if (await LoadDetailsAsync() is not { } value) { notice = Look["Unavailable"]; return; }
        name = value.Engine.Name;
        enabled = value.Engine.Enabled;
        draining = value.Engine.Draining;
        mode = value.Engine.Mode;
        tenant = value.Engine.TenantId;
        jobs = value.Engine.ParallelJobs;
        instances = value.Engine.Instances;
        threads = value.Engine.Threads;
        // The provider set is rebuilt from the engine's providers, discarding ticks left over from
        // an earlier edit.
        providers.Clear();
        providers.UnionWith(value.Engine.Providers);
        // The dialog opens only after every field is filled, so the first render of the form
        // already shows the loaded values.
        dialog = Dialog.Edit;
    }

    /// <summary>
    /// Like OpenEditAsync, it fetches before opening, so the dialog never shows stale details from
    /// an earlier engine.
    /// </summary>
    private async Task OpenDetailsAsync()
    {
        if (await LoadDetailsAsync() is null) { notice = Look["Unavailable"]; return; }
        dialog = Dialog.Details;
    }

    /// <summary>
    /// Fetches nothing; the Delete dialog draws straight from Current.
    /// </summary>
    private void OpenDelete()
    {
        formError = null;
        dialog = Dialog.Delete;
    }

    /// <summary>
    /// While busy, dialog is kept as it is, so neither Cancel nor the modal's own close can end a
    /// running save or delete.
    /// </summary>
    private void Close() => dialog = busy ? dialog : Dialog.None;

    /// <summary>
    /// HashSet.Add returns false when the id is already present, and the id is then removed, so
    /// each call flips the provider in or out of the set.
    /// </summary>
    private void ToggleProvider(string id)
    {
        if (!providers.Add(id)) providers.Remove(id);
        formError = null;
    }

    /// <summary>
    /// Sends the form values for the engine in details. On success it closes the dialog, posts a
    /// notice and reloads. On any other result code it keeps the dialog open and shows the error.
    /// </summary>
    private async Task SaveAsync()
    {
        // The busy check stops a second submit while the first is still awaiting, and without
        // details there is no engine id to save to.
        if (busy || details is not { } value) return;
        busy = true;
        try
        {
            // providers.ToArray takes a snapshot, so ticks made after sending do not change the
            // request.
            var result = await Client.SaveEngineAsync(value.Engine.Id, new EngineChange(name, enabled, draining,
                mode, tenant, jobs, instances, threads, providers.ToArray()));
            // A code X looks up the WorkspaceAction_X text. The return still runs finally, which
            // clears busy, but it skips the reload.
            if (result.Code is not "Saved") { formError = Look[$"WorkspaceAction_{result.Code}"]; return; }
            dialog = Dialog.None;
            notice = Look["EngineSaved"];
        }
        finally { busy = false; }
        // The reload runs after busy is cleared, so a poll tick might load at the same time; the
        // request counter in LoadAsync keeps only the newer result.
        await LoadAsync();
    }

    /// <summary>
    /// Deletes the engine that Current points to and reports failures in the open dialog; it
    /// follows the same busy and reload pattern as SaveAsync.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (busy || Current is not { } engine) return;
        busy = true;
        try
        {
            var result = await Client.DeleteEngineAsync(engine.Id);
            if (result.Code is not "Deleted") { formError = Look[$"WorkspaceAction_{result.Code}"]; return; }
            dialog = Dialog.None;
            // The selection is cleared at once, because the deleted engine will be absent from the
            // next load.
            selected = null;
            notice = Look["EngineDeleted"];
        }
        finally { busy = false; }
        await LoadAsync();
    }

    /// <summary>
    /// Cancelling ends PollAsync's wait. The null-conditional calls cover a component disposed
    /// before OnInitializedAsync created the source.
    /// </summary>
    public void Dispose()
    {
        lifetime?.Cancel();
        lifetime?.Dispose();
    }

    /// <summary>
    /// None means no modal is drawn; the other values choose which modal block BuildRenderTree
    /// renders.
    /// </summary>
    private enum Dialog { None, Edit, Details, Delete }
}
