/*
 * Shows one media item in a modal dialog and lets the user page through an optional list of item
 * ids with buttons, arrow keys or horizontal swipes. The user can also assign a person to a
 * detected face or start an intensive analysis of a video. Parameter changes, paging and a
 * successful naming all lead into LoadAsync. LoadAsync fetches the details and then the original's
 * address, and uses the loaded field as a token so that results of an older request are dropped
 * once a newer one has begun. The render methods only read fields that the event handlers change,
 * and the busy flag is checked by both the naming and the analysis action, so neither starts while
 * the other is pending.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ixvotix.Frontend.Shared.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>Details dialog for one media item with an optionally paginated collection.</summary>
public class MediaItemDetailsDialog : ComponentBase
{
    /// <summary>
    /// Cascaded from an ancestor component and used for every text lookup by key, for Format with
    /// arguments, and as the culture in which numbers, dates and durations are written.
    /// </summary>
    [CascadingParameter] Appearance Look { get; set; }
    [Inject] IIxvotixClient Client { get; set; }
    /// <summary>
    /// Passed as the first argument of every Client call, so items, persons, namings and executions
    /// are all requested under this tenant.
    /// </summary>
    [Parameter, EditorRequired] public long Tenant { get; set; }
    [Parameter, EditorRequired] public long MediaItemId { get; set; }
    [Parameter] public EventCallback Closed { get; set; }
    /// <summary>
    /// Optional ordered list that paging walks; the pager is only rendered when it holds more than
    /// one id, and a null list turns MoveAsync into a no-op.
    /// </summary>
    [Parameter] public IReadOnlyList<long> MediaItemIds { get; set; }
    /// <summary>
    /// Playback offset in milliseconds that LoadAsync copies into start only when the item being
    /// loaded is MediaItemId itself; items reached by paging start at the beginning.
    /// </summary>
    [Parameter] public int? StartPosition { get; set; }
    /// <summary>
    /// Not reset by LoadAsync, so the face overlay choice carries over when paging to another item.
    /// </summary>
    bool showFaces = true;
    /// <summary>
    /// Captured from the container div by RenderBrowser and focused by LoadAsync once details
    /// arrive.
    /// </summary>
    ElementReference browser;
    /// <summary>
    /// Horizontal position recorded at touch start; TouchEndAsync measures the swipe against it.
    /// </summary>
    double touchX;
    /// <summary>
    /// Video start offset in milliseconds, fed into StartFragment; null or zero means no offset.
    /// </summary>
    int? start;
    string videoNotice;
    /// <summary>
    /// Null while loading; missing tells a finished load that returned nothing apart from one still
    /// pending, which picks the status text.
    /// </summary>
    MediaItemDetails details;
    bool missing;
    bool busy;
    /// <summary>
    /// Id of the most recent LoadAsync request, set before its first await; comparing it after each
    /// await drops replies that a newer request has overtaken, and NameAsync clears it to force a
    /// reload.
    /// </summary>
    long? loaded;
    /// <summary>
    /// Item currently shown, either MediaItemId or an id reached by paging; Position looks it up in
    /// MediaItemIds.
    /// </summary>
    long? current;
    /// <summary>
    /// Person chosen in the naming form's select; null means the typed namingName is sent as a new
    /// person instead.
    /// </summary>
    long? namingPerson;
    string original;
    string namingName;
    string namingNotice;
    /// <summary>
    /// Face whose naming form is open; non-null also blocks arrow-key paging in KeyAsync.
    /// </summary>
    MediaItemFaceInfo naming;
    /// <summary>
    /// Holds "loading", "ready" or "failed"; it drives the stage's data-state, the placeholder and
    /// caption, the face boxes and the open/download links.
    /// </summary>
    string originalState = "loading";
    /// <summary>
    /// Named persons for the naming select, filled on first use by StartNaming and kept across
    /// items.
    /// </summary>
    IReadOnlyList<PersonItem> persons = [];

    /// <summary>
    /// Builds the URL fragment appended to the video address so playback starts at start. For
    /// example, start 12345 gives 12.345 seconds, written with invariant culture and one optional
    /// decimal as "#t=12.3"; null or 0 gives an empty string.
    /// </summary>
    string StartFragment {
        get {
            return start is > 0 ? FormattableString.Invariant($"#t={start.Value / 1000d:0.#}") : "";
        }
    }

    /// <summary>
    /// Wraps all content in a ModalDialog whose title falls back to the loading text until details
    /// arrive; key presses reaching the dialog go to KeyAsync, and the body comes from
    /// RenderBrowser. The sequence numbers are fixed constants that keep rising through the helper
    /// render methods, since the renderer matches frames by them when diffing. A new call site
    /// needs its own number, and existing ones should not be reordered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalDialog>(0);
        builder.AddComponentParameter(1, "Title", details?.Name ?? Look["Loading"]);
        builder.AddComponentParameter(2, "CssClass", "picture-dialog");
        builder.AddComponentParameter(3, "Closed", EventCallback.Factory.Create(this, Closed));
        builder.AddComponentParameter(4, "KeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderBrowser);
        builder.CloseComponent();
    }

    /// <summary>
    /// Formats a millisecond position as m:ss under one hour and h:mm:ss from one hour on, e.g.
    /// 75000 gives "1:15" and 3723000 gives "1:02:03".
    /// </summary>
    string Duration(int milliseconds)
    {
        var span = TimeSpan.FromMilliseconds(milliseconds);
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss", Look.Culture) : span.ToString(@"m\:ss", Look.Culture);
    }

    /// <summary>
    /// Jumps the video by changing start, which changes both the src and the key of the video
    /// element in RenderStage, so a new element is created. The state goes back to "loading" until
    /// that element reports loaded data.
    /// </summary>
    void Seek(int milliseconds)
    {
        start = milliseconds;
        originalState = "loading";
    }

    /// <summary>
    /// Requests an intensive analysis of the shown item and turns the reply code into a notice key:
    /// "Saved" shows the started message, and any other code shows "WorkspaceAction_" plus that
    /// code. It returns at once while busy or before details exist, and busy is cleared in finally
    /// even if the call throws.
    /// </summary>
    async Task IntensiveAsync()
    {
        if (busy || details == null)
            return;
        busy = true;
        try
        {
            // The item's Id is the only entry in the target list of the new execution.
            var action = await Client.CreateExecutionAsync(Tenant,
                new NewExecution("Analyze", null, null, null, "Intensive", null, [details.Id]));
            videoNotice = action.Code == "Saved" ? "VideoIntensiveStarted" : "WorkspaceAction_" + action.Code;
        }
        finally
        {
            busy = false;
        }
    }
    /// <summary>
    /// Zero-based index of the shown item in MediaItemIds, copying the list on each read. It is -1
    /// when the list is null or does not contain the item.
    /// </summary>
    int Position => MediaItemIds?.ToList().IndexOf(current ?? MediaItemId) ?? -1;

    protected override async Task OnParametersSetAsync()
    {
        // current is reset to MediaItemId on the first call, or when loaded matches neither
        // current nor MediaItemId. Otherwise an item the user paged to is kept across parent
        // re-renders, and LoadAsync returns at once because it is already loaded.
        if (current == null || loaded != current && loaded != MediaItemId)
            current = MediaItemId;
        await LoadAsync(current.Value);
    }

    async Task MoveAsync(int step)
    {
        // Moves by step from Position and ignores moves past either end. For example, with 5 ids
        // at index 4, step 1 gives 5 and nothing happens. If the item is not in the list (Position
        // -1), step 1 gives 0 and moves to the first id.
        var next = Position + step;
        if (MediaItemIds == null || next < 0 || next >= MediaItemIds.Count)
            return;
        current = MediaItemIds[next];
        await LoadAsync(current.Value);
    }

    async Task KeyAsync(KeyboardEventArgs args)
    {
        // While the naming form is open, arrow keys do not page, because loading another item
        // would clear naming and discard the half-filled form.
        if (naming != null)
            return;
        if (args.Key == "ArrowLeft")
            await MoveAsync(-1);
        else if (args.Key == "ArrowRight")
            await MoveAsync(1);
    }

    /// <summary>
    /// Uses the first changed touch; with none it records 0.
    /// </summary>
    void TouchStart(TouchEventArgs args)
        => touchX = args.ChangedTouches.FirstOrDefault()?.ClientX ?? 0;

    async Task TouchEndAsync(TouchEventArgs args)
    {
        // Falls back to the start position when no changed touch is reported, which makes the
        // delta 0 and skips paging.
        var delta = (args.ChangedTouches.FirstOrDefault()?.ClientX ?? touchX) - touchX;
        // A move of more than 60 pixels counts as a swipe: a leftward swipe (negative delta) shows
        // the next item and a rightward one the previous. For example, 300 to 200 gives -100 and
        // moves forward one.
        if (Math.Abs(delta) > 60)
            await MoveAsync(delta < 0 ? 1 : -1);
    }

    /// <summary>
    /// Turns the face box's fractional coordinates into CSS percentages with invariant culture, so
    /// the decimal separator is always a dot. For example, Left 0.1234 becomes "left:12.34%".
    /// </summary>
    static string FaceStyle(MediaItemFaceInfo face)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"left:{face.Left * 100:0.##}%;top:{face.Top * 100:0.##}%;width:{face.Width * 100:0.##}%;height:{face.Height * 100:0.##}%");

    /// <summary>
    /// Opens the naming form for a clicked face with empty inputs and no notice.
    /// </summary>
    async Task StartNaming(MediaItemFaceInfo face)
    {
        naming = face;
        namingPerson = null;
        namingName = null;
        namingNotice = null;
        // Persons are fetched only while the cache is empty, as one page of up to
        // Catalog.MaximumPageSize entries; an empty result is requested again on the next click.
        if (persons.Count == 0)
        {
            var page = await Client.LoadPersonsAsync(Tenant, new ListQuery(0, Catalog.MaximumPageSize));
            // Entries with blank names are dropped, and a null page leaves an empty list.
            persons = page?.Items.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList()
                ?? [];
        }
    }

    /// <summary>
    /// Sends the naming form. The guard stops double submits while a request is pending and stops a
    /// submit after the form was cancelled.
    /// </summary>
    async Task NameAsync()
    {
        if (busy || naming == null)
            return;
        busy = true;
        try
        {
            // Only one of the two is sent: the typed name when no existing person is selected,
            // otherwise the person id with a null name.
            var action = await Client.NameFacesAsync(Tenant,
                new FaceNaming(null, naming.Id, namingPerson == null ? namingName : null, namingPerson));
            namingNotice = "WorkspaceAction_" + action.Code;
            // Only this code closes the form and reloads; any other code leaves the form open with
            // its notice shown.
            if (action.Code == "FacesNamed")
            {
                naming = null;
                // Cleared first because LoadAsync returns early when asked for the id that is
                // already loaded, and the reload is needed to show the new face assignment.
                loaded = null;
                await LoadAsync(current ?? MediaItemId);
            }
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Loads details and then the original's address for one item, resetting all per-item state
    /// first so nothing from the previous item stays visible while the request runs.
    /// </summary>
    async Task LoadAsync(long pictureId)
    {
        // Duplicate requests for the loaded item do nothing, which is why parameter updates that
        // don't change the item don't refetch.
        if (loaded == pictureId)
            return;
        // Set before awaiting so a later call can overtake this one; the checks after each await
        // compare against it.
        loaded = pictureId;
        naming = null;
        details = null;
        missing = false;
        original = null;
        originalState = "loading";
        videoNotice = null;
        // StartPosition belongs to MediaItemId only, so paging back to that item restores its
        // start offset.
        start = pictureId == MediaItemId ? StartPosition : null;
        var value = await Client.LoadMediaItemDetailsAsync(Tenant, pictureId);
        // A newer LoadAsync has started meanwhile, so this reply is discarded.
        if (loaded != pictureId)
            return;
        details = value;
        // A null reply marks the item as missing, and RenderBrowser then shows the unavailable
        // text instead of loading.
        missing = value == null;
        if (value == null)
            return;
        // Renders the details before the original's address arrives, so the thumbnail and facts
        // appear while the second request is still running.
        StateHasChanged();
        try
        {
            // Moves keyboard focus to the container div, which tabindex -1 makes focusable from
            // script. Failures because the element is not rendered yet or the JavaScript call
            // fails are ignored, since focus is not needed for the dialog to work.
            await browser.FocusAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or JSException)
        {
        }
        // Videos already carry their stream address in the details, so only images need the extra
        // request for the original.
        if (value.Video is { } video)
            original = video.StreamAddress;
        else
        {
            var link = await Client.LoadOriginalMediaItemAsync(Tenant, pictureId);
            // Same stale-reply check as above, for the second await.
            if (loaded != pictureId)
                return;
            original = link;
            // With no address the stage shows the unavailable caption over the thumbnail.
            if (link == null)
                originalState = "failed";
        }
    }

    /// <summary>
    /// Called by the img onload and video onloadeddata events, and by their onerror events
    /// respectively.
    /// </summary>
    void OriginalLoaded() => originalState = "ready";
    void OriginalFailed() => originalState = "failed";

    /// <summary>
    /// Builds the capture line from the zone name, the UTC offset, the time source label and an
    /// optional correction. The offset in minutes is written as a signed hh:mm; for example, -330
    /// gives "UTC−05:30" and a null offset gives nothing.
    /// </summary>
    string CaptureText(MediaItemCaptureTime capture)
    {
        var zone = capture.Offset is { } offset
            ? (offset < 0 ? "UTC−" : "UTC+") + TimeSpan.FromMinutes(Math.Abs(offset)).ToString(@"hh\:mm")
            : "";
        // Empty parts are skipped when joining with " · ". A null Source uses the
        // "TimeSource_Default" key.
        var main = string.Join(" · ", new[] { capture.Zone, zone, Look["TimeSource_" + (capture.Source ?? "Default")] }
            .Where(x => !string.IsNullOrEmpty(x)));
        // A non-zero Correction is divided by 60 and rounded before being inserted into the
        // corrected note; for example, 125 gives 2.083 and shows as 2.
        return capture.Correction == 0 ? main : main + " · " + Look.Format("MediaItemTimeCorrected",
            Math.Round(capture.Correction / 60d).ToString(Look.Culture));
    }

    string Format(DateTime value) => value.ToString("g", Look.Culture);
    string Number(double value, string format) => value.ToString(format, Look.Culture);
    /// <summary>
    /// The percent format multiplies by 100, so 0.123 shows as "12.3%".
    /// </summary>
    string Percent(double value) => value.ToString("0.#%", Look.Culture);
    string YesNo(bool value) => Look[value ? "Yes" : "No"];

    /// <summary>
    /// An empty list shows an en dash instead of nothing.
    /// </summary>
    static string Join(IReadOnlyList<string> values)
        => values.Count == 0 ? "–" : string.Join(", ", values);

    /// <summary>
    /// Renders the dialog body: the pager, a status line while details are missing, and otherwise
    /// the stage, face toggle, naming form, video section, facts, measures and face table in that
    /// order.
    /// </summary>
    void RenderBrowser(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "picture-browser");
        // tabindex -1 lets LoadAsync focus this div from script without adding it to the tab
        // order.
        builder.AddAttribute(8, "tabindex", "-1");
        builder.AddAttribute(9, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, TouchStart));
        builder.AddAttribute(10, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, TouchEndAsync));
        // Keeps browser pointing at the rendered div for LoadAsync's focus call.
        builder.AddElementReferenceCapture(11, value => browser = value);
        if (MediaItemIds is { Count: > 1 } ids)
            RenderPager(builder, ids);
        if (details == null)
        {
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "class", "muted");
            builder.AddAttribute(38, "role", "status");
            builder.AddContent(39, Look[missing ? "MediaItemDetailsUnavailable" : "Loading"]);
            builder.CloseElement();
        }
        else
        {
            RenderStage(builder);
            // The toggle only appears for images with at least one positioned face (positive
            // width), because face boxes are only drawn over images.
            if (details.Faces.Any(x => x.Width > 0) && details.MediaType != "Video")
            {
                builder.OpenElement(92, "label");
                builder.AddAttribute(93, "class", "storage-toggle face-toggle");
                builder.OpenElement(94, "input");
                builder.AddAttribute(95, "type", "checkbox");
                // A manual two-way binding: the checked value is written here, the change event
                // stores the new bool in showFaces, and SetUpdatesAttributeName tells the renderer
                // that the change event updates "checked".
                builder.AddAttribute(96, "checked", BindConverter.FormatValue(showFaces));
                builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, value => showFaces = value, showFaces));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(98, " ");
                builder.AddContent(99, Look["ShowFaces"]);
                builder.CloseElement();
            }
            // The form shows only after a face box was clicked and is cleared by cancel, success
            // or loading another item.
            if (naming is { } face)
                RenderNaming(builder, face);
            if (details.Video is { } video)
                RenderVideo(builder, video);
            RenderFacts(builder);
            RenderMeasures(builder);
            // The table lists every face, including those without a box, so it can appear even
            // when no overlay or toggle is shown.
            if (details.Faces.Count > 0)
                RenderFaceTable(builder);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders previous and next buttons around an "n of count" label built from Position.
    /// </summary>
    void RenderPager(RenderTreeBuilder builder, IReadOnlyList<long> ids)
    {
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "picture-pager");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "secondary-button icon-button");
        // Position <= 0 also covers -1, so previous is disabled when the item is not in the list.
        // In that case the label shows 0 as the index.
        builder.AddAttribute(17, "disabled", Position <= 0);
        builder.AddAttribute(18, "aria-label", Look["PreviousMediaItem"]);
        builder.AddAttribute(19, "title", Look["PreviousMediaItem"]);
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(-1)));
        builder.OpenComponent<Glyph>(21);
        builder.AddComponentParameter(22, "Name", "previous");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, " ");
        builder.OpenElement(24, "span");
        builder.AddContent(25, Look.Format("MediaItemIndexOf", Position + 1, ids.Count));
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "secondary-button icon-button");
        // Disabled on the last index, matching the bound check in MoveAsync.
        builder.AddAttribute(30, "disabled", Position >= ids.Count - 1);
        builder.AddAttribute(31, "aria-label", Look["NextMediaItem"]);
        builder.AddAttribute(32, "title", Look["NextMediaItem"]);
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(1)));
        builder.OpenComponent<Glyph>(34);
        builder.AddComponentParameter(35, "Name", "next");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the figure that shows the original, a thumbnail and status caption until the
    /// original is ready, and open/download links for ready images on desktop.
    /// </summary>
    void RenderStage(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "figure");
        builder.AddAttribute(41, "class", "picture-stage");
        // Exposes the load state to the stylesheet.
        builder.AddAttribute(42, "data-state", originalState);
        // The media element is only rendered once an address is known and loading has not failed;
        // before that only the placeholder shows.
        if (original != null && originalState != "failed" && details.MediaType == "Video")
        {
            builder.OpenElement(43, "video");
            builder.AddAttribute(44, "class", "picture-original");
            // StartFragment makes the browser start playback at start.
            builder.AddAttribute(45, "src", original + StartFragment);
            builder.AddAttribute(46, "controls");
            builder.AddAttribute(47, "preload", "metadata");
            builder.AddAttribute(48, "playsinline");
            builder.AddAttribute(49, "onloadeddata", EventCallback.Factory.Create<EventArgs>(this, OriginalLoaded));
            builder.AddAttribute(50, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OriginalFailed));
            // Keying on the full address means a Seek produces a new video element instead of
            // patching src on the old one.
            builder.SetKey(original + StartFragment);
            builder.CloseElement();
        }
        else if (original != null && originalState != "failed")
        {
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "picture-frame");
            builder.OpenElement(53, "img");
            builder.AddAttribute(54, "class", "picture-original");
            // On non-mobile clients a "display=1" query is appended to the image address; the link
            // below uses the bare address.
            builder.AddAttribute(55, "src", Client.IsMobile ? original : original + "?display=1");
            builder.AddAttribute(56, "alt", details.Name);
            builder.AddAttribute(57, "onload", EventCallback.Factory.Create<ProgressEventArgs>(this, OriginalLoaded));
            builder.AddAttribute(58, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OriginalFailed));
            builder.CloseElement();
            // Face boxes wait for the image to finish loading and respect the face toggle.
            if (originalState == "ready" && showFaces)
            {
                // Faces with zero width have no box to draw and are skipped.
                foreach (var box in details.Faces.Where(x => x.Width > 0))
                {
                    builder.OpenElement(59, "button");
                    builder.AddAttribute(60, "type", "button");
                    // Faces without a person get the extra "unknown" class; for named ones only
                    // "face-box " remains.
                    builder.AddAttribute(61, "class", "face-box " + (box.PersonId == null ? "unknown" : null));
                    builder.AddAttribute(62, "style", FaceStyle(box));
                    builder.AddAttribute(63, "title", box.Person ?? Look["UnknownFace"]);
                    builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartNaming(box)));
                    // Keyed by face id so boxes keep their identity when the list changes after a
                    // reload.
                    builder.SetKey(box.Id);
                    builder.OpenElement(65, "span");
                    builder.AddContent(66, box.Person ?? "?");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        // The thumbnail and caption stay until the original is ready, so they remain visible over
        // a failed original.
        if (originalState != "ready")
        {
            if (details.Thumbnail is { } thumbnail)
            {
                builder.OpenElement(67, "img");
                builder.AddAttribute(68, "class", "picture-placeholder");
                builder.AddAttribute(69, "src", thumbnail);
                builder.AddAttribute(70, "alt");
                builder.CloseElement();
            }
            builder.OpenElement(71, "figcaption");
            builder.AddAttribute(72, "class", "picture-stage-note");
            builder.AddAttribute(73, "role", "status");
            // A failed load shows the alert glyph and unavailable text; any other non-ready state
            // shows the loading text.
            if (originalState == "failed")
            {
                builder.OpenComponent<Glyph>(74);
                builder.AddComponentParameter(75, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(76, Look["OriginalUnavailable"]);
            }
            else
                builder.AddContent(77, Look["OriginalLoading"]);
            builder.CloseElement();
        }
        // The open and download links are only offered for loaded images on non-mobile clients;
        // videos get their download link in RenderVideo.
        if (originalState == "ready" && !Client.IsMobile && original != null && details.MediaType != "Video")
        {
            builder.OpenElement(78, "span");
            builder.AddAttribute(79, "class", "picture-stage-links");
            builder.OpenElement(80, "a");
            builder.AddAttribute(81, "class", "picture-full-link");
            builder.AddAttribute(82, "href", original);
            builder.AddAttribute(83, "target", "_blank");
            builder.AddAttribute(84, "rel", "noopener");
            builder.AddContent(85, Look["OpenOriginal"]);
            builder.CloseElement();
            builder.AddMarkupContent(86, " ");
            builder.OpenElement(87, "a");
            builder.AddAttribute(88, "class", "picture-full-link");
            // Asks the server for a download of the same original by appending "download=1".
            builder.AddAttribute(89, "href", original + "?download=1");
            builder.AddAttribute(90, "download");
            builder.AddContent(91, Look["DownloadOriginal"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the naming form for one face. The user picks an existing person, or leaves the empty
    /// option selected and types a new name, and then assigns or cancels.
    /// </summary>
    void RenderNaming(RenderTreeBuilder builder, MediaItemFaceInfo face)
    {
        builder.OpenElement(100, "form");
        builder.AddAttribute(101, "class", "workspace-form face-naming");
        // Submit runs NameAsync, and preventDefault stops the browser's own form submission.
        builder.AddAttribute(102, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, NameAsync));
        builder.AddEventPreventDefaultAttribute(103, "onsubmit", true);
        builder.OpenElement(104, "fieldset");
        // Disabling the fieldset disables every control inside it while a request is pending.
        builder.AddAttribute(105, "disabled", busy);
        builder.OpenElement(106, "legend");
        // The prompt differs when the face is already assigned to someone.
        builder.AddContent(107, Look[face.PersonId == null ? "WhoIsThis" : "FaceIsSomeoneElse"]);
        builder.CloseElement();
        builder.AddMarkupContent(108, " ");
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "form-columns");
        builder.OpenElement(111, "label");
        builder.AddAttribute(112, "class", "field");
        builder.AddContent(113, Look["ExistingPerson"]);
        builder.AddMarkupContent(114, " ");
        builder.OpenElement(115, "select");
        // Binds the select to the nullable person id; the change event converts the chosen value
        // back into namingPerson.
        builder.AddAttribute(116, "value", BindConverter.FormatValue(namingPerson));
        builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, value => namingPerson = value, namingPerson));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(118, "option");
        // An option with an empty value stands for "new person"; choosing it converts to null,
        // which brings back the name input below.
        builder.AddAttribute(119, "value");
        builder.AddContent(120, Look["NewPersonOption"]);
        builder.CloseElement();
        foreach (var person in persons)
        {
            builder.OpenElement(121, "option");
            builder.AddAttribute(122, "value", person.Id);
            builder.AddContent(123, person.DisplayName ?? person.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The name input only shows while no existing person is chosen, since NameAsync ignores
        // the name otherwise.
        if (namingPerson == null)
        {
            builder.OpenElement(124, "label");
            builder.AddAttribute(125, "class", "field");
            builder.AddContent(126, Look["NewPersonName"]);
            builder.OpenElement(127, "input");
            builder.AddAttribute(128, "maxlength", "50");
            builder.AddAttribute(129, "value", BindConverter.FormatValue(namingName));
            // Bound on change, so namingName is updated when the field loses focus or the form
            // submits, not on each keystroke.
            builder.AddAttribute(130, "onchange", EventCallback.Factory.CreateBinder(this, value => namingName = value, namingName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(131, " ");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "dashboard-actions");
        builder.OpenElement(134, "button");
        builder.AddAttribute(135, "type", "submit");
        builder.AddAttribute(136, "class", "primary-button");
        builder.OpenComponent<Glyph>(137);
        builder.AddComponentParameter(138, "Name", "check");
        builder.CloseComponent();
        builder.AddContent(139, " ");
        builder.AddContent(140, Look["AssignFace"]);
        builder.CloseElement();
        builder.AddMarkupContent(141, " ");
        builder.OpenElement(142, "button");
        builder.AddAttribute(143, "type", "button");
        builder.AddAttribute(144, "class", "secondary-button");
        // Cancel only closes the form; typed values are cleared by the next StartNaming.
        builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => naming = null));
        builder.AddContent(146, Look["Cancel"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Shows the result code of the last naming attempt while the form stays open.
        if (namingNotice != null)
        {
            builder.OpenElement(147, "p");
            builder.AddAttribute(148, "class", "notice");
            builder.AddAttribute(149, "role", "status");
            builder.AddContent(150, Look[namingNotice]);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the video section: fact chips, the intensive-analysis action with its last run time,
    /// and seekable sound and transcript lists.
    /// </summary>
    void RenderVideo(RenderTreeBuilder builder, MediaItemVideoInfo video)
    {
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "video-facts");
        builder.OpenElement(153, "span");
        builder.AddAttribute(154, "class", "chip");
        builder.AddContent(155, Look.Format("VideoDuration", Duration(video.Duration)));
        builder.CloseElement();
        // Frame rate and codec chips are only shown when known.
        if (video.FrameRate is { } rate)
        {
            builder.OpenElement(156, "span");
            builder.AddAttribute(157, "class", "chip");
            builder.AddContent(158, Look.Format("VideoFrameRate", rate.ToString("0.##", Look.Culture)));
            builder.CloseElement();
        }
        if (video.Codec is { } codec)
        {
            builder.OpenElement(159, "span");
            builder.AddAttribute(160, "class", "chip");
            builder.AddContent(161, codec);
            builder.CloseElement();
        }
        builder.OpenElement(162, "span");
        builder.AddAttribute(163, "class", "chip");
        builder.AddContent(164, Look[video.HasAudio ? "VideoWithSound" : "VideoWithoutSound"]);
        builder.CloseElement();
        // The stream address doubles as the download link, offered only on non-mobile clients.
        if (!Client.IsMobile)
        {
            builder.OpenElement(165, "a");
            builder.AddAttribute(166, "class", "picture-full-link");
            builder.AddAttribute(167, "href", video.StreamAddress);
            builder.AddAttribute(168, "download");
            builder.AddContent(169, Look["DownloadOriginal"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(170, " ");
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "dashboard-actions");
        builder.OpenElement(173, "button");
        builder.AddAttribute(174, "type", "button");
        builder.AddAttribute(175, "class", "secondary-button");
        // Shares busy with the naming form, so this button is disabled while either request is
        // pending.
        builder.AddAttribute(176, "disabled", busy);
        builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IntensiveAsync));
        builder.OpenComponent<Glyph>(178);
        builder.AddComponentParameter(179, "Name", "search");
        builder.CloseComponent();
        builder.AddContent(180, " ");
        builder.AddContent(181, Look["VideoIntensive"]);
        builder.CloseElement();
        builder.AddMarkupContent(182, " ");
        builder.OpenElement(183, "span");
        builder.AddAttribute(184, "class", "field-hint");
        // Shows the time of the last intensive analysis when there was one, otherwise a general
        // hint.
        builder.AddContent(185, video.IntensiveAnalysisTime is { } analyzed
            ? Look.Format("VideoIntensiveDone", Look.Clock.Format(analyzed, Look.Culture))
            : Look["VideoIntensiveHint"]);
        builder.CloseElement();
        builder.CloseElement();
        // Result of the last analysis request, cleared when another item is loaded.
        if (videoNotice != null)
        {
            builder.OpenElement(186, "p");
            builder.AddAttribute(187, "class", "notice");
            builder.AddAttribute(188, "role", "status");
            builder.AddContent(189, Look[videoNotice]);
            builder.CloseElement();
        }
        if (video.Sounds.Count > 0)
        {
            builder.OpenElement(190, "h3");
            builder.AddContent(191, Look["VideoSounds"]);
            builder.CloseElement();
            builder.AddMarkupContent(192, " ");
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "sound-list");
            // Groups sounds by class, orders the groups by their best score with the highest
            // first, and keeps at most 24 groups.
            foreach (var group in video.Sounds.GroupBy(x => x.Class).OrderByDescending(g => g.Max(x => x.Score)).Take(24))
            {
                builder.OpenElement(195, "div");
                builder.AddAttribute(196, "class", "sound-group");
                builder.OpenElement(197, "strong");
                builder.AddContent(198, SoundNames.Display(group.Key, Look.Language));
                builder.CloseElement();
                // Each group lists at most 8 of its entries in their given order; each entry is a
                // button that seeks to its position.
                foreach (var sound in group.Take(8))
                {
                    builder.OpenElement(199, "button");
                    builder.AddAttribute(200, "type", "button");
                    builder.AddAttribute(201, "class", "link-button");
                    // Each button captures its own sound, so a click seeks to that sound's
                    // position.
                    builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Seek(sound.Position)));
                    builder.AddContent(203, Duration(sound.Position));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (video.Transcript.Count > 0)
        {
            builder.OpenElement(204, "h3");
            builder.AddContent(205, Look["VideoTranscript"]);
            builder.CloseElement();
            builder.AddMarkupContent(206, " ");
            builder.OpenElement(207, "ol");
            builder.AddAttribute(208, "class", "transcript-list");
            // Every transcript segment becomes a list entry whose time button seeks the video to
            // the segment start.
            foreach (var segment in video.Transcript)
            {
                builder.OpenElement(209, "li");
                builder.OpenElement(210, "button");
                builder.AddAttribute(211, "type", "button");
                builder.AddAttribute(212, "class", "link-button");
                builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Seek(segment.Position)));
                builder.AddContent(214, Duration(segment.Position));
                builder.CloseElement();
                builder.AddContent(215, " ");
                builder.AddContent(216, segment.Text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders a definition list of the item's facts (date, capture, event, people, tags,
    /// locations, position) and then the problem list.
    /// </summary>
    void RenderFacts(RenderTreeBuilder builder)
    {
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "picture-details");
        builder.OpenElement(219, "dl");
        builder.AddAttribute(220, "class", "detail-list");
        builder.OpenElement(221, "div");
        builder.OpenElement(222, "dt");
        builder.AddContent(223, Look["MediaItemDate"]);
        builder.CloseElement();
        builder.OpenElement(224, "dd");
        builder.AddContent(225, Format(details.Date));
        builder.CloseElement();
        builder.CloseElement();
        // Capture information is optional; the device row also needs a non-blank device name.
        if (details.Capture is { } capture)
        {
            builder.OpenElement(226, "div");
            builder.OpenElement(227, "dt");
            builder.AddContent(228, Look["MediaItemCaptureSource"]);
            builder.CloseElement();
            builder.OpenElement(229, "dd");
            builder.AddContent(230, CaptureText(capture));
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(capture.Device))
            {
                builder.OpenElement(231, "div");
                builder.OpenElement(232, "dt");
                builder.AddContent(233, Look["CaptureDevice"]);
                builder.CloseElement();
                builder.OpenElement(234, "dd");
                builder.AddContent(235, capture.Device);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.OpenElement(236, "div");
        builder.OpenElement(237, "dt");
        builder.AddContent(238, Look["MediaItemEvent"]);
        builder.CloseElement();
        builder.OpenElement(239, "dd");
        // A missing event shows as an en dash, like the empty lists through Join.
        builder.AddContent(240, details.Event ?? "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(241, " ");
        builder.OpenElement(242, "div");
        builder.OpenElement(243, "dt");
        builder.AddContent(244, Look["MediaItemPeople"]);
        builder.CloseElement();
        builder.OpenElement(245, "dd");
        builder.AddContent(246, Join(details.People));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(247, " ");
        builder.OpenElement(248, "div");
        builder.OpenElement(249, "dt");
        builder.AddContent(250, Look["MediaItemTags"]);
        builder.CloseElement();
        builder.OpenElement(251, "dd");
        builder.AddContent(252, Join(details.Tags));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(253, " ");
        builder.OpenElement(254, "div");
        builder.OpenElement(255, "dt");
        builder.AddContent(256, Look["MediaItemLocations"]);
        builder.CloseElement();
        builder.OpenElement(257, "dd");
        // With no locations the entry shows a static dash instead of a list.
        if (details.Locations.Count == 0)
            builder.AddMarkupContent(258, "<span>–</span>");
        else
        {
            builder.OpenElement(259, "ul");
            builder.AddAttribute(260, "class", "location-list");
            foreach (var location in details.Locations)
            {
                // A null MissingLocations list means no location is marked missing.
                var lost = details.MissingLocations?.Contains(location) ?? false;
                builder.OpenElement(261, "li");
                // data-missing carries the missing flag to the stylesheet, and a missing location
                // also gets the alert pill.
                builder.AddAttribute(262, "data-missing", lost);
                builder.AddContent(263, location);
                if (lost)
                {
                    builder.OpenElement(264, "span");
                    builder.AddAttribute(265, "class", "status-pill");
                    builder.AddAttribute(266, "data-state", "Failed");
                    builder.OpenComponent<Glyph>(267);
                    builder.AddComponentParameter(268, "Name", "alert");
                    builder.CloseComponent();
                    builder.AddContent(269, " ");
                    builder.AddContent(270, Look["CopyMissing"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The position row needs both latitude and longitude and shows each with five decimals in
        // the user's culture.
        if (details.Latitude is { } latitude && details.Longitude is { } longitude)
        {
            builder.OpenElement(271, "div");
            builder.OpenElement(272, "dt");
            builder.AddContent(273, Look["MediaItemPosition"]);
            builder.CloseElement();
            builder.OpenElement(274, "dd");
            builder.AddContent(275, latitude.ToString("0.00000", Look.Culture));
            builder.AddContent(276, ", ");
            builder.AddContent(277, longitude.ToString("0.00000", Look.Culture));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(278, " ");
        builder.OpenElement(279, "h3");
        builder.AddContent(280, Look["MediaItemProblems"]);
        builder.CloseElement();
        // The problems heading always shows, with either a "no problems" note or one chip per
        // problem.
        if (details.Problems.Count == 0)
        {
            builder.OpenElement(281, "p");
            builder.AddAttribute(282, "class", "muted");
            builder.AddContent(283, Look["NoMediaItemProblems"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(284, "ul");
            builder.AddAttribute(285, "class", "problem-chips detail-chips");
            foreach (var problem in details.Problems)
            {
                builder.OpenElement(286, "li");
                // A null class leaves the attribute off for problems that are not acknowledged.
                builder.AddAttribute(287, "class", problem.Acknowledged ? "acknowledged" : null);
                builder.AddContent(288, Look["Problem_" + problem.Code]);
                builder.AddContent(289, problem.Acknowledged ? " · " + Look["ProblemAcknowledged"] : "");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the measured image features, or a "no measures" note when the item has none.
    /// </summary>
    void RenderMeasures(RenderTreeBuilder builder)
    {
        builder.OpenElement(290, "h3");
        builder.AddContent(291, Look["MediaItemMeasures"]);
        builder.CloseElement();
        // Returns right after the note, so nothing below runs without features.
        if (details.Features is not { } features)
        {
            builder.OpenElement(292, "p");
            builder.AddAttribute(293, "class", "muted");
            builder.AddContent(294, Look["NoMediaItemMeasures"]);
            builder.CloseElement();
            return;
        }
        builder.OpenElement(295, "dl");
        builder.AddAttribute(296, "class", "detail-list measure-list");
        builder.OpenElement(297, "div");
        builder.OpenElement(298, "dt");
        builder.AddContent(299, Look["MeasureResolution"]);
        builder.CloseElement();
        builder.OpenElement(300, "dd");
        builder.AddContent(301, features.Width);
        builder.AddMarkupContent(302, " × ");
        builder.AddContent(303, features.Height);
        builder.AddContent(304, " (");
        // Width is converted to double before multiplying, so the product is computed in floating
        // point. For example, 4000 × 3000 gives 12000000 / 1e6, shown as "12.0" MP.
        builder.AddContent(305, ((double)features.Width * features.Height / 1e6).ToString("0.0", Look.Culture));
        builder.AddMarkupContent(306, " MP) · ");
        builder.AddContent(307, Look["Orientation_" + features.Orientation]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(308, " ");
        builder.OpenElement(309, "div");
        builder.OpenElement(310, "dt");
        builder.AddContent(311, Look["MeasureBrightness"]);
        builder.CloseElement();
        builder.OpenElement(312, "dd");
        // Brightness is shown as a whole number out of 255.
        builder.AddContent(313, Number(features.Brightness, "0"));
        builder.AddContent(314, " / 255");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(315, " ");
        builder.OpenElement(316, "div");
        builder.OpenElement(317, "dt");
        builder.AddContent(318, Look["MeasureOverexposed"]);
        builder.CloseElement();
        builder.OpenElement(319, "dd");
        // Overexposed and underexposed fractions go through Percent, e.g. 0.052 shows as "5.2%".
        builder.AddContent(320, Percent(features.Overexposed));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(321, " ");
        builder.OpenElement(322, "div");
        builder.OpenElement(323, "dt");
        builder.AddContent(324, Look["MeasureUnderexposed"]);
        builder.CloseElement();
        builder.OpenElement(325, "dd");
        builder.AddContent(326, Percent(features.Underexposed));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(327, " ");
        builder.OpenElement(328, "div");
        builder.OpenElement(329, "dt");
        builder.AddContent(330, Look["MeasureContrast"]);
        builder.CloseElement();
        builder.OpenElement(331, "dd");
        builder.AddContent(332, Number(features.Contrast, "0.0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(333, " ");
        builder.OpenElement(334, "div");
        builder.OpenElement(335, "dt");
        builder.AddContent(336, Look["MeasureSharpness"]);
        builder.CloseElement();
        builder.OpenElement(337, "dd");
        builder.AddContent(338, Number(features.Sharpness, "0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(339, " ");
        builder.OpenElement(340, "div");
        builder.OpenElement(341, "dt");
        builder.AddContent(342, Look["MeasureColorCast"]);
        builder.CloseElement();
        builder.OpenElement(343, "dd");
        builder.AddContent(344, Number(features.ColorCast, "0.0"));
        // A channel name is added only when the features report one.
        builder.AddContent(345, features.ColorCastChannel is { } channel ? " · " + Look["Channel_" + channel] : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(346, " ");
        builder.OpenElement(347, "div");
        builder.OpenElement(348, "dt");
        builder.AddContent(349, Look["MeasureGrayscale"]);
        builder.CloseElement();
        builder.OpenElement(350, "dd");
        builder.AddContent(351, YesNo(features.Grayscale));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(352, " ");
        builder.OpenElement(353, "div");
        builder.OpenElement(354, "dt");
        builder.AddContent(355, Look["MeasureFaces"]);
        builder.CloseElement();
        builder.OpenElement(356, "dd");
        builder.AddContent(357, features.FaceCount);
        // Appends a note when face detection was skipped, so a count of 0 is not read as "no
        // faces".
        builder.AddContent(358, features.FaceDetectionSkipped ? " · " + Look["FaceDetectionSkipped"] : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a table with one row per face: number, person, an extra position column for videos,
    /// and eye, smile, mouth, pose and quality values.
    /// </summary>
    void RenderFaceTable(RenderTreeBuilder builder)
    {
        // Both the header and every row test this same flag, so the optional position column stays
        // aligned.
        var isVideo = details.MediaType == "Video";
        builder.OpenElement(359, "h3");
        builder.AddContent(360, Look["MediaItemFaces"]);
        builder.CloseElement();
        builder.AddMarkupContent(361, " ");
        builder.OpenElement(362, "div");
        builder.AddAttribute(363, "class", "workspace-table-scroll");
        builder.OpenElement(364, "table");
        builder.AddAttribute(365, "class", "workspace-table face-table");
        builder.OpenElement(366, "thead");
        builder.OpenElement(367, "tr");
        builder.AddMarkupContent(368, "<th scope=\"col\">#</th>");
        builder.OpenElement(369, "th");
        builder.AddAttribute(370, "scope", "col");
        builder.AddContent(371, Look["FacePerson"]);
        builder.CloseElement();
        if (isVideo)
        {
            builder.OpenElement(372, "th");
            builder.AddAttribute(373, "scope", "col");
            builder.AddContent(374, Look["VideoPosition"]);
            builder.CloseElement();
        }
        builder.OpenElement(375, "th");
        builder.AddAttribute(376, "scope", "col");
        builder.AddContent(377, Look["FaceEyes"]);
        builder.CloseElement();
        builder.AddMarkupContent(378, " ");
        builder.OpenElement(379, "th");
        builder.AddAttribute(380, "scope", "col");
        builder.AddContent(381, Look["FaceSmile"]);
        builder.CloseElement();
        builder.OpenElement(382, "th");
        builder.AddAttribute(383, "scope", "col");
        builder.AddContent(384, Look["FaceMouth"]);
        builder.CloseElement();
        builder.OpenElement(385, "th");
        builder.AddAttribute(386, "scope", "col");
        builder.AddContent(387, Look["FacePose"]);
        builder.CloseElement();
        builder.AddMarkupContent(388, " ");
        builder.OpenElement(389, "th");
        builder.AddAttribute(390, "scope", "col");
        builder.AddContent(391, Look["FaceQuality"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(392, " ");
        builder.OpenElement(393, "tbody");
        foreach (var face in details.Faces)
        {
            builder.OpenElement(394, "tr");
            builder.OpenElement(395, "th");
            builder.AddAttribute(396, "scope", "row");
            // Index is zero-based, so the first face shows as 1.
            builder.AddContent(397, face.Index + 1);
            builder.CloseElement();
            builder.AddMarkupContent(398, " ");
            builder.OpenElement(399, "td");
            builder.AddContent(400, face.Person ?? "–");
            builder.CloseElement();
            if (isVideo)
            {
                builder.OpenElement(401, "td");
                // A face without a position leaves the cell empty; otherwise its time is a button
                // that seeks the video there.
                if (face.Position is { } at)
                {
                    builder.OpenElement(402, "button");
                    builder.AddAttribute(403, "type", "button");
                    builder.AddAttribute(404, "class", "link-button");
                    builder.AddAttribute(405, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Seek(at)));
                    builder.AddContent(406, Duration(at));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(407, "td");
            // Null values show a dash instead of a yes/no answer.
            builder.AddContent(408, face.EyesClosed is { } closed ? Look[closed ? "EyesClosedValue" : "EyesOpenValue"] : "–");
            builder.CloseElement();
            builder.AddMarkupContent(409, " ");
            builder.OpenElement(410, "td");
            builder.AddContent(411, face.Smiling is { } smiling ? YesNo(smiling) : "–");
            builder.CloseElement();
            builder.AddMarkupContent(412, " ");
            builder.OpenElement(413, "td");
            builder.AddContent(414, face.MouthOpen is { } mouth ? Percent(mouth) : "–");
            builder.CloseElement();
            builder.AddMarkupContent(415, " ");
            builder.OpenElement(416, "td");
            // The pose is only shown when yaw is known; a missing pitch or roll is shown as 0.
            builder.AddContent(417, face.Yaw is { } yaw
                ? Look.Format("FacePoseValue", Number(yaw, "0"), Number(face.Pitch ?? 0, "0"), Number(face.Roll ?? 0, "0"))
                : "–");
            // Compared with true because LookingAway is nullable; null and false both add nothing.
            builder.AddContent(418, face.LookingAway == true ? " · " + Look["FaceLookingAway"] : "");
            builder.CloseElement();
            builder.AddMarkupContent(419, " ");
            builder.OpenElement(420, "td");
            builder.AddContent(421, Look.Format("FaceQualityValue", Number(face.Sharpness, "0"), Number(face.Brightness, "0")));
            // Sharpness and brightness are always shown, and a cropped face adds the cropped-face
            // problem label.
            builder.AddContent(422, face.Cropped ? " · " + Look["Problem_FaceCropped"] : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
