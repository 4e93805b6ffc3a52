/*
 * A Blazor component, built by hand through RenderTreeBuilder, that shows one tenant's request
 * schedules in a table and holds a form for adding a new one. OnParametersSetAsync fetches the
 * tenant's SchedulePage through the injected client, and rendering shows a loading line until it
 * arrives. Every button (add, pause or resume, delete) goes through RunAsync. RunAsync shares the
 * busy flag, records the result code as a notice and reloads the page. The form fields live in
 * private fields that the render binds both ways.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>Lists a tenant's request schedules and adds new ones.</summary>
/// <remarks>A request type, a daily time, the weekdays it runs on and an optional pinned engine.
/// Pausing turns a schedule off without losing it.</remarks>
public class ScheduleEditor : ComponentBase
{
    /// <summary>The client that talks to the server.</summary>
    [Inject] private IIxvotixClient Client { get; set; } = null!;

    /// <summary>The UI language.</summary>
    [CascadingParameter] private Appearance Look { get; set; } = null!;

    /// <summary>The tenant whose schedules are shown and edited.</summary>
    [Parameter, EditorRequired] public long Tenant { get; set; }

    /// <summary>
    /// Null until the first load finishes. While it is null, only the loading line renders and the
    /// add form is hidden.
    /// </summary>
    private SchedulePage? page;
    /// <summary>
    /// The tenant whose load was last started. It lets a re-render with the same Tenant skip the
    /// fetch, and it lets a late response for an earlier tenant be dropped.
    /// </summary>
    private long? loaded;
    private string type = "Work";
    private TimeOnly time = new(2, 0);
    /// <summary>
    /// Day bitmask, where bit d set means day d is included. 0b111_1111 is 127, all seven days. A
    /// mask of 0 disables the submit button.
    /// </summary>
    private int weekdays = 0b111_1111;
    /// <summary>
    /// Null means automatic, which is the empty first option in the engine picker.
    /// </summary>
    private long? engine;
    /// <summary>
    /// Set only while RunAsync is awaiting. It disables the row buttons and the whole form
    /// fieldset, and RunAsync refuses new work while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Holds a full resource key such as "WorkspaceAction_" plus a result code, looked up through
    /// Look at render time. Null hides the status paragraph.
    /// </summary>
    private string? notice;

    /// <summary>
    /// Each sequence number belongs to one spot in this method, and the loops reuse theirs on every
    /// pass, as the diff expects. Keep them rising through the method when adding markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel workspace-panel");
        builder.AddAttribute(2, "aria-labelledby", "schedule-heading");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "id", "schedule-heading");
        builder.OpenComponent<Glyph>(5);
        builder.AddComponentParameter(6, "Name", "calendar");
        builder.CloseComponent();
        builder.AddContent(7, " ");
        builder.AddContent(8, Look["Schedules"]);
        builder.CloseElement();

        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "muted");
        builder.AddContent(12, Look["SchedulesIntro"]);
        builder.CloseElement();

        if (page is null)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "muted");
            builder.AddContent(15, Look["Loading"]);
            builder.CloseElement();
        }
        else
        {
            if (page.Items.Count == 0)
            {
                builder.OpenElement(16, "p");
                builder.AddAttribute(17, "class", "muted");
                builder.AddContent(18, Look["NoSchedules"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "workspace-table-scroll");
                builder.OpenElement(21, "table");
                builder.AddAttribute(22, "class", "workspace-table");

                builder.OpenElement(23, "thead");
                builder.OpenElement(24, "tr");
                // The five visible column headings. The sixth header, the actions column, is text
                // hidden for sighted users but still read by screen readers.
                foreach (var heading in new[] { "RequestType", "ScheduleTime", "ScheduleDays", "RequestEngine", "Status" })
                {
                    builder.OpenElement(25, "th");
                    builder.AddAttribute(26, "scope", "col");
                    builder.AddContent(27, Look[heading]);
                    builder.CloseElement();
                }
                builder.OpenElement(42, "th");
                builder.AddAttribute(43, "scope", "col");
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "sr-only");
                builder.AddContent(46, Look["Actions"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(48, "tbody");
                foreach (var item in page.Items)
                {
                    builder.OpenElement(49, "tr");
                    // Keys each row by schedule id, so after a reload the diff matches rows by id
                    // rather than by position.
                    builder.SetKey(item.Id);

                    builder.OpenElement(50, "th");
                    builder.AddAttribute(51, "scope", "row");
                    // The stored type is prefixed with "Run" to form the resource key, the same
                    // key form the type picker uses for its options.
                    builder.AddContent(52, Look["Run" + item.Type]);
                    builder.CloseElement();

                    builder.OpenElement(54, "td");
                    builder.AddContent(55, item.Time);
                    builder.CloseElement();

                    builder.OpenElement(57, "td");
                    builder.AddContent(58, Days(item.Weekdays));
                    builder.CloseElement();

                    builder.OpenElement(60, "td");
                    // A schedule with no engine name is shown as automatic.
                    builder.AddContent(61, item.EngineName ?? Look["EngineAutomatic"]);
                    builder.CloseElement();

                    builder.OpenElement(63, "td");
                    builder.AddContent(64, Look[item.Enabled ? "ScheduleActive" : "SchedulePaused"]);
                    builder.CloseElement();

                    builder.OpenElement(66, "td");
                    builder.AddAttribute(67, "class", "row-actions");

                    builder.OpenElement(68, "button");
                    builder.AddAttribute(69, "type", "button");
                    builder.AddAttribute(70, "class", "secondary-button");
                    builder.AddAttribute(71, "disabled", busy);
                    // The foreach variable is fresh on each pass, so each row's buttons act on
                    // that row's item.
                    builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(item)));
                    builder.AddContent(73, Look[item.Enabled ? "SchedulePause" : "ScheduleResume"]);
                    builder.CloseElement();

                    builder.AddContent(74, " ");

                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "type", "button");
                    builder.AddAttribute(77, "class", "secondary-button danger-button");
                    builder.AddAttribute(78, "disabled", busy);
                    builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(item)));
                    builder.OpenComponent<Glyph>(80);
                    builder.AddComponentParameter(81, "Name", "trash");
                    builder.CloseComponent();
                    builder.AddContent(82, " ");
                    builder.AddContent(83, Look["Delete"]);
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(84, "form");
            builder.AddAttribute(85, "class", "workspace-form");
            builder.AddAttribute(86, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddAsync));
            // Stops the browser's own form post, so submitting only runs AddAsync.
            builder.AddEventPreventDefaultAttribute(87, "onsubmit", true);

            builder.OpenElement(88, "fieldset");
            // A disabled fieldset disables every control inside it while an action runs.
            builder.AddAttribute(89, "disabled", busy);

            builder.OpenElement(90, "legend");
            builder.AddContent(91, Look["ScheduleAdd"]);
            builder.CloseElement();

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "form-columns");

            builder.OpenElement(95, "label");
            builder.AddAttribute(96, "class", "field");
            builder.AddContent(97, Look["RequestType"]);
            builder.AddContent(98, " ");
            builder.OpenElement(99, "select");
            builder.AddAttribute(100, "value", BindConverter.FormatValue(type));
            // A null selection is stored as an empty string.
            builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, value => type = value ?? "", type));
            builder.SetUpdatesAttributeName("value");
            foreach (var kind in SchedulePage.Types)
            {
                builder.OpenElement(102, "option");
                builder.AddAttribute(103, "value", kind);
                builder.AddContent(104, Look["Run" + kind]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddContent(105, " ");

            builder.OpenElement(106, "label");
            builder.AddAttribute(107, "class", "field");
            builder.AddContent(108, Look["ScheduleTime"]);
            builder.OpenElement(109, "input");
            builder.AddAttribute(110, "type", "time");
            builder.AddAttribute(111, "required");
            // Time is written and parsed back with the same invariant "HH:mm:ss" format, so the
            // 02:00 default renders as "02:00:00".
            builder.AddAttribute(112, "value", BindConverter.FormatValue(time, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.AddAttribute(113, "onchange", EventCallback.Factory.CreateBinder(this, value => time = value, time, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // The picker appears only when there is more than one engine. Otherwise engine keeps
            // the null it was reset to on load, and new schedules go out as automatic.
            if (page.Engines.Count > 1)
            {
                builder.OpenElement(114, "label");
                builder.AddAttribute(115, "class", "field");
                builder.AddContent(116, Look["RequestEngine"]);
                builder.AddContent(117, " ");
                builder.OpenElement(118, "select");
                builder.AddAttribute(119, "value", BindConverter.FormatValue(engine));
                builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, value => engine = value, engine));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(121, "option");
                builder.AddAttribute(122, "value");
                builder.AddContent(123, Look["EngineAutomatic"]);
                builder.CloseElement();
                foreach (var option in page.Engines)
                {
                    builder.OpenElement(124, "option");
                    builder.AddAttribute(125, "value", option.Id);
                    builder.AddContent(126, option.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "weekday-picks");
            builder.AddAttribute(130, "role", "group");
            builder.AddAttribute(131, "aria-label", Look["ScheduleDays"]);
            for (var day = 0; day < 7; day++)
            {
                // Day 3 gives bit 8, for example.
                var bit = 1 << day;
                builder.OpenElement(132, "label");
                builder.AddAttribute(133, "class", "storage-toggle");
                builder.OpenElement(134, "input");
                builder.AddAttribute(135, "type", "checkbox");
                builder.AddAttribute(136, "checked", (weekdays & bit) != 0);
                // XOR flips this day's bit. Unchecking day 3 from 127 gives 119, and checking it
                // again restores 127. The checked attribute above re-reads the mask on each
                // render.
                builder.AddAttribute(137, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => weekdays ^= bit));
                builder.CloseElement();
                builder.AddContent(138, " ");
                builder.AddContent(139, Look["Weekday_" + day]);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(141, "p");
            builder.AddAttribute(142, "class", "field-hint");
            builder.AddContent(143, Look["ScheduleHint"]);
            builder.CloseElement();

            builder.OpenElement(145, "div");
            builder.OpenElement(146, "button");
            builder.AddAttribute(147, "type", "submit");
            builder.AddAttribute(148, "class", "primary-button");
            builder.AddAttribute(149, "disabled", weekdays == 0);
            builder.OpenComponent<Glyph>(150);
            builder.AddComponentParameter(151, "Name", "plus");
            builder.CloseComponent();
            builder.AddContent(152, " ");
            builder.AddContent(153, Look["ScheduleAdd"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // The status role lets assistive technology announce the outcome of the last action.
            if (notice != null)
            {
                builder.OpenElement(154, "p");
                builder.AddAttribute(155, "class", "notice");
                builder.AddAttribute(156, "role", "status");
                builder.AddContent(157, Look[notice]);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Parameters are set again on parent re-renders. Only a change of tenant triggers a fetch.
        if (loaded == Tenant) return;
        loaded = Tenant;
        notice = null;
        // Engine ids belong to one tenant's list, so a pick from the previous tenant is cleared.
        engine = null;
        // Captures the tenant before awaiting, so the check after the await compares against the
        // tenant this request was made for.
        var tenant = Tenant;
        var result = await Client.LoadSchedulesAsync(tenant);
        // If another tenant's load began during the await, this result is discarded. Until the new
        // result arrives, the previous page stays on screen.
        if (loaded == tenant) page = result;
    }

    /// <summary>
    /// A full mask reads as every day. Otherwise the set bits are listed in ascending day order:
    /// mask 5 (0b101) gives the names for days 0 and 2 joined by ", ". A mask of 0 gives an empty
    /// string.
    /// </summary>
    private string Days(int mask)
        => mask == 0b111_1111
            ? Look["ScheduleEveryDay"]
            : string.Join(", ", Enumerable.Range(0, 7).Where(d => (mask & 1 << d) != 0)
                .Select(d => Look["Weekday_" + d]));

    /// <summary>Runs one action, shows its outcome and reloads the list, so it always reads as the
    /// server has it. Ignored while another action is still running.</summary>
    private async Task RunAsync(Func<Task<WorkspaceAction>> action)
    {
        // A second click while busy is dropped, not queued.
        if (busy) return;
        busy = true;
        try
        {
            // The action's result code selects the notice key. The reload that follows is awaited
            // before busy clears, so buttons stay disabled until fresh data is in place.
            notice = "WorkspaceAction_" + (await action()).Code;
            // Reloads with the current Tenant. If the action or the reload throws, finally still
            // clears busy, the exception propagates, and page and notice keep their prior values.
            page = await Client.LoadSchedulesAsync(Tenant);
        }
        finally
        {
            // Clearing busy in finally keeps the buttons from staying disabled after a failed
            // call.
            busy = false;
        }
    }

    /// <summary>
    /// Passes no id, where a toggle passes the schedule's id. A new schedule is sent enabled, with
    /// the time cut to "HH:mm", so 02:00 goes out as "02:00". The form fields are not reset
    /// afterwards.
    /// </summary>
    private Task AddAsync()
        => RunAsync(() => Client.SaveScheduleAsync(Tenant, null,
            new ScheduleInput(type, time.ToString("HH:mm", CultureInfo.InvariantCulture), weekdays, true, engine)));

    /// <summary>
    /// Resends the row's stored values unchanged, including its time string and engine id, with
    /// only Enabled flipped.
    /// </summary>
    private Task ToggleAsync(ScheduleItem item)
        => RunAsync(() => Client.SaveScheduleAsync(Tenant, item.Id,
            new ScheduleInput(item.Type, item.Time, item.Weekdays, !item.Enabled, item.EngineId)));

    /// <summary>
    /// Removes the schedule by id, then RunAsync reloads the list.
    /// </summary>
    private Task DeleteAsync(ScheduleItem item) => RunAsync(() => Client.DeleteScheduleAsync(Tenant, item.Id));
}
