/*
 * Shows AI finding trends for the cascaded tenant. The client reloads the data whenever that
 * tenant changes, and the page shows either a no-tenant message, an unavailable message, a loading
 * message or the loaded content. Loaded content is a progress panel and up to three tables from
 * one shared fragment: rows marked InTop, rows neither in top nor hidden, and hidden rows. When
 * the data allows editing, each row gets pin and hide buttons. These send flags through the
 * client, store a notice key from the result code and reload. A version counter drops superseded
 * loads, and a busy flag stops overlapping flag changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

[Route("/ai-findings")]
public class AiFindings : ComponentBase
{
    /// <summary>
    /// Tenant that the current state belongs to, so a re-render with the same tenant does not fetch
    /// again; it starts null, so a first pass with no tenant also returns early.
    /// </summary>
    private long? loadedTenant;
    /// <summary>
    /// Raised by each load. A response is applied only if no later load started, e.g. load 1 sets
    /// 1, a tenant switch starts load 2 which sets 2, and load 1's late result sees 1 != 2 and is
    /// dropped.
    /// </summary>
    private int version;
    private AiFindingsPage? page;
    /// <summary>
    /// Set when the client returned null for the current tenant.
    /// </summary>
    private bool unavailable;
    /// <summary>
    /// True while a flag change and its reload run; it disables the row buttons and makes SetAsync
    /// return at once.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Resource key for the last action result, looked up through Look at render time and cleared
    /// when the tenant changes.
    /// </summary>
    private string? notice;
    [CascadingParameter] private Appearance Look { get; set; } = default!;
    [CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }
    [Inject] private IIxvotixClient Client { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Look["AiFindings"]);
            title.AddContent(3, " · Ixvotix");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "workspace-page");
        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "workspace-heading");
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "eyebrow");
        builder.AddContent(10, Look["WorkspaceMenu"]);
        builder.CloseElement();
        builder.OpenElement(11, "h1");
        builder.AddContent(12, Look["AiFindings"]);
        builder.CloseElement();
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "muted");
        builder.AddContent(15, Look["AiFindingsIntro"]);
        builder.CloseElement();
        builder.CloseElement();

        // Branch order matters: a missing tenant wins over any leftover state, and unavailable is
        // checked before page so a failed load does not stay on the loading text.
        if (Tenant is null)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "panel section-empty");
            builder.AddContent(18, Look["NoTenant"]);
            builder.CloseElement();
        }
        else if (unavailable)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "panel section-empty");
            builder.AddAttribute(21, "role", "status");
            builder.AddContent(22, Look["Unavailable"]);
            builder.CloseElement();
        }
        else if (page is null)
        {
            // Page is null from the reset in OnParametersSetAsync until LoadAsync stores a result.
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "panel section-empty");
            builder.AddAttribute(25, "role", "status");
            builder.AddContent(26, Look["Loading"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(27, "section");
            builder.AddAttribute(28, "class", "panel workspace-panel");
            builder.AddAttribute(29, "aria-labelledby", "first-check-heading");
            builder.OpenElement(30, "h2");
            builder.AddAttribute(31, "id", "first-check-heading");
            builder.OpenComponent<Glyph>(32);
            builder.AddComponentParameter(33, "Name", "trend");
            builder.CloseComponent();
            builder.AddContent(34, " ");
            builder.AddContent(35, Look["AiFirstCheck"]);
            builder.CloseElement();
            builder.OpenComponent<AiCheckProgress>(36);
            builder.AddComponentParameter(37, "Progress", page.Progress);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(38, "section");
            builder.AddAttribute(39, "class", "panel workspace-panel");
            builder.AddAttribute(40, "aria-labelledby", "top-heading");
            builder.OpenElement(41, "h2");
            builder.AddAttribute(42, "id", "top-heading");
            builder.AddContent(43, Look["AiFindingsTop"]);
            builder.CloseElement();
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "muted");
            builder.AddContent(46, Look["AiFindingsHint"]);
            builder.CloseElement();
            if (notice is not null)
            {
                builder.OpenElement(47, "p");
                builder.AddAttribute(48, "class", "notice");
                builder.AddAttribute(49, "role", "status");
                // The notice holds a key, not text, so it follows the current language on
                // re-render.
                builder.AddContent(50, Look[notice]);
                builder.CloseElement();
            }
            // Top rows are picked by InTop alone.
            builder.AddContent(51, Table(page.Findings.Where(x => x.InTop).ToList()));

            // Rows neither in top nor hidden go in a collapsed block that is left out entirely
            // when empty; its summary shows the count.
            var more = page.Findings.Where(x => !x.InTop && !x.Hidden).ToList();
            if (more.Count > 0)
            {
                builder.OpenElement(52, "details");
                builder.AddAttribute(53, "class", "ai-findings-more");
                builder.OpenElement(54, "summary");
                builder.AddContent(55, Look.Format("AiFindingsMore", more.Count));
                builder.CloseElement();
                builder.AddContent(56, Table(more));
                builder.CloseElement();
            }

            // Hidden rows are collected by Hidden alone, whatever their InTop value.
            var hiddenRows = page.Findings.Where(x => x.Hidden).ToList();
            if (hiddenRows.Count > 0)
            {
                builder.OpenElement(57, "details");
                builder.AddAttribute(58, "class", "ai-findings-more");
                builder.OpenElement(59, "summary");
                builder.AddContent(60, Look.Format("AiFindingsHidden", hiddenRows.Count));
                builder.CloseElement();
                builder.AddContent(61, Table(hiddenRows));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter update, so the early return keeps loaded data unless the tenant
    /// really changed. Clearing the state first makes the render during the fetch show loading.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (loadedTenant == Tenant) return;
        loadedTenant = Tenant;
        page = null;
        unavailable = false;
        notice = null;
        // With no tenant, page stays null and the render shows the no-tenant text because that
        // check comes first.
        if (Tenant is { } id) await LoadAsync(id);
    }

    /// <summary>
    /// Shared by tenant changes and flag changes; it does not clear page, so after an action the
    /// old tables stay until the new data replaces them.
    /// </summary>
    private async Task LoadAsync(long id)
    {
        var request = ++version;
        var loaded = await Client.LoadAiFindingsAsync(id);
        // A newer load has started meanwhile, so this result belongs to an outdated request.
        if (request != version) return;
        page = loaded;
        unavailable = loaded is null;
    }

    private string Name(AiFindingTrend finding)
    {
        // The comparison is ordinal and so case-sensitive: "en" or "en-GB" picks En, and every
        // other language, "EN" included, picks De.
        return Look.Language.StartsWith("en", StringComparison.Ordinal) ? finding.En : finding.De;
    }

    /// <summary>
    /// Builds one table for any subset of rows; its sequence numbers start at 100 so they stay
    /// apart from the page's own. It reads page! because it is only added in the loaded branch.
    /// </summary>
    private RenderFragment Table(IReadOnlyList<AiFindingTrend> rows) => builder =>
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "workspace-table-scroll");
        builder.OpenElement(102, "table");
        builder.AddAttribute(103, "class", "workspace-table ai-findings-table");
        builder.OpenElement(104, "thead");
        builder.OpenElement(105, "tr");
        builder.OpenElement(106, "th");
        builder.AddAttribute(107, "scope", "col");
        builder.AddContent(108, Look["AiFindingRank"]);
        builder.CloseElement();
        builder.OpenElement(109, "th");
        builder.AddAttribute(110, "scope", "col");
        builder.AddContent(111, Look["AiFindingName"]);
        builder.CloseElement();
        builder.OpenElement(112, "th");
        builder.AddAttribute(113, "scope", "col");
        builder.AddContent(114, Look["AiFindingTier"]);
        builder.CloseElement();
        builder.OpenElement(115, "th");
        builder.AddAttribute(116, "scope", "col");
        builder.AddAttribute(117, "class", "numeric");
        builder.AddContent(118, Look["AiFindingSearches"]);
        builder.CloseElement();
        builder.OpenElement(119, "th");
        builder.AddAttribute(120, "scope", "col");
        builder.AddAttribute(121, "class", "numeric");
        builder.AddContent(122, Look["AiFindingScore"]);
        builder.CloseElement();
        builder.OpenElement(123, "th");
        builder.AddAttribute(124, "scope", "col");
        builder.AddContent(125, Look["AiFindingLastSearch"]);
        builder.CloseElement();
        builder.OpenElement(126, "th");
        builder.AddAttribute(127, "scope", "col");
        builder.AddAttribute(128, "class", "numeric");
        builder.AddContent(129, Look["AiFindingYes"]);
        builder.CloseElement();
        // The header cell and the row cells below both test CanEdit, so the column counts match.
        if (page!.CanEdit)
        {
            builder.OpenElement(130, "th");
            builder.AddAttribute(131, "scope", "col");
            builder.AddContent(132, Look["AiFindingsActions"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(133, "tbody");
        foreach (var finding in rows)
        {
            builder.OpenElement(134, "tr");
            builder.AddAttribute(135, "data-tier", finding.Tier);
            // Keying rows by Id lets the diff follow a row across reloads even when it moves to a
            // different table position.
            builder.SetKey(finding.Id);
            builder.OpenElement(136, "td");
            // A rank of zero or below shows a dash instead of a number.
            builder.AddContent(137, finding.Rank > 0 ? finding.Rank.ToString(Look.Culture) : "–");
            builder.CloseElement();
            builder.OpenElement(138, "td");
            builder.OpenElement(139, "span");
            builder.AddAttribute(140, "title", finding.Check);
            builder.AddContent(141, Name(finding));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(142, "td");
            builder.OpenElement(143, "span");
            builder.AddAttribute(144, "class", "status-pill");
            builder.AddAttribute(145, "data-state", "Tier" + finding.Tier);
            // Both the label key and the data-state value are built from the tier text, e.g. tier
            // "A" gives "AiFindingTier_A" and "TierA".
            builder.AddContent(146, Look["AiFindingTier_" + finding.Tier]);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(147, "td");
            builder.AddAttribute(148, "class", "numeric");
            builder.AddContent(149, finding.Searches.ToString(Look.Culture));
            builder.CloseElement();
            builder.OpenElement(150, "td");
            builder.AddAttribute(151, "class", "numeric");
            // "0.##" keeps at most two decimals and drops trailing zeros, e.g. 3.456 shows as 3.46
            // and 2.0 as 2, with the culture's decimal separator.
            builder.AddContent(152, finding.Score.ToString("0.##", Look.Culture));
            builder.CloseElement();
            builder.OpenElement(153, "td");
            builder.AddAttribute(154, "class", "nowrap");
            builder.AddContent(155, finding.LastSearch is { } at ? Look.Time(at) : "–");
            builder.CloseElement();
            builder.OpenElement(156, "td");
            builder.AddAttribute(157, "class", "numeric");
            builder.AddContent(158, Look.Format("AiFindingYesValue", finding.Yes, finding.Answered));
            builder.CloseElement();
            if (page.CanEdit)
            {
                builder.OpenElement(159, "td");
                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "class", "row-actions");
                builder.OpenElement(162, "button");
                builder.AddAttribute(163, "type", "button");
                builder.AddAttribute(164, "class", "secondary-button");
                // Pinning is blocked while a row is hidden; showing it again is done with the
                // other button.
                builder.AddAttribute(165, "disabled", busy || finding.Hidden);
                // bool.ToString gives "True" or "False", lowered here to the "true"/"false" form
                // aria-pressed uses.
                builder.AddAttribute(166, "aria-pressed", finding.Pinned.ToString().ToLowerInvariant());
                // A pin toggle always sends hidden false.
                builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAsync(finding, !finding.Pinned, false)));
                builder.AddContent(168, Look[finding.Pinned ? "AiFindingUnpin" : "AiFindingPin"]);
                builder.CloseElement();
                builder.AddMarkupContent(169, " ");
                builder.OpenElement(170, "button");
                builder.AddAttribute(171, "type", "button");
                builder.AddAttribute(172, "class", "secondary-button");
                builder.AddAttribute(173, "disabled", busy);
                builder.AddAttribute(174, "aria-pressed", finding.Hidden.ToString().ToLowerInvariant());
                // A hide toggle always sends pinned false, so hiding a pinned row, e.g. from
                // (true, false), sends (false, true) and unpins it.
                builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAsync(finding, false, !finding.Hidden)));
                builder.AddContent(176, Look[finding.Hidden ? "AiFindingShow" : "AiFindingHide"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    private async Task SetAsync(AiFindingTrend finding, bool pinned, bool hidden)
    {
        // The tenant is captured before the await so the result can be checked against a tenant
        // change.
        if (busy || Tenant is not { } id) return;
        busy = true;
        try
        {
            var result = await Client.SetAiFindingAsync(id, finding.Id, new AiFindingFlags(pinned, hidden));
            // If the tenant changed during the call, the notice and reload are skipped;
            // OnParametersSetAsync already handles the new tenant.
            if (Tenant != id) return;
            // The result code picks a resource key, e.g. code "Saved" gives
            // "WorkspaceAction_Saved".
            notice = "WorkspaceAction_" + result.Code;
            // Busy stays set through the reload, so the buttons stay disabled until fresh flags
            // arrive; the finally block clears it even when a call throws.
            await LoadAsync(id);
        }
        finally { busy = false; }
    }
}
