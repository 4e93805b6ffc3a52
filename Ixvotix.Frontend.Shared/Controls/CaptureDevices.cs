/*
 * Blazor component that lists the capture devices of one execution and lets the user correct a
 * device's clock offset. OnInitializedAsync loads the device page from the client once; until it
 * arrives the section shows a loading or unavailable status, then either an empty note or a table
 * built by RenderTable. A row's button calls Open, which sets editing and prefills the sign and
 * the day, hour, minute and second fields, and BuildRenderTree then shows a modal whose content
 * comes from RenderDialog. Changing those fields asks the server for a preview through
 * PreviewAsync, and submitting runs StartAsync, which closes the dialog on success or shows the
 * returned error inside it. The busy flag blocks a second submit and keeps the dialog from closing
 * while a save is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>Media sources and time corrections.</summary>
public class CaptureDevices : ComponentBase
{
    [Inject] private IIxvotixClient Client { get; set; } = null!;
    /// <summary>
    /// Supplies the localized texts used throughout: the indexer looks up a key, Format fills a
    /// keyed pattern with arguments, and Culture formats numbers and dates.
    /// </summary>
    [CascadingParameter] private Appearance Look { get; set; } = null!;
    /// <summary>
    /// Tenant and ExecutionId together identify the execution for every client call: loading,
    /// preview and start.
    /// </summary>
    [Parameter, EditorRequired] public long Tenant { get; set; }
    [Parameter, EditorRequired] public long ExecutionId { get; set; }

    /// <summary>
    /// Null until OnInitializedAsync finishes, and stays null if the load returned nothing; failed
    /// tells these two cases apart.
    /// </summary>
    private CaptureDevicesPage? page;
    /// <summary>
    /// Device whose correction dialog is open; setting it to null closes the dialog on the next
    /// render.
    /// </summary>
    private CaptureDevice? editing;
    /// <summary>
    /// Server answer for the current inputs; cleared on Open so a previous device's preview is not
    /// shown, and the start button stays disabled while it is null.
    /// </summary>
    private TimeCorrectionPreview? preview;
    /// <summary>
    /// busy is true only while StartAsync waits for the server. behind holds the sign of the
    /// correction: true means a zero or positive value (camera behind), false a negative one.
    /// </summary>
    private bool failed, busy, behind = true;
    /// <summary>
    /// Non-negative parts of the correction's magnitude, combined by Correction and filled back by
    /// Split.
    /// </summary>
    private int days, hours, minutes, seconds;
    /// <summary>
    /// notice is shown under the table after a successful start; formError is shown inside the
    /// dialog when the server rejects the start.
    /// </summary>
    private string? notice, formError;

    /// <summary>
    /// Sequence numbers are fixed per code location so Blazor's diffing can match nodes between
    /// renders; helper calls reserve a block starting at the number passed, which is why gaps
    /// appear, e.g. Clock at 5 uses 5 and 6 and the next call uses 7.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "capture-devices");
        // The heading id gives the section its accessible name; including ExecutionId keeps the id
        // distinct for each execution.
        builder.AddAttribute(2, "aria-labelledby", $"devices-{this.ExecutionId}");
        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "id", $"devices-{this.ExecutionId}");
        Clock(builder, 5);
        builder.AddContent(7, " ");
        builder.AddContent(8, this.Look["CaptureDevices"]);
        builder.CloseElement();
        // Three states: page still loading (failed false), load returned null (failed true), or
        // loaded.
        if (this.page is null)
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "muted");
            builder.AddAttribute(11, "role", "status");
            builder.AddContent(12, this.Look[this.failed ? "Unavailable" : "Loading"]);
            builder.CloseElement();
        }
        else if (this.page.Devices.Count == 0)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "muted");
            builder.AddContent(15, this.Look["CaptureDevicesNone"]);
            builder.CloseElement();
        }
        else
        {
            this.RenderTable(builder, this.page);
        }
        if (this.notice is not null)
        {
            builder.OpenElement(77, "p");
            builder.AddAttribute(78, "class", "notice");
            builder.AddAttribute(79, "role", "status");
            builder.AddContent(80, this.notice);
            builder.CloseElement();
        }
        // The section is closed before the dialog, so the modal is rendered as a sibling of the
        // section, not inside it.
        builder.CloseElement();
        // The pattern copies editing into current, so the dialog content lambda works with the
        // device as it was at this render.
        if (this.editing is { } current)
        {
            builder.OpenComponent<ModalDialog>(81);
            builder.AddComponentParameter(82, "Title", this.Look.Format("TimeCorrectTitle", this.Name(current)));
            builder.AddComponentParameter(83, "Busy", this.busy);
            // Closed routes through Close, which ignores the request while busy.
            builder.AddComponentParameter(84, "Closed", EventCallback.Factory.Create(this, this.Close));
            builder.AddComponentParameter(85, "CssClass", "time-correction-dialog");
            builder.AddComponentParameter(86, "ChildContent",
                (RenderFragment)(inner => this.RenderDialog(inner, current)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Adds the clock glyph component; it uses two sequence numbers, sequence and sequence + 1, so
    /// callers continue at sequence + 2.
    /// </summary>
    private static void Clock(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<Glyph>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", "clock");
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes one column header cell, reserving sequence to sequence + 3; the class attribute at
    /// sequence + 2 is only added when css is non-null.
    /// </summary>
    private static void Header(RenderTreeBuilder builder, int sequence, string text, string? css)
    {
        builder.OpenElement(sequence, "th");
        builder.AddAttribute(sequence + 1, "scope", "col");
        if (css is not null)
        {
            builder.AddAttribute(sequence + 2, "class", css);
        }
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the intro text, the device table and, after it, a hint driven by current.Unknown.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder, CaptureDevicesPage current)
    {
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "muted");
        builder.AddContent(18, this.Look["CaptureDevicesIntro"]);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "workspace-table-scroll");
        builder.OpenElement(22, "table");
        builder.AddAttribute(23, "class", "workspace-table capture-device-table");
        builder.OpenElement(24, "thead");
        builder.OpenElement(25, "tr");
        // Each Header call takes four numbers and the markup line after it the fifth, so the
        // headers start at 26, 31, 36 and 41.
        Header(builder, 26, this.Look["CaptureDevice"], null);
        builder.AddMarkupContent(30, "\n");
        Header(builder, 31, this.Look["CaptureDeviceMediaItems"], "numeric");
        builder.AddMarkupContent(35, "\n");
        Header(builder, 36, this.Look["CaptureDevicePeriod"], null);
        builder.AddMarkupContent(40, "\n");
        Header(builder, 41, this.Look["CaptureDeviceClock"], null);
        builder.AddMarkupContent(45, "\n");
        // The actions column has only a visually hidden caption, so screen readers still announce
        // a header for the button column.
        builder.OpenElement(46, "th");
        builder.AddAttribute(47, "scope", "col");
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "visually-hidden");
        builder.AddContent(50, this.Look["AiFindingsActions"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n");
        builder.OpenElement(52, "tbody");
        // Every row reuses the same sequence numbers; without keys, Blazor tells rows apart by
        // their position in the loop.
        foreach (var device in current.Devices)
        {
            builder.OpenElement(53, "tr");
            builder.OpenElement(54, "td");
            builder.AddContent(55, this.Name(device));
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n");
            builder.OpenElement(57, "td");
            builder.AddAttribute(58, "class", "numeric");
            builder.AddContent(59, device.MediaItems.ToString(this.Look.Culture));
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n");
            builder.OpenElement(61, "td");
            builder.AddAttribute(62, "class", "nowrap");
            builder.AddContent(63, this.Period(device));
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n");
            builder.OpenElement(65, "td");
            builder.AddContent(66, this.ClockText(device));
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n");
            builder.OpenElement(68, "td");
            // The correction button appears only for devices not flagged IxvotixApp and only when
            // the page allows corrections; otherwise the cell stays empty.
            if (!device.IxvotixApp && current.CanCorrect)
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "class", "secondary-button");
                // The lambda captures the loop's device, so each button opens the dialog for its
                // own row.
                builder.AddAttribute(72, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => this.Open(device)));
                Clock(builder, 73);
                builder.AddContent(75, " ");
                builder.AddContent(76, this.Look["TimeCorrect"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Shown only when Unknown is positive; since RenderTable runs only when at least one
        // device exists, this hint never appears for an empty device list.
        if (current.Unknown > 0)
        {
            builder.OpenElement(100, "p");
            builder.AddAttribute(101, "class", "field-hint");
            builder.AddContent(102, this.Look.Format("CaptureDevicesUnknown", current.Unknown));
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders one radio of the direction pair; both share the name direction so the browser allows
    /// one choice, and checked follows behind rather than browser state. Selecting it sets behind
    /// to value and refreshes the preview. Uses sequence to sequence + 8.
    /// </summary>
    private void Direction(RenderTreeBuilder builder, int sequence, bool value, string key)
    {
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(sequence + 1, "class", "storage-toggle");
        builder.OpenElement(sequence + 2, "input");
        builder.AddAttribute(sequence + 3, "type", "radio");
        builder.AddAttribute(sequence + 4, "name", "direction");
        builder.AddAttribute(sequence + 5, "checked", this.behind == value);
        builder.AddAttribute(sequence + 6, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, () => this.SetDirectionAsync(value)));
        builder.CloseElement();
        builder.AddContent(sequence + 7, " ");
        builder.AddContent(sequence + 8, this.Look[key]);
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one number input for a part of the deviation. max is only an attribute for the
    /// browser; the handler passed as changed, SetAsync, enforces just the lower bound of zero.
    /// Uses sequence to sequence + 8.
    /// </summary>
    private void Amount(RenderTreeBuilder builder, int sequence, string key, string max, int value,
        Func<ChangeEventArgs, Task> changed)
    {
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(sequence + 1, "class", "field");
        builder.AddContent(sequence + 2, this.Look[key]);
        builder.OpenElement(sequence + 3, "input");
        builder.AddAttribute(sequence + 4, "type", "number");
        builder.AddAttribute(sequence + 5, "min", "0");
        builder.AddAttribute(sequence + 6, "max", max);
        builder.AddAttribute(sequence + 7, "value", value);
        builder.AddAttribute(sequence + 8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, changed));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the dialog body: optional suggestions, the direction and amount inputs, the server
    /// preview, a link, any error and the action buttons.
    /// </summary>
    private void RenderDialog(RenderTreeBuilder builder, CaptureDevice current)
    {
        builder.OpenElement(87, "form");
        builder.AddAttribute(88, "class", "dialog-form");
        builder.AddAttribute(89, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, this.StartAsync));
        // Preventing the default submit keeps the browser from navigating, so pressing Enter or
        // the start button only runs StartAsync.
        builder.AddEventPreventDefaultAttribute(90, "onsubmit", true);
        builder.OpenElement(91, "p");
        builder.AddAttribute(92, "class", "muted");
        builder.AddContent(93, this.Look["TimeCorrectIntro"]);
        builder.CloseElement();
        if (current.Suggestions.Count > 0)
        {
            builder.OpenElement(94, "fieldset");
            builder.AddAttribute(95, "class", "time-suggestions");
            builder.OpenElement(96, "legend");
            builder.AddContent(97, this.Look["TimeSuggestions"]);
            builder.CloseElement();
            foreach (var suggestion in current.Suggestions)
            {
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "time-suggestion");
                builder.OpenElement(100, "span");
                builder.OpenElement(101, "strong");
                // The suggestion kind selects both the label key and the evidence pattern, e.g.
                // kind K reads TimeSuggestion_K and TimeSuggestionEvidence_K.
                builder.AddContent(102, this.Look["TimeSuggestion_" + suggestion.Kind]);
                builder.CloseElement();
                builder.AddContent(103, ": ");
                builder.AddContent(104, this.Deviation(suggestion.Seconds));
                builder.AddMarkupContent(105, "\n");
                builder.OpenElement(106, "small");
                builder.AddAttribute(107, "class", "muted");
                builder.AddContent(108, "(");
                builder.AddContent(109, this.Look.Format("TimeSuggestionEvidence_" + suggestion.Kind, suggestion.Evidence));
                builder.AddContent(110, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n");
                builder.OpenElement(112, "button");
                builder.AddAttribute(113, "type", "button");
                builder.AddAttribute(114, "class", "secondary-button");
                builder.AddAttribute(115, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => this.UseAsync(suggestion.Seconds)));
                builder.AddContent(116, this.Look["TimeSuggestionUse"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(117, "fieldset");
        builder.OpenElement(118, "legend");
        builder.AddContent(119, this.Look["TimeCorrectDeviation"]);
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n");
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "time-direction");
        builder.AddAttribute(123, "role", "radiogroup");
        this.Direction(builder, 124, true, "TimeCameraBehind");
        builder.AddMarkupContent(133, "\n");
        this.Direction(builder, 134, false, "TimeCameraAhead");
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n");
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "form-columns time-amount");
        // Each Amount block spans nine numbers plus one for the markup after it, so the blocks
        // start at 146, 156, 166 and 176. The ref lambdas let one SetAsync write to whichever
        // field the input belongs to.
        this.Amount(builder, 146, "TimeDays", "3660", this.days, args => this.SetAsync(ref this.days, args));
        builder.AddMarkupContent(155, "\n");
        this.Amount(builder, 156, "TimeHours", "23", this.hours, args => this.SetAsync(ref this.hours, args));
        builder.AddMarkupContent(165, "\n");
        this.Amount(builder, 166, "TimeMinutes", "59", this.minutes, args => this.SetAsync(ref this.minutes, args));
        builder.AddMarkupContent(175, "\n");
        this.Amount(builder, 176, "TimeSeconds", "59", this.seconds, args => this.SetAsync(ref this.seconds, args));
        builder.CloseElement();
        builder.AddMarkupContent(185, "\n");
        builder.OpenElement(186, "p");
        builder.AddAttribute(187, "class", "field-hint");
        builder.AddContent(188, this.Look["TimeCorrectReplaces"]);
        builder.CloseElement();
        builder.CloseElement();
        // The preview region is announced politely to screen readers; it shows the affected media
        // count, the new event and day, and any sample items.
        if (this.preview is { } shown)
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "time-preview");
            builder.AddAttribute(191, "aria-live", "polite");
            builder.OpenElement(192, "p");
            builder.AddContent(193, this.Look.Format("TimePreview", shown.MediaItems, shown.NewEvent, shown.NewDay));
            builder.CloseElement();
            if (shown.Samples.Count > 0)
            {
                builder.OpenElement(194, "ul");
                foreach (var sample in shown.Samples)
                {
                    builder.OpenElement(195, "li");
                    builder.OpenElement(196, "strong");
                    builder.AddContent(197, sample.Name);
                    builder.CloseElement();
                    builder.AddContent(198, ": ");
                    builder.AddContent(199, sample.Before.ToString("g", this.Look.Culture));
                    builder.AddMarkupContent(200, " → ");
                    builder.AddContent(201, sample.After.ToString("g", this.Look.Culture));
                    // Event names are shown only when the correction moves the sample to another
                    // event; a null name is shown as a dash.
                    if (sample.EventBefore != sample.EventAfter)
                    {
                        builder.OpenElement(202, "small");
                        builder.AddAttribute(203, "class", "muted");
                        builder.AddMarkupContent(204, " · ");
                        builder.AddContent(205, sample.EventBefore ?? "–");
                        builder.AddMarkupContent(206, " → ");
                        builder.AddContent(207, sample.EventAfter ?? "–");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(208, "p");
        builder.AddAttribute(209, "class", "field-hint");
        builder.OpenElement(210, "a");
        // Opens the relative link in a new tab so the open dialog is not lost.
        builder.AddAttribute(211, "href", "uhr");
        builder.AddAttribute(212, "target", "_blank");
        builder.AddContent(213, this.Look["TimeClockLink"]);
        builder.CloseElement();
        builder.CloseElement();
        if (this.formError is not null)
        {
            builder.OpenElement(214, "p");
            builder.AddAttribute(215, "class", "notice error-notice");
            builder.AddAttribute(216, "role", "alert");
            builder.AddContent(217, this.formError);
            builder.CloseElement();
        }
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "dialog-actions");
        builder.OpenElement(220, "button");
        builder.AddAttribute(221, "type", "button");
        builder.AddAttribute(222, "class", "secondary-button");
        builder.AddAttribute(223, "disabled", this.busy);
        builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Close));
        builder.AddContent(225, this.Look["Cancel"]);
        builder.CloseElement();
        builder.AddMarkupContent(226, "\n");
        builder.OpenElement(227, "button");
        builder.AddAttribute(228, "type", "submit");
        builder.AddAttribute(229, "class", "primary-button");
        // Start stays disabled while saving, before the first preview arrives, and when the
        // preview reports no affected media items.
        builder.AddAttribute(230, "disabled", this.busy || (this.preview?.MediaItems ?? 0) == 0);
        Clock(builder, 231);
        builder.AddContent(233, " ");
        builder.AddContent(234, this.Look["TimeCorrectStart"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// During the await the first render already happens with page null and failed false, showing
    /// the loading text; a null result then switches it to unavailable.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        page = await this.Client.LoadCaptureDevicesAsync(this.Tenant, this.ExecutionId);
        this.failed = this.page is null;
    }

    /// <summary>
    /// Builds the display name: Make and Model joined by a space with blank parts dropped, a
    /// fallback text when both are blank, the serial in parentheses when non-empty, and an app
    /// marker last. Example: Make A, Model null, Serial 7 gives A (7).
    /// </summary>
    private string Name(CaptureDevice device)
    {
        var model = string.Join(' ', new[] { device.Make, device.Model }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        model = model.Length == 0 ? this.Look["CaptureDeviceUnknown"] : model;
        model = device.Serial is { Length: > 0 } serial ? model + " (" + serial + ")" : model;
        return device.IxvotixApp ? model + " · " + this.Look["CaptureDeviceApp"] : model;
    }

    /// <summary>
    /// Shows one short date when first and last capture fall on the same calendar date, a range
    /// otherwise, and a dash when either end is missing.
    /// </summary>
    private string Period(CaptureDevice device) => device.First is { } first && device.Last is { } last
        ? (first.Date == last.Date ? first.ToString("d", this.Look.Culture)
            : first.ToString("d", this.Look.Culture) + " – " + last.ToString("d", this.Look.Culture))
        : "–";

    /// <summary>
    /// App devices report checked. Others show the saved correction when it is non-zero; with none
    /// saved they show the first suggestion, or unchecked when there is none.
    /// </summary>
    private string ClockText(CaptureDevice device)
    {
        if (device.IxvotixApp)
        {
            return this.Look["CaptureDeviceChecked"];
        }
        return device.Correction == 0
            ? device.Suggestions.Count > 0 ? this.Look.Format(
                "CaptureDeviceSuggested", this.Deviation(device.Suggestions[0].Seconds))
            : this.Look["CaptureDeviceUnchecked"]
            : this.Look.Format("CaptureDeviceCorrected", this.Deviation(device.Correction));
    }

    /// <summary>
    /// Formats a signed offset in seconds as parts for days, hours, minutes and seconds, skipping
    /// zero parts, then wraps it in the behind (zero or positive) or ahead (negative) pattern.
    /// Example: -3725 gives 1 h, 2 min, 5 s ahead; 3600 gives only the hour part; 0 gives a single
    /// zero-seconds part so the text is never empty.
    /// </summary>
    private string Deviation(int value)
    {
        var time = TimeSpan.FromSeconds(Math.Abs(value));
        var parts = new List<string>();
        if (time.Days > 0) parts.Add(this.Look.Format("TimeDaysShort", time.Days));
        if (time.Hours > 0) parts.Add(this.Look.Format("TimeHoursShort", time.Hours));
        if (time.Minutes > 0) { parts.Add(this.Look.Format("TimeMinutesShort", time.Minutes)); }
        if (time.Seconds > 0 || parts.Count == 0)
        {
            parts.Add(this.Look.Format("TimeSecondsShort", time.Seconds));
        }
        return this.Look.Format(
            value >= 0 ? "TimeBehind" : "TimeAhead", string.Join(' ', parts));
    }

    /// <summary>
    /// Signed total seconds from the fields. Example: behind with 1 day, 2 h, 3 min, 4 s gives
    /// ((1·24+2)·60+3)·60+4 = 93784; ahead gives -93784.
    /// </summary>
    private int Correction => (this.behind ? 1 : -1)
        * (((this.days * 24 + this.hours) * 60 + this.minutes) * 60 + this.seconds);

    /// <summary>Prefill with the saved correction, otherwise with the first suggestion;
    /// the user can always overwrite it.</summary>
    private void Open(CaptureDevice device)
    {
        this.editing = device;
        this.preview = null;
        this.formError = null;
        this.notice = null;
        // A saved correction wins over suggestions; with neither, the fields start at zero and
        // Split sets behind to true.
        var value = device.Correction != 0 ? device.Correction
            : device.Suggestions.FirstOrDefault()?.Seconds ?? 0;
        this.Split(value);
        // Not awaited: Open returns at once so the dialog renders, and PreviewAsync re-renders
        // itself when the answer arrives.
        this.PreviewAsync();
    }

    /// <summary>
    /// Inverse of Correction: the sign goes to behind and the magnitude is split by TimeSpan.
    /// Example: -3725 sets behind false, 0 days, 1 h, 2 min, 5 s. Hours, minutes and seconds end in
    /// their input ranges; days is not capped.
    /// </summary>
    private void Split(int value)
    {
        this.behind = value >= 0;
        var time = TimeSpan.FromSeconds(Math.Abs(value));
        this.days = time.Days;
        this.hours = time.Hours;
        this.minutes = time.Minutes;
        this.seconds = time.Seconds;
    }

    private Task UseAsync(int value)
    {
        this.Split(value);
        return this.PreviewAsync();
    }
    private Task SetDirectionAsync(bool value)
    {
        this.behind = value;
        return this.PreviewAsync();
    }
    private Task SetAsync(ref int field, ChangeEventArgs args)
    {
        // Empty or non-numeric input becomes 0 and negatives are raised to 0; the sign comes only
        // from the direction radios.
        field = int.TryParse(args.Value?.ToString(), out var value) ? Math.Max(0, value) : 0;
        return this.PreviewAsync();
    }

    private async Task PreviewAsync()
    {
        // With no open dialog there is nothing to preview, e.g. a field change arriving after the
        // dialog closed.
        if (this.editing is not { } device) return;
        this.preview = await this.Client.PreviewTimeCorrectionAsync(this.Tenant, this.ExecutionId,
            new TimeCorrectionInput(device.Make, device.Model, device.Serial, this.Correction));
        // Needed because the call started from Open is not awaited by an event handler, so no
        // automatic re-render follows it.
        this.StateHasChanged();
    }

    private async Task StartAsync()
    {
        // Guards against a second submit while a save is pending and against a submit with no open
        // dialog.
        if (this.busy || this.editing is not { } device) return;
        this.busy = true;
        try
        {
            var action = await this.Client.StartTimeCorrectionAsync(this.Tenant, this.ExecutionId,
                new TimeCorrectionInput(device.Make, device.Model, device.Serial, this.Correction));
            // Any code other than Saved keeps the dialog open and maps the code to a localized
            // message under WorkspaceAction_.
            if (action.Code != "Saved")
            {
                this.formError = this.Look["WorkspaceAction_" + action.Code];
                return;
            }
            // On success the dialog closes and the notice appears below the table; busy is reset
            // in finally even when the client call throws, though the exception still propagates.
            this.editing = null;
            this.notice = this.Look["TimeCorrectStarted"];
        }
        finally { this.busy = false; }
    }

    /// <summary>
    /// Ignored while busy, so neither Cancel nor the dialog's own close can drop the device
    /// mid-save; otherwise it clears editing, which hides the dialog. preview and formError are
    /// left as they are and reset by the next Open.
    /// </summary>
    private void Close() => this.editing = this.busy ? this.editing : null;
}
