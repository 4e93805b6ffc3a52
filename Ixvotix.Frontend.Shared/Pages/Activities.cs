/*
 * Renders the activities page for the cascaded tenant: a table of execution requests, the run of
 * the selected request with its counts, participants, messages and jobs, and a modal dialog that
 * creates or cancels a request. When the tenant changes, OnParametersSetAsync resets selection and
 * dialog state, loads once through RefreshAsync, then starts PollAsync, which reloads every three
 * seconds until the CancellationTokenSource in lifetime is cancelled. Clicking a row sets
 * selectedRequest or selectedJob and reloads, and every load passes both ids to LoadActivityAsync.
 * The refreshVersion counter lets only the newest load replace the shown data. DisposeAsync stops
 * polling and releases the JavaScript module that opens the dialog.
 */
namespace Ixvotix.Frontend.Shared.Pages
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using Ixvotix.Frontend.Shared.Controls;
    using Ixvotix.Frontend.Shared.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// The route has no tenant segment. The tenant arrives as a cascading value, so the same URL
    /// shows whichever tenant is currently selected.
    /// </summary>
    [Microsoft.AspNetCore.Components.Route("/activities")]
    public class Activities : Microsoft.AspNetCore.Components.ComponentBase, IAsyncDisposable
    {
        [Microsoft.AspNetCore.Components.Inject] private WorkspaceNavigation Workspace { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject] private IIxvotixClient Client { get; set; } = null!;
        /// <summary>
        /// Every visible string goes through Look, either by text key or through its Time and
        /// Format helpers. Keys are often built by concatenation further down, so renaming a state
        /// or type value also changes the key it looks up.
        /// </summary>
        [Microsoft.AspNetCore.Components.CascadingParameter] private Appearance Look { get; set; } = null!;
        /// <summary>
        /// A null tenant means nothing is selected. The page then shows only its heading and a
        /// NoTenant note, and no load or polling starts.
        /// </summary>
        [Microsoft.AspNetCore.Components.CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }

        /// <summary>
        /// The last page accepted from a load. It is null until the first non-null load for the
        /// current tenant. A later load that returns null leaves this value in place and only sets
        /// unavailable.
        /// </summary>
        private ActivityPage? activity;
        /// <summary>
        /// The selected request and job ids are sent with every load. selectedJob is cleared
        /// whenever the selected request changes, so a job id from another request is never sent.
        /// </summary>
        private long? selectedRequest;
        private long? selectedJob;
        /// <summary>
        /// The tenant that the current state belongs to. OnParametersSetAsync compares it with
        /// Tenant, so parent re-renders with an unchanged tenant neither reset nor reload. On first
        /// use, a null Tenant equals the initial null and returns at once.
        /// </summary>
        private long? loadedTenant;
        /// <summary>
        /// Incremented at the start of each RefreshAsync call. For example, a poll starts load 5
        /// and a click starts load 6; if load 5 finishes later, 5 no longer equals 6 and its result
        /// is dropped.
        /// </summary>
        private int refreshVersion;
        /// <summary>
        /// Owns the token shared by the initial load, the polling loop and user-triggered reloads
        /// for one tenant. It is replaced on every tenant change and cancelled by StopPolling.
        /// </summary>
        private System.Threading.CancellationTokenSource? lifetime;
        /// <summary>
        /// True when the most recently accepted load returned null. It only changes which message
        /// appears while activity is still null.
        /// </summary>
        private bool unavailable;
        /// <summary>
        /// True while SubmitAsync awaits the server. It disables the toolbar and dialog buttons and
        /// blocks Escape and repeated submits.
        /// </summary>
        private bool busy;
        private bool dialogOpen;
        /// <summary>
        /// Set together with dialogOpen so that OnAfterRenderAsync calls the script once, after the
        /// dialog element exists. It is cleared there so later renders do not call it again.
        /// </summary>
        private bool openOnRender;
        /// <summary>
        /// Chooses both the form the dialog shows and the server call SubmitAsync makes.
        /// </summary>
        private bool cancelling;
        private string? notice;
        /// <summary>
        /// Dialog form values. OpenDialog resets type, person, engine and profile; scope keeps its
        /// last choice between openings.
        /// </summary>
        private string type = "Work";
        private string person = "";
        private string profile = "Balanced";
        private string scope = "Thumbnails";
        private long? engine;
        /// <summary>
        /// Captured while the dialog element renders, so it only refers to a live element while
        /// dialogOpen is true.
        /// </summary>
        private Microsoft.AspNetCore.Components.ElementReference dialog;
        /// <summary>
        /// Imported the first time the dialog opens, reused afterwards, and disposed in
        /// DisposeAsync.
        /// </summary>
        private Microsoft.JSInterop.IJSObjectReference? module;

        /// <summary>
        /// Looks up selectedRequest in the current list. The result is null when nothing is
        /// selected or the id is absent from the latest load, for example a request 42 that dropped
        /// out of a polled list, and a null result disables the cancel button.
        /// </summary>
        private ActivityRequest? Selected => activity?.Requests.FirstOrDefault(x => x.Id == selectedRequest);
        /// <summary>
        /// The offered types depend on rights. CanAdjust on the loaded page gives all seven,
        /// including Maintenance whatever CanManage says. Otherwise Workspace.CanManage adds
        /// Maintenance to the five base types.
        /// </summary>
        private IEnumerable<string> RequestTypes => activity?.CanAdjust == true
            ? new[] { "Work", "LearnPerson", "Rebase", "Analyze", "FaceGroups", "Maintenance", "PerformanceAdjustment" }
            : Workspace.CanManage
                ? new[] { "Work", "LearnPerson", "Rebase", "Analyze", "FaceGroups", "Maintenance" }
                : new[] { "Work", "LearnPerson", "Rebase", "Analyze", "FaceGroups" };

        /// <summary>
        /// The render tree is written by hand. Each sequence number is a fixed constant tied to one
        /// source position, which the diff uses to match frames between renders. When editing, keep
        /// the numbers unique and increasing, and do not give an existing number to different
        /// content.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The tab title combines the localized page name with a fixed suffix.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, Look["Activities"]);
                title.AddMarkupContent(3, " · Ixvotix");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n");
            builder.OpenElement(5, "section");
            builder.AddAttribute(6, "class", "workspace-page");
            builder.OpenElement(7, "header");
            builder.AddAttribute(8, "class", "workspace-heading");
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "eyebrow");
            builder.AddContent(11, Look["WorkspaceMenu"]);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n        ");
            builder.OpenElement(13, "h1");
            builder.AddContent(14, Look["Activities"]);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n        ");
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "muted");
            builder.AddContent(18, Look["ActivitiesIntro"]);
            builder.CloseElement();
            builder.CloseElement();

            // Without a tenant only the NoTenant note renders here. The dialog block further down
            // sits outside this branch.
            if (Tenant is not long tenant)
            {
                builder.OpenElement(19, "p");
                builder.AddAttribute(20, "class", "panel section-empty");
                builder.AddContent(21, Look["NoTenant"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(22, "section");
                builder.AddAttribute(23, "class", "panel workspace-panel");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "section-heading workspace-toolbar");
                builder.OpenElement(26, "h2");
                builder.AddContent(27, Look["ExecutionRequests"]);
                builder.CloseElement();
                builder.AddMarkupContent(28, "\r\n                ");
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "dashboard-actions");
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "primary-button");
                builder.AddAttribute(33, "type", "button");
                // Stays disabled while activity is null, so creating is only possible once a page
                // has loaded and reports CanCreate.
                builder.AddAttribute(34, "disabled", busy || activity?.CanCreate != true);
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDialog(false)));
                builder.OpenComponent<Glyph>(36);
                builder.AddComponentParameter(37, "Name", "plus");
                builder.CloseComponent();
                builder.AddContent(38, " ");
                builder.AddContent(39, Look["CreateRequest"]);
                builder.CloseElement();
                builder.AddMarkupContent(40, "\r\n                    ");
                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "class", "secondary-button");
                builder.AddAttribute(43, "type", "button");
                // Needs three things at once: not busy, page-level CanCancel, and CanCancel on the
                // selected request itself. With no selection, Selected is null and the button
                // stays disabled.
                builder.AddAttribute(44, "disabled", busy || activity?.CanCancel != true || Selected?.CanCancel != true);
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDialog(true)));
                builder.OpenComponent<Glyph>(46);
                builder.AddComponentParameter(47, "Name", "stop");
                builder.CloseComponent();
                builder.AddContent(48, " ");
                builder.AddContent(49, Look["CancelRequest"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // notice holds a text key rather than text, so it is looked up through Look on
                // every render. SubmitAsync sets it, and a tenant change clears it.
                if (notice is not null)
                {
                    builder.OpenElement(50, "p");
                    builder.AddAttribute(51, "class", "notice");
                    builder.AddAttribute(52, "role", "status");
                    builder.AddContent(53, Look[notice]);
                    builder.CloseElement();
                }

                // A null activity means the first load is pending or has only returned null;
                // unavailable decides which. Once a page has been accepted, later null loads keep
                // showing that older page.
                if (activity is null)
                {
                    builder.OpenElement(54, "p");
                    builder.AddAttribute(55, "class", "muted section-empty");
                    builder.AddContent(56, Look[unavailable ? "Unavailable" : "LoadingDashboard"]);
                    builder.CloseElement();
                }
                else if (activity.Requests.Count == 0)
                {
                    builder.OpenElement(57, "p");
                    builder.AddAttribute(58, "class", "muted section-empty");
                    builder.AddContent(59, Look["NoActivityRequests"]);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "workspace-table-scroll");
                    builder.OpenElement(62, "table");
                    builder.AddAttribute(63, "class", "workspace-table");
                    builder.OpenElement(64, "thead");
                    builder.OpenElement(65, "tr");
                    builder.OpenElement(66, "th");
                    builder.AddAttribute(67, "scope", "col");
                    builder.AddContent(68, Look["RequestType"]);
                    builder.CloseElement();
                    builder.OpenElement(69, "th");
                    builder.AddAttribute(70, "scope", "col");
                    builder.AddContent(71, Look["Status"]);
                    builder.CloseElement();
                    builder.OpenElement(72, "th");
                    builder.AddAttribute(73, "scope", "col");
                    builder.AddContent(74, Look["RequestCreated"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(75, "\r\n                        ");
                    builder.OpenElement(76, "tbody");
                    // The request list is replaced on every poll, and each row is rebuilt from the
                    // new list.
                    foreach (var request in activity.Requests)
                    {
                        builder.OpenElement(77, "tr");
                        // A null class value drops the attribute entirely for unselected rows.
                        builder.AddAttribute(78, "class", selectedRequest == request.Id ? "selected-row" : null);
                        // Keying by request id makes the diff follow a row by its id when order
                        // changes between polls, instead of reusing elements by position.
                        builder.SetKey(request.Id);
                        builder.OpenElement(79, "th");
                        builder.AddAttribute(80, "scope", "row");
                        builder.OpenElement(81, "button");
                        builder.AddAttribute(82, "class", "row-link");
                        builder.AddAttribute(83, "type", "button");
                        builder.AddAttribute(84, "aria-pressed", selectedRequest == request.Id);
                        // Each lambda captures the id of its own row, because the foreach variable
                        // is a fresh variable on every iteration.
                        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRequestAsync(request.Id)));
                        // Uses the same key scheme as the dialog's type options, so type Work
                        // looks up RunWork.
                        builder.AddContent(86, Look["Run" + request.Type]);
                        builder.AddContent(87, " ");
                        builder.OpenElement(88, "small");
                        builder.AddContent(89, "#");
                        builder.AddContent(90, request.Id);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(91, "\r\n                                ");
                        builder.OpenElement(92, "td");
                        builder.OpenElement(93, "span");
                        builder.AddAttribute(94, "class", "status-pill");
                        // The raw state goes into data-state for styling, while the label comes
                        // from the Activity_ plus state key.
                        builder.AddAttribute(95, "data-state", request.State);
                        builder.AddContent(96, Look["Activity_" + request.State]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(97, "\r\n                                ");
                        builder.OpenElement(98, "td");
                        builder.AddContent(99, Look.Time(request.Created));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(100, "section");
                builder.AddAttribute(101, "class", "panel workspace-panel");
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "section-heading");
                builder.OpenElement(104, "h2");
                builder.AddContent(105, Look["ExecutionDetails"]);
                builder.CloseElement();
                // Both the header pill and the body read activity.Run. SelectRequestAsync clears
                // Run, so both disappear until the next load brings the new request's run.
                if (activity?.Run is { } header)
                {
                    builder.OpenElement(106, "span");
                    builder.AddAttribute(107, "class", "status-pill");
                    builder.AddAttribute(108, "data-state", header.State);
                    builder.AddContent(109, Look["Activity_" + header.State]);
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (activity?.Run is { } run)
                {
                    builder.OpenElement(110, "p");
                    builder.AddAttribute(111, "class", "muted");
                    builder.AddContent(112, "#");
                    builder.AddContent(113, run.Id);
                    builder.AddMarkupContent(114, " · ");
                    builder.AddContent(115, Look.Time(run.Started));
                    builder.AddContent(116, " ");
                    // A null Ended means the run is still going, so only the start time shows.
                    // Otherwise a dash and the end time follow.
                    builder.AddContent(117, run.Ended is DateTime ended ? "– " + Look.Time(ended) : "");
                    if (run.Engine is { } runEngine)
                    {
                        builder.OpenElement(118, "span");
                        builder.AddMarkupContent(119, " · ");
                        builder.OpenComponent<Glyph>(120);
                        builder.AddComponentParameter(121, "Name", "server");
                        builder.CloseComponent();
                        builder.AddContent(122, " ");
                        builder.AddContent(123, runEngine);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(124, "\r\n                ");
                    // Five fixed counters from the run, each a number over its localized label.
                    // Nothing here checks that they add up.
                    builder.OpenElement(125, "div");
                    builder.AddAttribute(126, "class", "activity-counts");
                    builder.OpenElement(127, "div");
                    builder.OpenElement(128, "strong");
                    builder.AddContent(129, run.Total);
                    builder.CloseElement();
                    builder.OpenElement(130, "span");
                    builder.AddContent(131, Look["JobsTotal"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(132, "\r\n                    ");
                    builder.OpenElement(133, "div");
                    builder.OpenElement(134, "strong");
                    builder.AddContent(135, run.Active);
                    builder.CloseElement();
                    builder.OpenElement(136, "span");
                    builder.AddContent(137, Look["JobsActive"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(138, "\r\n                    ");
                    builder.OpenElement(139, "div");
                    builder.OpenElement(140, "strong");
                    builder.AddContent(141, run.Done);
                    builder.CloseElement();
                    builder.OpenElement(142, "span");
                    builder.AddContent(143, Look["JobsDone"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(144, "\r\n                    ");
                    builder.OpenElement(145, "div");
                    builder.OpenElement(146, "strong");
                    builder.AddContent(147, run.Failed);
                    builder.CloseElement();
                    builder.OpenElement(148, "span");
                    builder.AddContent(149, Look["JobsFailed"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(150, "\r\n                    ");
                    builder.OpenElement(151, "div");
                    builder.OpenElement(152, "strong");
                    builder.AddContent(153, run.Skipped);
                    builder.CloseElement();
                    builder.OpenElement(154, "span");
                    builder.AddContent(155, Look["JobsSkipped"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // The participant list renders only when Participants is non-null and has at
                    // least one entry.
                    if (run.Participants is { Count: > 0 } participants)
                    {
                        builder.OpenElement(156, "section");
                        builder.AddAttribute(157, "class", "participant-list");
                        builder.AddAttribute(158, "aria-labelledby", "participants-heading");
                        builder.OpenElement(159, "h3");
                        builder.AddAttribute(160, "id", "participants-heading");
                        builder.OpenComponent<Glyph>(161);
                        builder.AddComponentParameter(162, "Name", "server");
                        builder.CloseComponent();
                        builder.AddContent(163, " ");
                        builder.AddContent(164, Look["SharedEngines"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(165, "\r\n                        ");
                        builder.OpenElement(166, "ul");
                        foreach (var participant in participants)
                        {
                            builder.OpenElement(167, "li");
                            builder.OpenElement(168, "strong");
                            builder.AddContent(169, participant.Engine);
                            builder.CloseElement();
                            builder.AddMarkupContent(170, "\r\n                                    ");
                            builder.OpenElement(171, "span");
                            builder.AddAttribute(172, "class", "muted");
                            builder.AddContent(173, Look["ParticipantRole_" + participant.Role]);
                            builder.CloseElement();
                            builder.AddMarkupContent(174, "\r\n                                    ");
                            builder.OpenElement(175, "span");
                            builder.AddAttribute(176, "class", "status-pill");
                            // The pill styling goes through ParticipantPill so participant states
                            // reuse the activity style names, while the text still uses the raw
                            // participant state.
                            builder.AddAttribute(177, "data-state", ParticipantPill(participant.State));
                            builder.AddContent(178, Look["ParticipantState_" + participant.State]);
                            builder.CloseElement();
                            builder.AddMarkupContent(179, "\r\n                                    ");
                            builder.OpenElement(180, "span");
                            // Fills the ParticipantJobs format with the done count first and the
                            // failed count second.
                            builder.AddContent(181, Look.Format("ParticipantJobs", participant.Done, participant.Failed));
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    // Device capture appears only for a finished run while the selected request is
                    // of type Work. Keying by run id makes a different run create a fresh
                    // component rather than pass new parameters to the old one.
                    if (Selected?.Type == "Work" && run.Ended is not null)
                    {
                        builder.OpenComponent<CaptureDevices>(182);
                        builder.AddComponentParameter(183, "Tenant", tenant);
                        builder.AddComponentParameter(184, "ExecutionId", run.Id);
                        builder.SetKey(run.Id);
                        builder.CloseComponent();
                    }

                    builder.OpenElement(185, "div");
                    builder.AddAttribute(186, "class", "activity-details");
                    builder.OpenElement(187, "section");
                    builder.OpenElement(188, "h3");
                    builder.AddContent(189, Look["ExecutionMessages"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(190, "\r\n                        ");
                    builder.OpenComponent<ActivityTimeline>(191);
                    // The run's messages go to the shared timeline component; the selected job's
                    // messages use the same component below.
                    builder.AddComponentParameter(192, "Messages", run.Messages);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(193, "\r\n                    ");
                    builder.OpenElement(194, "section");
                    builder.OpenElement(195, "h3");
                    builder.AddContent(196, Look["ExecutionJobs"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(197, "\r\n                        ");
                    builder.OpenElement(198, "div");
                    builder.AddAttribute(199, "class", "workspace-table-scroll activity-jobs");
                    builder.OpenElement(200, "table");
                    builder.AddAttribute(201, "class", "workspace-table");
                    builder.OpenElement(202, "thead");
                    builder.OpenElement(203, "tr");
                    builder.OpenElement(204, "th");
                    builder.AddAttribute(205, "scope", "col");
                    builder.AddContent(206, Look["MediaItemName"]);
                    builder.CloseElement();
                    builder.OpenElement(207, "th");
                    builder.AddAttribute(208, "scope", "col");
                    builder.AddContent(209, Look["Status"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(210, "\r\n                                ");
                    builder.OpenElement(211, "tbody");
                    // Job rows are keyed by job id like the request rows. Their button sets
                    // selectedJob through SelectJobAsync.
                    foreach (var job in run.Jobs)
                    {
                        builder.OpenElement(212, "tr");
                        builder.AddAttribute(213, "class", selectedJob == job.Id ? "selected-row" : null);
                        builder.SetKey(job.Id);
                        builder.OpenElement(214, "th");
                        builder.AddAttribute(215, "scope", "row");
                        builder.OpenElement(216, "button");
                        builder.AddAttribute(217, "class", "row-link");
                        builder.AddAttribute(218, "type", "button");
                        builder.AddAttribute(219, "aria-pressed", selectedJob == job.Id);
                        builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectJobAsync(job.Id)));
                        builder.AddContent(221, job.Path);
                        builder.AddContent(222, " ");
                        builder.OpenElement(223, "small");
                        builder.AddContent(224, "#");
                        builder.AddContent(225, job.Id);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(226, "\r\n                                        ");
                        builder.OpenElement(227, "td");
                        // The status value's ToString text is appended to JobStatus to form the
                        // key.
                        builder.AddContent(228, Look["JobStatus" + job.Status.ToString()]);
                        if (job.Engine is { } jobEngine)
                        {
                            builder.OpenElement(229, "small");
                            builder.AddAttribute(230, "class", "muted");
                            builder.AddMarkupContent(231, " · ");
                            builder.AddContent(232, jobEngine);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    // Job messages appear only once a load returns a SelectedJob. Right after a
                    // job is clicked, the old section, or none, shows until RefreshAsync
                    // completes.
                    if (run.SelectedJob is { } shownJob)
                    {
                        builder.OpenElement(233, "h3");
                        builder.AddContent(234, Look["JobMessages"]);
                        builder.AddMarkupContent(235, " · #");
                        builder.AddContent(236, shownJob.Id);
                        builder.CloseElement();
                        builder.AddMarkupContent(237, "\r\n                            ");
                        builder.OpenComponent<ActivityTimeline>(238);
                        builder.AddComponentParameter(239, "Messages", run.JobMessages);
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(240, "p");
                    builder.AddAttribute(241, "class", "muted section-empty");
                    builder.AddAttribute(242, "role", "status");
                    // With no selection it shows SelectRequest. A selected request in state
                    // Cancelled or Disabled shows NoExecutionForRequest. Anything else shows
                    // WaitingForExecution, including a selected id missing from the list, because
                    // Selected is then null.
                    var waiting = selectedRequest is null
                        ? "SelectRequest"
                        : Selected?.State is "Cancelled" or "Disabled" ? "NoExecutionForRequest" : "WaitingForExecution";
                    builder.AddContent(243, Look[waiting]);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The dialog exists in the tree only while dialogOpen is true. Closing it removes the
            // element, and opening it again renders a new one that OnAfterRenderAsync hands to the
            // script.
            if (dialogOpen)
            {
                builder.OpenElement(244, "dialog");
                builder.AddAttribute(245, "class", "setup-dialog workspace-dialog");
                builder.AddAttribute(246, "aria-labelledby", "activity-dialog-heading");
                // Keyboard events on the dialog go to DialogKey, which handles Escape.
                builder.AddAttribute(247, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, DialogKey));
                // Stores the element in dialog so OnAfterRenderAsync can pass it to the script
                // after this render.
                builder.AddElementReferenceCapture(248, value => dialog = value);
                builder.OpenElement(249, "form");
                builder.AddAttribute(250, "class", "setup-content");
                builder.AddAttribute(251, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
                // Prevents the browser's own form submission, so submitting only runs SubmitAsync.
                // Browser validation such as required still runs first.
                builder.AddEventPreventDefaultAttribute(252, "onsubmit", true);
                builder.OpenElement(253, "h2");
                builder.AddAttribute(254, "id", "activity-dialog-heading");
                builder.AddContent(255, Look[cancelling ? "CancelRequest" : "CreateRequest"]);
                builder.CloseElement();

                // Cancel mode shows just a confirmation line. The request being cancelled is
                // whatever selectedRequest holds at submit time.
                if (cancelling)
                {
                    builder.OpenElement(256, "p");
                    builder.AddAttribute(257, "class", "muted");
                    builder.AddContent(258, Look["ConfirmCancelRequest"]);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(259, "label");
                    builder.AddAttribute(260, "class", "field");
                    builder.AddContent(261, Look["RequestType"]);
                    builder.AddMarkupContent(262, "\r\n                    ");
                    builder.OpenElement(263, "select");
                    // Two-way binding: value is formatted from the field, the onchange binder
                    // writes the field back, and SetUpdatesAttributeName tells the renderer that
                    // the browser changes value itself.
                    builder.AddAttribute(264, "value", BindConverter.FormatValue(type));
                    builder.AddAttribute(265, "onchange", EventCallback.Factory.CreateBinder(this, value => type = value, type));
                    builder.SetUpdatesAttributeName("value");
                    foreach (var requestType in RequestTypes)
                    {
                        builder.OpenElement(266, "option");
                        builder.AddAttribute(267, "value", requestType);
                        builder.AddContent(268, Look["Run" + requestType]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    // Changing type re-renders the form, so the extra fields below switch with it.
                    // person is only shown for LearnPerson, but SubmitAsync sends it for every
                    // type.
                    if (type == "LearnPerson")
                    {
                        builder.OpenElement(269, "label");
                        builder.AddAttribute(270, "class", "field");
                        builder.AddContent(271, Look["LearnPersonName"]);
                        builder.OpenElement(272, "input");
                        builder.AddAttribute(273, "required");
                        // required and maxlength 50 are enforced by the browser before onsubmit
                        // fires. SubmitAsync does not check them again.
                        builder.AddAttribute(274, "maxlength", "50");
                        builder.AddAttribute(275, "value", BindConverter.FormatValue(person));
                        builder.AddAttribute(276, "onchange", EventCallback.Factory.CreateBinder(this, value => person = value, person));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else if (type == "PerformanceAdjustment")
                    {
                        builder.OpenElement(277, "p");
                        builder.AddAttribute(278, "class", "muted");
                        builder.AddContent(279, Look["PerformanceAdjustmentExplain"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(280, "\r\n                    ");
                        builder.OpenElement(281, "label");
                        builder.AddAttribute(282, "class", "field");
                        builder.AddContent(283, Look["AdjustmentProfile"]);
                        builder.AddMarkupContent(284, "\r\n                        ");
                        builder.OpenElement(285, "select");
                        builder.AddAttribute(286, "aria-describedby", "request-profile-hint");
                        builder.AddAttribute(287, "value", BindConverter.FormatValue(profile));
                        builder.AddAttribute(288, "onchange", EventCallback.Factory.CreateBinder(this, value => profile = value, profile));
                        builder.SetUpdatesAttributeName("value");
                        // The profile choices come from PerformanceAdjustment.Profiles, and each
                        // is labelled with the Profile_ key of its name.
                        foreach (var profileName in PerformanceAdjustment.Profiles)
                        {
                            builder.OpenElement(289, "option");
                            builder.AddAttribute(290, "value", profileName);
                            builder.AddContent(291, Look["Profile_" + profileName]);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(292, "\r\n                    ");
                        builder.OpenElement(293, "p");
                        builder.AddAttribute(294, "id", "request-profile-hint");
                        builder.AddAttribute(295, "class", "field-hint");
                        // The hint key follows the selected profile, so it updates whenever the
                        // select changes.
                        builder.AddContent(296, Look["ProfileHint_" + profile]);
                        builder.CloseElement();
                        builder.AddMarkupContent(297, "\r\n                    ");
                        builder.OpenElement(298, "p");
                        builder.AddAttribute(299, "class", "field-hint");
                        // Shows the number of images that PerformanceAdjustment.RequiredImages
                        // reports through the AdjustmentNeedsImages format.
                        builder.AddContent(300, Look.Format("AdjustmentNeedsImages", PerformanceAdjustment.RequiredImages));
                        builder.CloseElement();
                    }
                    else if (type == "Maintenance")
                    {
                        builder.OpenElement(301, "p");
                        builder.AddAttribute(302, "class", "muted");
                        builder.AddContent(303, Look["MaintenanceExplain"]);
                        builder.CloseElement();
                    }
                    else if (type == "Analyze")
                    {
                        builder.OpenElement(304, "label");
                        builder.AddAttribute(305, "class", "field");
                        builder.AddContent(306, Look["AnalyzeScope"]);
                        builder.AddMarkupContent(307, "\r\n                        ");
                        // The scope list is fixed at six values. SubmitAsync sends the chosen
                        // scope only for Analyze requests.
                        builder.OpenElement(308, "select");
                        builder.AddAttribute(309, "value", BindConverter.FormatValue(scope));
                        builder.AddAttribute(310, "onchange", EventCallback.Factory.CreateBinder(this, value => scope = value, scope));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(311, "option");
                        builder.AddAttribute(312, "value", "Thumbnails");
                        builder.AddContent(313, Look["AnalyzeScope_Thumbnails"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(314, "\r\n                            ");
                        builder.OpenElement(315, "option");
                        builder.AddAttribute(316, "value", "Features");
                        builder.AddContent(317, Look["AnalyzeScope_Features"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(318, "\r\n                            ");
                        builder.OpenElement(319, "option");
                        builder.AddAttribute(320, "value", "Semantic");
                        builder.AddContent(321, Look["AnalyzeScope_Semantic"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(322, "\r\n                            ");
                        builder.OpenElement(323, "option");
                        builder.AddAttribute(324, "value", "Time");
                        builder.AddContent(325, Look["AnalyzeScope_Time"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(326, "\r\n                            ");
                        builder.OpenElement(327, "option");
                        builder.AddAttribute(328, "value", "Video");
                        builder.AddContent(329, Look["AnalyzeScope_Video"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(330, "\r\n                            ");
                        builder.OpenElement(331, "option");
                        builder.AddAttribute(332, "value", "Sound");
                        builder.AddContent(333, Look["AnalyzeScope_Sound"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(334, "\r\n                    ");
                        builder.OpenElement(335, "p");
                        builder.AddAttribute(336, "class", "field-hint");
                        // The hint key follows the selected scope.
                        builder.AddContent(337, Look["AnalyzeScopeHint_" + scope]);
                        builder.CloseElement();
                    }
                    else if (type == "FaceGroups")
                    {
                        builder.OpenElement(338, "p");
                        builder.AddAttribute(339, "class", "muted");
                        builder.AddContent(340, Look["FaceGroupsExplain"]);
                        builder.CloseElement();
                    }

                    // The engine choice appears only when the loaded page lists at least one
                    // engine. Without it, engine stays at the null that OpenDialog set.
                    if (activity?.Engines is { Count: > 0 } engines)
                    {
                        builder.OpenElement(341, "label");
                        builder.AddAttribute(342, "class", "field");
                        builder.AddContent(343, Look["RequestEngine"]);
                        builder.AddMarkupContent(344, "\r\n                        ");
                        builder.OpenElement(345, "select");
                        builder.AddAttribute(346, "aria-describedby", "request-engine-hint");
                        builder.AddAttribute(347, "value", BindConverter.FormatValue(engine));
                        builder.AddAttribute(348, "onchange", EventCallback.Factory.CreateBinder(this, value => engine = value, engine));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(349, "option");
                        // An option with an empty value binds back to null in the long? field,
                        // which is sent as no engine and labelled automatic.
                        builder.AddAttribute(350, "value");
                        builder.AddContent(351, Look["EngineAutomatic"]);
                        builder.CloseElement();
                        foreach (var option in engines)
                        {
                            builder.OpenElement(352, "option");
                            builder.AddAttribute(353, "value", option.Id);
                            builder.AddContent(354, option.Name);
                            // Offline engines stay selectable and are only marked with a suffix.
                            builder.AddContent(355, option.Online ? "" : " · " + Look["EngineOffline"]);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(356, "\r\n                    ");
                        builder.OpenElement(357, "p");
                        builder.AddAttribute(358, "id", "request-engine-hint");
                        builder.AddAttribute(359, "class", "field-hint");
                        builder.AddContent(360, Look["RequestEngineHint"]);
                        builder.CloseElement();
                    }
                }

                builder.OpenElement(361, "div");
                builder.AddAttribute(362, "class", "wizard-actions");
                builder.OpenElement(363, "button");
                builder.AddAttribute(364, "class", "secondary-button");
                builder.AddAttribute(365, "type", "button");
                // Closes without submitting. It is disabled while busy so the dialog cannot vanish
                // during a pending call.
                builder.AddAttribute(366, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
                builder.AddAttribute(367, "disabled", busy);
                builder.AddContent(368, Look["Cancel"]);
                builder.CloseElement();
                builder.AddMarkupContent(369, "\r\n                ");
                builder.OpenElement(370, "button");
                builder.AddAttribute(371, "class", "primary-button");
                builder.AddAttribute(372, "type", "submit");
                builder.AddAttribute(373, "disabled", busy);
                builder.OpenComponent<Glyph>(374);
                builder.AddComponentParameter(375, "Name", cancelling ? "stop" : "plus");
                builder.CloseComponent();
                builder.AddContent(376, " ");
                builder.AddContent(377, Look[cancelling ? "CancelRequest" : "CreateRequest"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Runs on every parameter update but only acts when the cascaded tenant actually differs
        /// from loadedTenant.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (loadedTenant == Tenant)
            {
                return;
            }

            // Stopping first cancels the old tenant's loop and any pending load, so they do not
            // write into the state being reset below.
            StopPolling();
            loadedTenant = Tenant;
            activity = null;
            // A selection from the previous tenant would otherwise be sent with the new tenant's
            // first load.
            selectedRequest = selectedJob = null;
            notice = null;
            unavailable = false;
            dialogOpen = false;
            if (Tenant is not long id)
            {
                return;
            }

            // Each tenant gets its own source, so cancelling the previous one cannot stop this
            // tenant's loading.
            lifetime = new System.Threading.CancellationTokenSource();
            var token = lifetime.Token;
            // Awaiting the first load lets the framework render again when it completes, with data
            // or with the unavailable message.
            await RefreshAsync(id, token);
            // If StopPolling ran during the first load because of another tenant change or
            // disposal, no loop starts.
            if (!token.IsCancellationRequested)
            {
                // Started without awaiting so parameter handling can finish. The loop lives until
                // its token is cancelled.
                _ = PollAsync(id, token);
            }
        }

        /// <summary>
        /// Reloads every three seconds until the token is cancelled. Cancellation ends
        /// WaitForNextTickAsync with an OperationCanceledException, which the filtered catch
        /// absorbs. Any other exception escapes the discarded task.
        /// </summary>
        private async Task PollAsync(long id, System.Threading.CancellationToken token)
        {
            using var timer = new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(3));
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    // The timer wakes off the renderer's context. InvokeAsync moves the load and
                    // its state writes onto it, so they cannot interleave with event handlers or
                    // rendering.
                    await InvokeAsync(async () =>
                    {
                        await RefreshAsync(id, token);
                        if (!token.IsCancellationRequested)
                        {
                            // Timer-driven work is not an event callback, so nothing re-renders
                            // unless this is called. It is skipped after cancellation.
                            StateHasChanged();
                        }
                    });
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Used after user actions. It reuses the current tenant's token and does nothing without a
        /// tenant or once lifetime has been cleared, such as after disposal.
        /// </summary>
        private Task RefreshSelectedAsync()
        {
            if (Tenant is not long id || lifetime is null)
            {
                return Task.CompletedTask;
            }

            return RefreshAsync(id, lifetime.Token);
        }

        private async Task RefreshAsync(long id, System.Threading.CancellationToken token)
        {
            // Every load takes the next number, whether it comes from the poll, a row click or a
            // submit.
            var version = ++refreshVersion;
            try
            {
                var loaded = await Client.LoadActivityAsync(id, selectedRequest, selectedJob, token);
                // Drops the result if the tenant's token was cancelled or a newer load started
                // meanwhile, so a slow older response cannot overwrite newer data.
                if (token.IsCancellationRequested || version != refreshVersion)
                {
                    return;
                }

                // A null result only marks the page unavailable and keeps any page already shown.
                unavailable = loaded is null;
                if (loaded is not null)
                {
                    activity = loaded;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Clears the job selection and makes a copy of the page without Run, so the previous
        /// request's details disappear at once. The render after the click shows the waiting
        /// message until the load returns the new run.
        /// </summary>
        private Task SelectRequestAsync(long id)
        {
            selectedRequest = id;
            selectedJob = null;
            if (activity is not null)
            {
                activity = activity with { Run = null };
            }
            return RefreshSelectedAsync();
        }

        /// <summary>
        /// Only the job id changes. The run stays visible and is replaced when the reload returns
        /// it with the job's messages.
        /// </summary>
        private Task SelectJobAsync(long id)
        {
            selectedJob = id;
            return RefreshSelectedAsync();
        }

        /// <summary>
        /// Resets the form for each opening, except scope. dialogOpen renders the element, and
        /// openOnRender asks OnAfterRenderAsync to hand it to the script once it exists.
        /// </summary>
        private void OpenDialog(bool cancel)
        {
            cancelling = cancel;
            type = "Work";
            person = "";
            engine = null;
            profile = "Balanced";
            dialogOpen = openOnRender = true;
        }

        /// <summary>
        /// Runs after every render but acts only on the first render after OpenDialog, while the
        /// dialog is still open.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!openOnRender || !dialogOpen)
            {
                return;
            }

            // Cleared before the awaits so a render that completes in between does not call the
            // script a second time.
            openOnRender = false;
            // The module is imported once per component and reused for later openings.
            module ??= await JS.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>("import", "./_content/Ixvotix.Frontend.Shared/appearance.js");
            // Passes the rendered dialog element, captured during this render, to the module's
            // openSetup function.
            await module.InvokeVoidAsync("openSetup", dialog);
        }

        /// <summary>
        /// Only removes the dialog from the next render. No script call is made on close.
        /// </summary>
        private void CloseDialog() => dialogOpen = false;

        /// <summary>
        /// Escape closes the dialog unless a submit is pending.
        /// </summary>
        private void DialogKey(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            if (args.Key == "Escape" && !busy)
            {
                CloseDialog();
            }
        }

        /// <summary>
        /// Sends either a cancel for the selected request or a new request built from the form. It
        /// then records the outcome as a notice key, closes the dialog and reloads.
        /// </summary>
        private async Task SubmitAsync()
        {
            // Ignores re-entry while busy, submits without a tenant, and cancels with nothing
            // selected.
            if (busy || Tenant is not long id || (cancelling && selectedRequest is null))
            {
                return;
            }

            busy = true;
            // Captures the mode before any await, so the notice below matches the call that was
            // actually made.
            var wasCancel = cancelling;
            try
            {
                // For a new request, profile is sent only for PerformanceAdjustment and scope only
                // for Analyze; person and engine are sent as they stand.
                var result = wasCancel
                    ? await Client.CancelExecutionAsync(id, selectedRequest!.Value)
                    : await Client.CreateExecutionAsync(id, new NewExecution(type, person, type == "PerformanceAdjustment" ? profile : null, engine, type == "Analyze" ? scope : null, null, null));
                // If the tenant changed during the call, the result belongs to the old tenant and
                // is discarded. The finally block still clears busy.
                if (Tenant != id)
                {
                    return;
                }

                // A successfully created request becomes the selection, so the reload below shows
                // its details.
                if (result.Code == "Saved" && !wasCancel)
                {
                    selectedRequest = result.Id;
                    selectedJob = null;
                }
                // Saved maps to a created or cancelled notice. Any other code is appended to a
                // prefix, so a code of Conflict shows the key WorkspaceAction_Conflict.
                notice = result.Code == "Saved"
                    ? wasCancel ? "CancelRequestedNotice" : "RequestCreatedNotice"
                    : "WorkspaceAction_" + result.Code;
                CloseDialog();
                // Reloads with the possibly new selection, using the current tenant's token.
                await RefreshSelectedAsync();
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Maps participant states onto the style names used by activity pills; unlisted states
        /// pass through unchanged. For example, Stopping maps to Processing and Lost maps to
        /// Failed.
        /// </summary>
        private static string ParticipantPill(string state) => state switch
        {
            "Active" or "Stopping" => "Processing",
            "Left" => "Completed",
            "Failed" or "Lost" or "Aborting" => "Failed",
            _ => state,
        };

        /// <summary>
        /// Cancels before disposing so the loop and pending loads observe cancellation. Clearing
        /// lifetime makes RefreshSelectedAsync a no-op until a new tenant starts.
        /// </summary>
        private void StopPolling()
        {
            lifetime?.Cancel();
            lifetime?.Dispose();
            lifetime = null;
        }

        /// <summary>
        /// Stops polling first, then releases the module if one was imported.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            StopPolling();
            if (module is not null)
            {
                try
                {
                    // The JavaScript side may already be gone when the component is torn down, so
                    // JSDisconnectedException is ignored.
                    await module.DisposeAsync();
                }
                catch (Microsoft.JSInterop.JSDisconnectedException)
                {
                }
            }
        }
    }
}
