/*
 * Drives a multi-step setup dialog that collects a tenant, detection settings, storage sources and
 * outputs, and, on a first run, an initial account, all into one SetupDraft that is sent to the
 * client in a single save. The render tree is built by hand: BuildRenderTree draws the shared
 * frame and hands the form body to one builder method per step, chosen by the step field.
 * NextAsync validates the current step before moving forward, and on the last step it saves.
 * Moving onto the summary step starts a background image check over every source, which decides
 * whether performance adjustment can be offered. A JavaScript module, imported after the first
 * render, opens, focuses and closes the dialog element.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>
/// Blazor component for the setup dialog. Step numbers run from StartStep up to LastStep, and the
/// order is account (0), tenant (1), sources (2), outputs (3), summary (4). The account step is
/// only reachable when FirstRun is set.
/// </summary>
public class SetupWizard : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Language tags with their display labels, one toggle button each. Each label stays in its own
    /// language whatever the current language is.
    /// </summary>
    private static readonly (string Tag, string Label)[] Languages =
        [("de", "Deutsch"), ("en", "English")];
    /// <summary>
    /// Holds everything the user enters. The same instance is edited by every step and sent
    /// unchanged in shape to SaveSetupAsync.
    /// </summary>
    private readonly SetupDraft draft = new();
    /// <summary>
    /// Current step number. Moving forward happens only through NextAsync and moving back only
    /// through GoBack, and the Back button is only rendered above StartStep, so step stays within
    /// StartStep..LastStep.
    /// </summary>
    private int step;
    private const int LastStep = 4;
    private bool checkingImages;
    /// <summary>
    /// Image check results keyed by source instance, not by position. A null value means the check
    /// for that source is still running, and a source missing from the map has not been checked in
    /// this run.
    /// </summary>
    private readonly Dictionary<SetupSource, StorageTestResult> imageChecks = [];
    /// <summary>
    /// Profile preselected in the adjustment dropdown. It is sent only when startAdjustment is set
    /// and enough images were found.
    /// </summary>
    private string adjustmentProfile = "Balanced";
    /// <summary>
    /// Kept outside the draft so the confirmation is compared locally in NextAsync and never
    /// becomes part of the saved draft.
    /// </summary>
    private string repeatPassword = "";
    private bool startAdjustment;
    /// <summary>
    /// Set only while SaveSetupAsync runs. It disables the buttons and makes NextAsync and
    /// CloseAsync return early, so a second submit or an Escape press during the save does nothing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Text key rather than display text. BuildNotice looks it up through Look when rendering.
    /// </summary>
    private string? error;
    /// <summary>
    /// Storage validation failure from the last forward attempt on the source or output step. It
    /// takes precedence over error in BuildNotice and is cleared on every navigation and removal.
    /// </summary>
    private StorageProblem? storageProblem;
    private string? adapterDocumentation;
    private EngineSupport? support;
    /// <summary>
    /// Requests that OnAfterRenderAsync move focus to the step heading after the next render. It is
    /// consumed once and then reset.
    /// </summary>
    private bool focusStep;
    private ElementReference dialog;
    /// <summary>
    /// JavaScript module imported on first render. It stays null until then, so every call on it is
    /// guarded.
    /// </summary>
    private IJSObjectReference? module;
    /// <summary>
    /// Entry last chosen in the source list. It may point at an entry no longer in the draft, and
    /// CurrentSource corrects that.
    /// </summary>
    private SetupSource? selectedSource;
    private SetupOutput? selectedOutput;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IIxvotixClient Client { get; set; } = default!;
    [CascadingParameter] private Appearance Look { get; set; } = default!;
    [Parameter] public bool FirstRun { get; set; }
    [Parameter] public EventCallback Closed { get; set; }
    [Parameter] public EventCallback<SetupResponse> Completed { get; set; }

    /// <summary>
    /// The account step exists only on a first run, so otherwise numbering starts at the tenant
    /// step.
    /// </summary>
    private int StartStep => FirstRun ? 0 : 1;
    /// <summary>
    /// True when at least one finished check found RequiredImages or more. Pending null results and
    /// null image counts never match the pattern, so it stays false while nothing has finished.
    /// </summary>
    private bool EnoughImages => imageChecks.Values.Any(result =>
        result?.Images is >= PerformanceAdjustment.RequiredImages);
    /// <summary>
    /// Returns the selected source when it still belongs to the draft, and otherwise resets the
    /// selection to the first source as a side effect. This relies on the draft always holding at
    /// least one source, which OnInitializedAsync and the two-entry guard in Remove keep true.
    /// </summary>
    private SetupSource CurrentSource => selectedSource is { } source && draft.Sources.Contains(source)
        ? source
        : selectedSource = draft.Sources[0];
    private SetupOutput CurrentOutput => selectedOutput is { } output && draft.Outputs.Contains(output)
        ? output
        : selectedOutput = draft.Outputs[0];
    /// <summary>
    /// Titles are always the numbered label, whatever the source's content. For example, the second
    /// source gets SourceNumber formatted with 2.
    /// </summary>
    private string SourceTitle(SetupSource source, int number) =>
        Look.Format("SourceNumber", number);
    /// <summary>
    /// Uses the trimmed output name once one is typed and falls back to the numbered label while
    /// the name is blank.
    /// </summary>
    private string OutputTitle(SetupOutput output, int number) =>
        string.IsNullOrWhiteSpace(output.Name) ? Look.Format("OutputNumber", number) : output.Name.Trim();
    /// <summary>
    /// Position of the current storage problem, but only when it belongs to the asked-for list
    /// (outputs when output is true). This lets each list mark its own faulty entry and ignore the
    /// other list's problems.
    /// </summary>
    private int? ProblemNumber(bool output) =>
        storageProblem is { IsOutput: var problemIsOutput } problem && problemIsOutput == output
            ? problem.Number
            : null;
    private void Select(SetupSource source) => selectedSource = source;
    private void Select(SetupOutput output) => selectedOutput = output;
    /// <summary>
    /// New entries are selected right away so the editor below the list switches to them.
    /// </summary>
    private void AddSource()
    {
        selectedSource = new SetupSource();
        draft.Sources.Add(selectedSource);
    }
    private void AddOutput()
    {
        selectedOutput = new SetupOutput();
        draft.Outputs.Add(selectedOutput);
    }
    /// <summary>
    /// Refuses to remove the last remaining source or one not in the list. When the selected entry
    /// is removed, the selection moves to the entry that took its index, or to the new last entry.
    /// For example, removing index 2 of three leaves Min(2, 1) = 1 selected. The stale storage
    /// problem is dropped because its entry number may now point elsewhere.
    /// </summary>
    private void Remove(SetupSource source)
    {
        var index = draft.Sources.IndexOf(source);
        if (draft.Sources.Count < 2 || index < 0)
        {
            return;
        }
        draft.Sources.RemoveAt(index);
        if (source == selectedSource)
        {
            selectedSource = draft.Sources[Math.Min(index, draft.Sources.Count - 1)];
        }
        storageProblem = null;
    }
    /// <summary>
    /// Same rules as removing a source, applied to the output list.
    /// </summary>
    private void Remove(SetupOutput output)
    {
        var index = draft.Outputs.IndexOf(output);
        if (draft.Outputs.Count < 2 || index < 0)
        {
            return;
        }
        draft.Outputs.RemoveAt(index);
        if (output == selectedOutput)
        {
            selectedOutput = draft.Outputs[Math.Min(index, draft.Outputs.Count - 1)];
        }
        storageProblem = null;
    }

    /// <summary>
    /// Builds the dialog frame: language switch, step progress list, step counter, heading and
    /// intro, then a form whose body depends on step, followed by the notice and the action
    /// buttons. Sequence numbers inside loops repeat for each item, as Blazor expects for static
    /// builder code.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "class", "setup-dialog");
        builder.AddAttribute(2, "aria-labelledby", "setup-heading");
        // Escape is handled on the dialog itself so it goes through CloseAsync and its busy check.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyAsync));
        // The captured element is what the JavaScript calls receive. It is only valid after the
        // first render, which is why opening the dialog waits for OnAfterRenderAsync.
        builder.AddElementReferenceCapture(4, value => dialog = value);
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "setup-content");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "wizard-language");
        builder.AddAttribute(9, "role", "group");
        builder.AddAttribute(10, "aria-label", Look["Language"]);
        foreach (var (tag, label) in Languages)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "lang", tag);
            builder.AddAttribute(14, "aria-pressed", Look.Language == tag ? "true" : "false");
            builder.AddAttribute(15, "disabled", busy);
            // Keeps the current theme and switches only the language.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Look.Apply(Look.Theme, tag, true)));
            builder.AddContent(17, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(18, "ol");
        builder.AddAttribute(19, "class", "wizard-steps");
        builder.AddAttribute(20, "aria-label", Look["SetupProgress"]);
        // Draws one progress item per reachable step. The current step gets aria-current and
        // earlier ones get data-complete. Both attributes are passed as null when they do not
        // apply, so Blazor leaves them off the element.
        for (var number = StartStep; number <= LastStep; number++)
        {
            builder.OpenElement(21, "li");
            builder.AddAttribute(22, "aria-current", number == step ? "step" : null);
            builder.AddAttribute(23, "data-complete", number < step ? "true" : null);
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "sr-only");
            builder.AddContent(26, Look["SetupStep" + number]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "class", "eyebrow wizard-label");
        // Counts steps from 1 for display. On a first run, step 2 gives 2 - 0 + 1 = 3 of 5.
        // Otherwise it gives 2 - 1 + 1 = 2 of 4.
        builder.AddContent(29, Look.Format("SetupCount", step - StartStep + 1, LastStep + 1 - StartStep));
        builder.CloseElement();

        builder.OpenElement(30, "h2");
        builder.AddAttribute(31, "id", "setup-heading");
        // The heading takes script focus (tabindex -1) so focusSetupStep can move focus to it
        // after a step change.
        builder.AddAttribute(32, "tabindex", "-1");
        builder.AddContent(33, Look["SetupStep" + step]);
        builder.CloseElement();

        builder.OpenElement(34, "p");
        builder.AddAttribute(35, "class", "muted");
        builder.AddContent(36, Look["SetupIntro" + step]);
        builder.CloseElement();

        builder.OpenElement(37, "form");
        // Submitting the form, whether with Enter or the primary button, runs NextAsync. The
        // browser's own submit is prevented so the page does not reload.
        builder.AddAttribute(38, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, NextAsync));
        builder.AddEventPreventDefaultAttribute(39, "onsubmit", true);
        // The account step also needs a draft account, which OnInitializedAsync creates only on a
        // first run.
        if (step == 0 && draft.Account is { } account)
        {
            BuildAccountStep(builder, account);
        }
        else if (step == 1)
        {
            BuildTenantStep(builder);
        }
        else if (step == 2)
        {
            BuildSourceStep(builder);
        }
        else if (step == 3)
        {
            BuildOutputStep(builder);
        }
        else
        {
            BuildSummaryStep(builder);
        }
        BuildNotice(builder);
        BuildActions(builder);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders name, username, password and password confirmation fields bound directly to the
    /// draft account. Only the confirmation goes into repeatPassword. The values update on change,
    /// so each field is written when it loses focus.
    /// </summary>
    private void BuildAccountStep(RenderTreeBuilder builder, SetupAccount account)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "form-columns");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "field");
        builder.OpenElement(104, "label");
        builder.AddAttribute(105, "for", "setup-firstname");
        builder.AddContent(106, Look["Firstname"]);
        builder.CloseElement();
        builder.OpenElement(107, "input");
        builder.AddAttribute(108, "id", "setup-firstname");
        builder.AddAttribute(109, "autocomplete", "given-name");
        builder.AddAttribute(110, "required");
        builder.AddAttribute(111, "maxlength", "50");
        builder.AddAttribute(112, "value", BindConverter.FormatValue(account.Firstname));
        builder.AddAttribute(113, "onchange", EventCallback.Factory.CreateBinder(this, value => account.Firstname = value, account.Firstname));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "field");
        builder.OpenElement(116, "label");
        builder.AddAttribute(117, "for", "setup-lastname");
        builder.AddContent(118, Look["Lastname"]);
        builder.CloseElement();
        builder.OpenElement(119, "input");
        builder.AddAttribute(120, "id", "setup-lastname");
        builder.AddAttribute(121, "autocomplete", "family-name");
        builder.AddAttribute(122, "required");
        builder.AddAttribute(123, "maxlength", "100");
        builder.AddAttribute(124, "value", BindConverter.FormatValue(account.Lastname));
        builder.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, value => account.Lastname = value, account.Lastname));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "field");
        builder.OpenElement(128, "label");
        builder.AddAttribute(129, "for", "setup-username");
        builder.AddContent(130, Look["Username"]);
        builder.CloseElement();
        builder.OpenElement(131, "input");
        builder.AddAttribute(132, "id", "setup-username");
        builder.AddAttribute(133, "autocomplete", "username");
        builder.AddAttribute(134, "autocapitalize", "none");
        builder.AddAttribute(135, "required");
        builder.AddAttribute(136, "maxlength", "50");
        builder.AddAttribute(137, "value", BindConverter.FormatValue(account.Username));
        builder.AddAttribute(138, "onchange", EventCallback.Factory.CreateBinder(this, value => account.Username = value, account.Username));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "form-columns");

        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "field");
        builder.OpenElement(143, "label");
        builder.AddAttribute(144, "for", "setup-password");
        builder.AddContent(145, Look["Password"]);
        builder.CloseElement();
        builder.OpenElement(146, "input");
        builder.AddAttribute(147, "id", "setup-password");
        builder.AddAttribute(148, "type", "password");
        builder.AddAttribute(149, "autocomplete", "new-password");
        builder.AddAttribute(150, "required");
        // Browser-side length limits come from PasswordRules. The full rule check is repeated in
        // NextAsync through PasswordRules.Problem.
        builder.AddAttribute(151, "minlength", PasswordRules.MinimumLength);
        builder.AddAttribute(152, "maxlength", PasswordRules.MaximumLength);
        builder.AddAttribute(153, "aria-describedby", "setup-password-hint");
        builder.AddAttribute(154, "value", BindConverter.FormatValue(account.Password));
        builder.AddAttribute(155, "onchange", EventCallback.Factory.CreateBinder(this, value => account.Password = value, account.Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(156, "span");
        builder.AddAttribute(157, "id", "setup-password-hint");
        builder.AddAttribute(158, "class", "field-hint");
        builder.AddContent(159, Look.Format("SetupPasswordHint", PasswordRules.MinimumLength));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "field");
        builder.OpenElement(162, "label");
        builder.AddAttribute(163, "for", "setup-repeat");
        builder.AddContent(164, Look["SetupRepeatPassword"]);
        builder.CloseElement();
        builder.OpenElement(165, "input");
        builder.AddAttribute(166, "id", "setup-repeat");
        builder.AddAttribute(167, "type", "password");
        builder.AddAttribute(168, "autocomplete", "new-password");
        builder.AddAttribute(169, "required");
        builder.AddAttribute(170, "minlength", PasswordRules.MinimumLength);
        builder.AddAttribute(171, "maxlength", PasswordRules.MaximumLength);
        builder.AddAttribute(172, "value", BindConverter.FormatValue(repeatPassword));
        builder.AddAttribute(173, "onchange", EventCallback.Factory.CreateBinder(this, value => repeatPassword = value, repeatPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders tenant name and description plus the detection size settings. The width and height
    /// inputs are disabled while the original-size option is checked.
    /// </summary>
    private void BuildTenantStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "field");
        builder.OpenElement(202, "label");
        builder.AddAttribute(203, "for", "tenant-name");
        builder.AddContent(204, Look["TenantName"]);
        builder.CloseElement();
        builder.OpenElement(205, "input");
        builder.AddAttribute(206, "id", "tenant-name");
        builder.AddAttribute(207, "required");
        builder.AddAttribute(208, "maxlength", "100");
        builder.AddAttribute(209, "value", BindConverter.FormatValue(draft.TenantName));
        builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.TenantName = value, draft.TenantName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "field");
        builder.OpenElement(213, "label");
        builder.AddAttribute(214, "for", "tenant-description");
        builder.AddContent(215, Look["TenantDescription"]);
        builder.CloseElement();
        builder.OpenElement(216, "textarea");
        builder.AddAttribute(217, "id", "tenant-description");
        builder.AddAttribute(218, "maxlength", "2000");
        builder.AddAttribute(219, "rows", "3");
        builder.AddAttribute(220, "value", BindConverter.FormatValue(draft.Description));
        builder.AddAttribute(221, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Description = value, draft.Description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(222, "fieldset");
        builder.AddAttribute(223, "class", "location-editor performance-settings");
        builder.OpenElement(224, "legend");
        builder.AddAttribute(225, "class", "label");
        builder.AddContent(226, Look["DetectionSettings"]);
        builder.CloseElement();

        builder.OpenElement(227, "label");
        builder.AddAttribute(228, "class", "storage-toggle");
        builder.OpenElement(229, "input");
        builder.AddAttribute(230, "type", "checkbox");
        builder.AddAttribute(231, "aria-describedby", "detection-hint");
        // Checking this box disables both size inputs and makes NextAsync skip the size
        // validation.
        builder.AddAttribute(232, "checked", BindConverter.FormatValue(draft.DetectionUseOriginalSize));
        builder.AddAttribute(233, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.DetectionUseOriginalSize = value, draft.DetectionUseOriginalSize));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(234, " ");
        builder.AddContent(235, Look["DetectionUseOriginalSize"]);
        builder.CloseElement();

        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "form-columns");

        builder.OpenElement(238, "div");
        builder.AddAttribute(239, "class", "field");
        builder.OpenElement(240, "label");
        builder.AddAttribute(241, "for", "detection-width");
        builder.AddContent(242, Look["DetectionWidth"]);
        builder.CloseElement();
        builder.OpenElement(243, "input");
        builder.AddAttribute(244, "id", "detection-width");
        builder.AddAttribute(245, "type", "number");
        builder.AddAttribute(246, "required");
        builder.AddAttribute(247, "min", InferenceSettings.MinimumDetectionSize);
        builder.AddAttribute(248, "max", InferenceSettings.MaximumDetectionSize);
        builder.AddAttribute(249, "step", InferenceSettings.DetectionSizeStep);
        builder.AddAttribute(250, "aria-describedby", "detection-hint");
        builder.AddAttribute(251, "disabled", draft.DetectionUseOriginalSize);
        // Invariant culture keeps the number format independent of the chosen UI language, so the
        // browser's number input always receives a value it can parse.
        builder.AddAttribute(252, "value", BindConverter.FormatValue(draft.DetectionWidth, CultureInfo.InvariantCulture));
        builder.AddAttribute(253, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.DetectionWidth = value, draft.DetectionWidth, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(254, "div");
        builder.AddAttribute(255, "class", "field");
        builder.OpenElement(256, "label");
        builder.AddAttribute(257, "for", "detection-height");
        builder.AddContent(258, Look["DetectionHeight"]);
        builder.CloseElement();
        builder.OpenElement(259, "input");
        builder.AddAttribute(260, "id", "detection-height");
        builder.AddAttribute(261, "type", "number");
        builder.AddAttribute(262, "required");
        builder.AddAttribute(263, "min", InferenceSettings.MinimumDetectionSize);
        builder.AddAttribute(264, "max", InferenceSettings.MaximumDetectionSize);
        builder.AddAttribute(265, "step", InferenceSettings.DetectionSizeStep);
        builder.AddAttribute(266, "aria-describedby", "detection-hint");
        builder.AddAttribute(267, "disabled", draft.DetectionUseOriginalSize);
        builder.AddAttribute(268, "value", BindConverter.FormatValue(draft.DetectionHeight, CultureInfo.InvariantCulture));
        builder.AddAttribute(269, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.DetectionHeight = value, draft.DetectionHeight, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(270, "p");
        builder.AddAttribute(271, "id", "detection-hint");
        builder.AddAttribute(272, "class", "field-hint");
        builder.AddContent(273, Look["DetectionSizeHint"]);
        builder.CloseElement();

        builder.OpenElement(274, "p");
        builder.AddAttribute(275, "class", "field-hint performance-auto-hint");
        builder.OpenComponent<Glyph>(276);
        builder.AddComponentParameter(277, "Name", "gauge");
        builder.CloseComponent();
        builder.AddContent(278, " ");
        builder.AddContent(279, Look["PerformanceAutoHint"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the source list next to an editor for the selected source. The list reports selection,
    /// removal and addition back into this component, so the draft stays the single owner of the
    /// entries.
    /// </summary>
    private void BuildSourceStep(RenderTreeBuilder builder)
    {
        var source = CurrentSource;
        // One-based position used in titles and element ids. It is stable because CurrentSource
        // always returns an entry from the list.
        var number = draft.Sources.IndexOf(source) + 1;
        builder.OpenComponent<StorageList<SetupSource>>(300);
        builder.AddComponentParameter(301, "Items", (IReadOnlyList<SetupSource>)draft.Sources);
        builder.AddComponentParameter(302, "Selected", source);
        builder.AddComponentParameter(303, "SelectedChanged", EventCallback.Factory.Create(this, new Action<SetupSource>(Select)));
        builder.AddComponentParameter(304, "Removed", EventCallback.Factory.Create(this, new Action<SetupSource>(Remove)));
        builder.AddComponentParameter(305, "Added", EventCallback.Factory.Create(this, AddSource));
        builder.AddComponentParameter(306, "Title", new Func<SetupSource, int, string>(SourceTitle));
        builder.AddComponentParameter(307, "Label", Look["SetupStep2"]);
        builder.AddComponentParameter(308, "AddLabel", Look["AddSource"]);
        builder.AddComponentParameter(309, "ProblemNumber", ProblemNumber(false));
        builder.CloseComponent();

        builder.OpenElement(310, "fieldset");
        builder.AddAttribute(311, "class", "location-editor storage-detail");
        // Keying the fieldset by source instance makes Blazor rebuild the editor when another
        // source is selected, instead of reusing the previous editor's state.
        builder.SetKey(source);
        builder.OpenElement(312, "legend");
        builder.AddAttribute(313, "class", "label");
        builder.AddContent(314, Look.Format("EditEntry", SourceTitle(source, number)));
        builder.CloseElement();
        builder.OpenComponent<StorageEditor>(315);
        builder.AddComponentParameter(316, "Storage", (SetupStorage)source);
        builder.AddComponentParameter(317, "Id", $"source-{number}");
        builder.AddComponentParameter(318, "DocumentationUrl", adapterDocumentation);
        builder.AddComponentParameter(319, "Support", support);
        // The editor changes the storage object in place. Re-rendering the wizard afterwards keeps
        // titles and the summary in sync with those edits.
        builder.AddComponentParameter(320, "Changed", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Same layout as the source step, plus a name field for each output. The list is disabled
    /// while saving.
    /// </summary>
    private void BuildOutputStep(RenderTreeBuilder builder)
    {
        var output = CurrentOutput;
        var number = draft.Outputs.IndexOf(output) + 1;
        builder.OpenComponent<StorageList<SetupOutput>>(400);
        builder.AddComponentParameter(401, "Items", (IReadOnlyList<SetupOutput>)draft.Outputs);
        builder.AddComponentParameter(402, "Selected", output);
        builder.AddComponentParameter(403, "SelectedChanged", EventCallback.Factory.Create(this, new Action<SetupOutput>(Select)));
        builder.AddComponentParameter(404, "Removed", EventCallback.Factory.Create(this, new Action<SetupOutput>(Remove)));
        builder.AddComponentParameter(405, "Added", EventCallback.Factory.Create(this, AddOutput));
        builder.AddComponentParameter(406, "Title", new Func<SetupOutput, int, string>(OutputTitle));
        builder.AddComponentParameter(407, "Label", Look["SetupStep3"]);
        builder.AddComponentParameter(408, "AddLabel", Look["AddOutput"]);
        builder.AddComponentParameter(409, "ProblemNumber", ProblemNumber(true));
        builder.AddComponentParameter(410, "Disabled", busy);
        builder.CloseComponent();

        builder.OpenElement(411, "fieldset");
        builder.AddAttribute(412, "class", "location-editor storage-detail");
        builder.SetKey(output);
        builder.OpenElement(413, "legend");
        builder.AddAttribute(414, "class", "label");
        builder.AddContent(415, Look.Format("EditEntry", OutputTitle(output, number)));
        builder.CloseElement();

        builder.OpenElement(416, "div");
        builder.AddAttribute(417, "class", "field");
        builder.OpenElement(418, "label");
        builder.AddAttribute(419, "for", $"output-name-{number}");
        builder.AddContent(420, Look["OutputName"]);
        builder.CloseElement();
        builder.OpenElement(421, "input");
        builder.AddAttribute(422, "id", $"output-name-{number}");
        builder.AddAttribute(423, "required");
        builder.AddAttribute(424, "maxlength", "50");
        builder.AddAttribute(425, "value", BindConverter.FormatValue(output.Name));
        // Bound on input rather than change, so the list title and legend update with each
        // keystroke.
        builder.AddAttribute(426, "oninput", EventCallback.Factory.CreateBinder(this, value => output.Name = value, output.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<StorageEditor>(427);
        builder.AddComponentParameter(428, "Storage", (SetupStorage)output);
        builder.AddComponentParameter(429, "Id", $"output-{number}");
        builder.AddComponentParameter(430, "DocumentationUrl", adapterDocumentation);
        builder.AddComponentParameter(431, "Support", support);
        builder.AddComponentParameter(432, "Changed", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Summarises the draft read-only: tenant name, number of sources, output names and the
    /// detection setting. Below that it shows per-source image check states and the optional
    /// performance adjustment choice.
    /// </summary>
    private void BuildSummaryStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(500, "dl");
        builder.AddAttribute(501, "class", "setup-summary");

        builder.OpenElement(502, "div");
        builder.OpenElement(503, "dt");
        builder.AddContent(504, Look["TenantName"]);
        builder.CloseElement();
        builder.OpenElement(505, "dd");
        builder.AddContent(506, draft.TenantName.Trim());
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(507, "div");
        builder.OpenElement(508, "dt");
        builder.AddContent(509, Look["SetupStep2"]);
        builder.CloseElement();
        builder.OpenElement(510, "dd");
        builder.AddContent(511, draft.Sources.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(512, "div");
        builder.OpenElement(513, "dt");
        builder.AddContent(514, Look["SetupStep3"]);
        builder.CloseElement();
        builder.OpenElement(515, "dd");
        builder.AddContent(516, string.Join(", ", draft.Outputs.Select(output => output.Name.Trim())));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(517, "div");
        builder.OpenElement(518, "dt");
        builder.AddContent(519, Look["DetectionSettings"]);
        builder.CloseElement();
        builder.OpenElement(520, "dd");
        builder.AddContent(521, Look.Format("SetupDetectionSummary",
            draft.DetectionUseOriginalSize ? Look["OriginalSizeShort"] : $"{draft.DetectionWidth}×{draft.DetectionHeight}"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(522, "section");
        builder.AddAttribute(523, "class", "adjustment-intro");
        builder.AddAttribute(524, "aria-labelledby", "adjustment-heading");

        builder.OpenElement(525, "h3");
        builder.AddAttribute(526, "id", "adjustment-heading");
        builder.OpenComponent<Glyph>(527);
        builder.AddComponentParameter(528, "Name", "gauge");
        builder.CloseComponent();
        builder.AddContent(529, " ");
        builder.AddContent(530, Look["PerformanceAdjustment"]);
        builder.CloseElement();

        builder.OpenElement(531, "p");
        builder.AddContent(532, Look["PerformanceAdjustmentExplain"]);
        builder.CloseElement();

        builder.OpenElement(533, "ul");
        builder.AddAttribute(534, "class", "adjustment-points");
        builder.OpenElement(535, "li");
        builder.AddContent(536, Look["PerformanceAdjustmentPoint1"]);
        builder.CloseElement();
        builder.OpenElement(537, "li");
        builder.AddContent(538, Look["PerformanceAdjustmentPoint2"]);
        builder.CloseElement();
        builder.OpenElement(539, "li");
        builder.AddContent(540, Look["PerformanceAdjustmentPoint3"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(541, "ul");
        builder.AddAttribute(542, "class", "source-checks");
        builder.AddAttribute(543, "aria-live", "polite");
        // Rows follow the current draft order and look up results by instance. A source with no
        // entry in imageChecks gets a null result and is shown as still checking.
        for (var index = 0; index < draft.Sources.Count; index++)
        {
            var result = imageChecks.GetValueOrDefault(draft.Sources[index]);
            builder.OpenElement(544, "li");
            builder.AddAttribute(545, "data-state", ImageState(result));
            builder.OpenElement(546, "span");
            builder.AddContent(547, Look.Format("SourceNumber", index + 1));
            builder.CloseElement();
            builder.OpenElement(548, "span");
            builder.AddContent(549, ImageText(result));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(550, "label");
        builder.AddAttribute(551, "class", "storage-toggle");
        builder.OpenElement(552, "input");
        builder.AddAttribute(553, "type", "checkbox");
        // The toggle can only be used once some source has enough images and no save is running.
        builder.AddAttribute(554, "disabled", !EnoughImages || busy);
        builder.AddAttribute(555, "checked", BindConverter.FormatValue(startAdjustment));
        builder.AddAttribute(556, "onchange", EventCallback.Factory.CreateBinder(this, value => startAdjustment = value, startAdjustment));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(557, " ");
        builder.AddContent(558, Look["StartAdjustmentAfterSetup"]);
        builder.CloseElement();

        // The profile picker appears only while adjustment is both requested and possible. If the
        // checks have finished without enough images, it is replaced by a hint that shows the
        // required count.
        if (startAdjustment && EnoughImages)
        {
            builder.OpenElement(559, "div");
            builder.AddAttribute(560, "class", "field");
            builder.OpenElement(561, "label");
            builder.AddAttribute(562, "for", "adjustment-profile");
            builder.AddContent(563, Look["AdjustmentProfile"]);
            builder.CloseElement();
            builder.OpenElement(564, "select");
            builder.AddAttribute(565, "id", "adjustment-profile");
            builder.AddAttribute(566, "aria-describedby", "adjustment-profile-hint");
            builder.AddAttribute(567, "value", BindConverter.FormatValue(adjustmentProfile));
            builder.AddAttribute(568, "onchange", EventCallback.Factory.CreateBinder(this, value => adjustmentProfile = value, adjustmentProfile));
            builder.SetUpdatesAttributeName("value");
            foreach (var profile in PerformanceAdjustment.Profiles)
            {
                builder.OpenElement(569, "option");
                builder.AddAttribute(570, "value", profile);
                builder.AddContent(571, Look["Profile_" + profile]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(572, "span");
            builder.AddAttribute(573, "id", "adjustment-profile-hint");
            builder.AddAttribute(574, "class", "field-hint");
            builder.AddContent(575, Look["ProfileHint_" + adjustmentProfile]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!checkingImages && !EnoughImages)
        {
            builder.OpenElement(576, "p");
            builder.AddAttribute(577, "class", "field-hint");
            builder.AddContent(578, Look.Format("AdjustmentNeedsImages", PerformanceAdjustment.RequiredImages));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows at most one alert. A storage problem is shown as the numbered entry followed by its
    /// detail text, formatted with the field label or with an empty string when no field is given,
    /// and only when there is no storage problem does the plain error key appear.
    /// </summary>
    private void BuildNotice(RenderTreeBuilder builder)
    {
        if (storageProblem is { } problem)
        {
            var entry = Look.Format(problem.IsOutput ? "OutputNumber" : "SourceNumber", problem.Number);
            var detail = Look.Format(problem.Key, problem.Field is { } field ? Look[field] : "");
            builder.OpenElement(600, "p");
            builder.AddAttribute(601, "class", "notice wizard-notice");
            builder.AddAttribute(602, "role", "alert");
            builder.AddContent(603, Look.Format("StorageValidationAt", entry, detail));
            builder.CloseElement();
        }
        else if (error is not null)
        {
            builder.OpenElement(604, "p");
            builder.AddAttribute(605, "class", "notice wizard-notice");
            builder.AddAttribute(606, "role", "alert");
            builder.AddContent(607, Look[error]);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Cancel is always available unless saving, and Back is shown only after the first reachable
    /// step. The submit button reads Saving while busy, Next before the last step and SaveSetup on
    /// it.
    /// </summary>
    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(700, "div");
        builder.AddAttribute(701, "class", "wizard-actions");

        builder.OpenElement(702, "button");
        builder.AddAttribute(703, "class", "secondary-button cancel");
        builder.AddAttribute(704, "type", "button");
        builder.AddAttribute(705, "disabled", busy);
        builder.AddAttribute(706, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(707, Look["Cancel"]);
        builder.CloseElement();

        if (step > StartStep)
        {
            builder.OpenElement(708, "button");
            builder.AddAttribute(709, "class", "secondary-button");
            builder.AddAttribute(710, "type", "button");
            builder.AddAttribute(711, "disabled", busy);
            builder.AddAttribute(712, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(713, Look["Back"]);
            builder.CloseElement();
        }

        builder.OpenElement(714, "button");
        builder.AddAttribute(715, "class", "primary-button");
        builder.AddAttribute(716, "type", "submit");
        builder.AddAttribute(717, "disabled", busy);
        builder.AddContent(718, Look[busy ? "Saving" : step < LastStep ? "Next" : "SaveSetup"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Starts at the first reachable step and seeds the draft with one source and one output, which
    /// the selection and removal logic relies on. It then works out the storage adapter help link
    /// and loads the engine support data passed to both storage editors.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        step = StartStep;
        if (FirstRun)
        {
            draft.Account = new SetupAccount();
        }
        AddSource();
        AddOutput();
        if (Client.IsMobile)
        {
            // On mobile a relative link cannot be resolved, so the link is built from the saved
            // server address. It is set only when that address is an absolute HTTPS URI, and
            // otherwise stays null.
            var (server, _) = await Client.LoadLoginAsync();
            if (Uri.TryCreate(server, UriKind.Absolute, out var baseUri) &&
                baseUri.Scheme == Uri.UriSchemeHttps)
            {
                adapterDocumentation = new Uri(baseUri, "hilfe/speicheradapter").AbsoluteUri;
            }
        }
        else
        {
            adapterDocumentation = "hilfe/speicheradapter";
        }
        support = await Client.LoadEngineSupportAsync();
    }

    /// <summary>
    /// The module import and the opening of the dialog wait until after the first render, because
    /// the dialog element reference only exists then. Later renders only move focus when a step
    /// change asked for it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Ixvotix.Frontend.Shared/appearance.js");
            await module.InvokeVoidAsync("openSetup", dialog);
        }
        else if (focusStep && module is not null)
        {
            focusStep = false;
            await module.InvokeVoidAsync("focusSetupStep", dialog);
        }
    }

    /// <summary>
    /// Validates the current step and either advances one step or, on the last step, saves. Every
    /// attempt first clears the old error and storage problem, so a notice always reflects the
    /// latest attempt.
    /// </summary>
    private async Task NextAsync()
    {
        if (busy)
        {
            return;
        }
        error = null;
        storageProblem = null;
        if (step == 0)
        {
            // The confirmation is compared before the password rules, so a mismatch is reported
            // even when the password would also break a rule.
            if (draft.Account?.Password != repeatPassword)
            {
                error = "SetupPasswordMismatch";
                return;
            }
            if (PasswordRules.Problem(draft.Account?.Password, draft.Account?.Username) is { } problem)
            {
                error = "WorkspaceAction_" + problem;
                return;
            }
        }
        // Size limits are checked only when a fixed detection size is used. The validator's
        // returned text key is shown as the error.
        if (step == 1 && !draft.DetectionUseOriginalSize &&
            InferenceSettings.ValidateDetection(draft.DetectionWidth, draft.DetectionHeight) is { } detectionProblem)
        {
            error = detectionProblem;
            return;
        }
        if (step is 2 or 3)
        {
            // Checks the storage entries, passing true on the output step. A problem selects the
            // failing entry using its one-based number, so problem number 2 selects index 1. A
            // source problem found on the output step also sends the user back to the source step.
            storageProblem = StorageConfiguration.Prepare(draft, step == 3).Problem;
            if (storageProblem is { } problem)
            {
                if (problem.IsOutput && problem.Number <= draft.Outputs.Count)
                {
                    selectedOutput = draft.Outputs[problem.Number - 1];
                }
                else if (!problem.IsOutput && problem.Number <= draft.Sources.Count)
                {
                    selectedSource = draft.Sources[problem.Number - 1];
                    if (step == 3)
                    {
                        step = 2;
                        focusStep = true;
                    }
                }
                return;
            }
        }
        // Entering the last step starts the image checks without awaiting them. The form stays
        // usable meanwhile, and the checks re-render on their own as results arrive.
        if (step < LastStep)
        {
            step++;
            focusStep = true;
            if (step == LastStep)
            {
                _ = CheckImagesAsync();
            }
            return;
        }
        busy = true;
        try
        {
            // Adjustment is requested only when the user opted in and the checks still allow it.
            // Otherwise the profile is sent as null.
            draft.PerformanceProfile = startAdjustment && EnoughImages ? adjustmentProfile : null;
            var response = await Client.SaveSetupAsync(draft);
            // Success, AlreadyConfigured and SignedOut all end the wizard and report the response
            // to the parent. Any other result stays open and shows a text key made from "Setup"
            // followed by the result name.
            if (response.Result is SetupResult.Success or SetupResult.AlreadyConfigured or SetupResult.SignedOut)
            {
                if (module is not null)
                {
                    await module.InvokeVoidAsync("closeSetup", dialog);
                }
                await Completed.InvokeAsync(response);
                return;
            }
            error = "Setup" + response.Result;
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Tests each source in turn for RequiredImages images and records the result against that
    /// source. Because this runs detached from the event that started it, it calls StateHasChanged
    /// itself after each change.
    /// </summary>
    private async Task CheckImagesAsync()
    {
        // Works on a copy of the list so sources added or removed while tests are awaited do not
        // disturb the loop.
        var pending = draft.Sources.ToList();
        imageChecks.Clear();
        foreach (var source in pending)
        {
            // Every source is marked pending up front, so the summary shows them all as checking
            // from the start.
            imageChecks[source] = null;
        }
        checkingImages = true;
        StateHasChanged();
        try
        {
            foreach (var source in pending)
        {
            StorageTestResult result;
            try
            {
                // A failure other than cancellation is turned into a failed result with the
                // EngineUnavailable code. ImageText then looks up its text under the
                // "StorageTest_" prefix.
                result = await Client.TestStorageAsync(StorageTestRequest.From(source, PerformanceAdjustment.RequiredImages));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                result = new StorageTestResult(false, "EngineUnavailable", null, null, null, null, null);
            }
            // Stops as soon as the user has left the summary step. A later visit starts a fresh
            // run.
            if (step != LastStep)
            {
                return;
            }
            imageChecks[source] = result;
            StateHasChanged();
            }
        }
        finally
        {
            checkingImages = false;
            // Clears the opt-in if no source qualified, so the checkbox, which is disabled at that
            // point, is not left checked.
            if (!EnoughImages)
            {
                startAdjustment = false;
            }
            StateHasChanged();
        }
    }
    /// <summary>
    /// Maps a check result to the row's data-state. Null means checking, RequiredImages or more
    /// means enough, a successful test with fewer images means few, and a failed test means error.
    /// </summary>
    private static string ImageState(StorageTestResult? result) =>
        result is null ? "checking" :
        result.Images is >= PerformanceAdjustment.RequiredImages ? "enough" :
        result.Ok ? "few" : "error";
    /// <summary>
    /// Text counterpart of ImageState. A too-few count with no image number shows 0. A failed test
    /// uses the text for its code and falls back to SourceImagesUnknown when no text exists for
    /// that code.
    /// </summary>
    private string ImageText(StorageTestResult? result) =>
        result is null ? Look["SourceImagesChecking"] :
        result.Images is >= PerformanceAdjustment.RequiredImages ? Look.Format("SourceImagesEnough", PerformanceAdjustment.RequiredImages) :
        result.Ok ? Look.Format("SourceImagesTooFew", result.Images ?? 0) :
        Look.Text("StorageTest_" + result.Code) ?? Look["SourceImagesUnknown"];

    /// <summary>
    /// Clears notices so a problem from the later step is not shown on the earlier one, and asks
    /// for the heading focus after the re-render.
    /// </summary>
    private void GoBack()
    {
        step--;
        error = null;
        storageProblem = null;
        focusStep = true;
    }

    /// <summary>
    /// Closes the dialog through the module when it is loaded and then tells the parent. Nothing
    /// happens while a save is running.
    /// </summary>
    private async Task CloseAsync()
    {
        if (busy)
        {
            return;
        }
        if (module is not null)
        {
            await module.InvokeVoidAsync("closeSetup", dialog);
        }
        await Closed.InvokeAsync();
    }

    private Task HandleKeyAsync(KeyboardEventArgs args) =>
        args.Key == "Escape" ? CloseAsync() : Task.CompletedTask;

    /// <summary>
    /// Releases the imported module. JSDisconnectedException is ignored because the JavaScript side
    /// may already be gone when the component is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (module is null)
        {
            return;
        }
        try
        {
            await module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
        }
    }
}
