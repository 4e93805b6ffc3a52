/*
 * Renders the tenant settings page at /settings by building the render tree by hand, and keeps an
 * editable copy of the tenant's saved preferences in private fields. OnParametersSetAsync loads
 * the page data when the cascaded tenant changes, copies the preferences into those fields with
 * defaults, and then starts a separate source image check. A version counter lets late responses
 * be dropped once a newer load has begun. The Render helpers read the fields, binders write user
 * edits back into them, and SaveAsync sends them as one TenantPreferences record. Other buttons
 * start executions and turn the returned code into a localized notice key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

/// <summary>
/// Has no markup file: every element is emitted from BuildRenderTree and the helpers below, so each
/// sequence number is a fixed literal tied to its call site.
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase
{
	[Inject] private WorkspaceNavigation Workspace { get; set; } = null!;
	[Inject] private IIxvotixClient Client { get; set; } = null!;
	/// <summary>
	/// Supplies all visible text; the indexer, Format, Text, Time and Culture members are used, and
	/// Text's result is paired with ?? fallbacks wherever a key may have no translation.
	/// </summary>
	[CascadingParameter] private Appearance Look { get; set; } = null!;
	/// <summary>
	/// Null means no tenant is selected; a change to a different id makes OnParametersSetAsync
	/// reload everything.
	/// </summary>
	[CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }
	/// <summary>
	/// Id whose data was last requested, so that re-set parameters for the same tenant do not
	/// trigger another load.
	/// </summary>
	private long? loadedTenant;
	/// <summary>
	/// Load token: each load takes ++version, and an async result is applied only while its token
	/// still equals version.
	/// </summary>
	private int version;
	private TenantSettingsPage? settings;
	private int width;
	private int height;
	/// <summary>
	/// True when detection runs at original image size; it disables the width and height inputs.
	/// </summary>
	private bool original;
	private bool gps;
	private bool nightly = true;
	private bool saving;
	private bool loading;
	private bool starting;
	private bool startingMaintenance;
	private bool thumbnails;
	/// <summary>
	/// Thumbnail setting as last saved, compared with thumbnails to show the off warning and to
	/// decide whether to offer a rebase.
	/// </summary>
	private bool savedThumbnails;
	/// <summary>
	/// Set only by a successful save that turned thumbnails on; it shows the button that starts a
	/// thumbnail analysis.
	/// </summary>
	private bool offerRebase;
	private bool startingRebase;
	private bool aiBackground = true;
	private bool aiWindow;
	private bool soundAnalysis;
	private bool transcription;
	/// <summary>
	/// Bounds of the optional AI check window; they keep their values while the window is off, but
	/// are sent only while aiWindow is true.
	/// </summary>
	private TimeOnly? aiFrom;
	private TimeOnly? aiTo;
	/// <summary>
	/// Notice fields here hold localization keys, not display text; they are looked up through Look
	/// when rendered.
	/// </summary>
	private string? rebaseNotice;
	/// <summary>
	/// Empty stands for the tenant default option and is saved as null.
	/// </summary>
	private string timeZone = "";
	/// <summary>
	/// Built once on first use: takes each system zone's IANA id (converting Windows ids where
	/// possible), drops zones with no mapping and ids without a slash, removes duplicates and sorts
	/// ordinally.
	/// </summary>
	private static readonly Lazy<IReadOnlyList<string>> ZoneList = new(() => TimeZoneInfo.GetSystemTimeZones()
		.Select(x => x.HasIanaId ? x.Id
			: TimeZoneInfo.TryConvertWindowsIdToIanaId(x.Id, out var iana) ? iana : null)
		.Where(x => x is not null && x.Contains('/')).Select(x => x!).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList());
	/// <summary>
	/// Prepends the saved zone when the local list lacks it so the select can still show the stored
	/// value; an empty zone is never prepended because the default option already covers it.
	/// </summary>
	private IReadOnlyList<string> Zones => ZoneList.Value.Contains(timeZone) || timeZone.Length == 0 ? ZoneList.Value : [timeZone, .. ZoneList.Value];
	/// <summary>
	/// Chosen adjustment profile name; it drives both the profile select and the hint key
	/// ProfileHint_ plus the name.
	/// </summary>
	private string profile = "Balanced";
	/// <summary>
	/// Engine for the next adjustment run; null is the automatic choice offered by the empty
	/// option.
	/// </summary>
	private long? adjustmentEngine;
	private string? adjustmentNotice;
	private string? maintenanceNotice;
	/// <summary>
	/// Null while the check is still running, which also keeps the start button disabled.
	/// </summary>
	private SourceImageCheck? sourceCheck;
	private string? notice;
	/// <summary>
	/// Invariant formatting keeps the tenant number free of culture-specific grouping in the query
	/// string.
	/// </summary>
	private string ActivitiesLink => FormattableString.Invariant($"activities?tenant={Tenant}");

	/// <summary>
	/// Picks one of three bodies: a no-tenant message, a placeholder while settings are null, or
	/// the full page. Helpers wrap their output in regions, so their own numbering from 0 cannot
	/// clash with the literals used here.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
		{
			title.AddContent(2, Look["WorkspaceSettings"]);
			title.AddMarkupContent(3, " · Ixvotix");
		}));
		builder.CloseComponent();
		builder.OpenElement(4, "section");
		builder.AddAttribute(5, "class", "workspace-page");
		builder.OpenElement(6, "header");
		builder.AddAttribute(7, "class", "workspace-heading");
		RenderParagraph(builder, 8, "eyebrow", Look["WorkspaceMenu"]);
		builder.OpenElement(9, "h1");
		builder.AddContent(10, Look["WorkspaceSettings"]);
		builder.CloseElement();
		RenderParagraph(builder, 11, "muted", Look["WorkspaceSettingsIntro"]);
		builder.CloseElement();
		if (Tenant is not { } tenant)
		{
			RenderParagraph(builder, 12, "panel section-empty", Look["NoTenant"]);
		}
		else if (settings is null)
		{
			// Chooses the placeholder text: LoadingDashboard during a load; otherwise, when the
			// load gave null, Unavailable for users who can manage and SettingsAdminsOnly for
			// everyone else.
			RenderParagraph(builder, 13, "panel section-empty", Look[loading ? "LoadingDashboard" : Workspace.CanManage ? "Unavailable" : "SettingsAdminsOnly"]);
		}
		else
		{
			builder.OpenElement(14, "section");
			builder.AddAttribute(15, "class", "panel workspace-panel");
			builder.OpenElement(16, "h2");
			builder.AddContent(17, Look["TenantConfiguration"]);
			builder.CloseElement();
			// Preferences can be null while storage lists and engines still render, so only the
			// form is skipped.
			if (settings.Preferences is not null)
			{
				RenderPreferences(builder, 18, settings);
			}
			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "activity-details settings-storage");
			RenderStorages(builder, 21, "SettingsSources", settings.Sources);
			RenderStorages(builder, 22, "SettingsOutputs", settings.Outputs);
			builder.CloseElement();
			builder.CloseElement();
			// The schedule editor is shown only to users allowed to edit and receives just the
			// tenant id.
			if (settings.CanEdit)
			{
				builder.OpenComponent<ScheduleEditor>(23);
				builder.AddComponentParameter(24, "Tenant", tenant);
				builder.CloseComponent();
			}
			// The adjustment panel is limited to Ixvotix admins; inside it, the start controls
			// also need CanEdit.
			if (Workspace.IsIxvotixAdmin)
			{
				RenderAdjustment(builder, 25, settings);
			}
			RenderEngines(builder, 26, settings);
		}
		builder.CloseElement();
	}

	/// <summary>
	/// Emits the preferences form. Every fieldset is disabled when the page is read-only or a save
	/// is running, which blocks edits during the round trip.
	/// </summary>
	private void RenderPreferences(RenderTreeBuilder builder, int sequence, TenantSettingsPage page)
	{
		var locked = !page.CanEdit || saving;
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "form");
		builder.AddAttribute(1, "class", "workspace-form");
		// Submitting calls SaveAsync, and preventDefault on the next line stops the browser from
		// also posting the form and reloading the page.
		builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
		builder.AddEventPreventDefaultAttribute(3, "onsubmit", true);

		builder.OpenElement(4, "fieldset");
		builder.AddAttribute(5, "disabled", locked);
		builder.OpenElement(6, "legend");
		builder.AddContent(7, Look["DetectionSettings"]);
		builder.CloseElement();
		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "form-columns settings-columns");
		// Each field gets a setter closure, so RenderSize stays generic while the binder writes
		// straight into width or height.
		RenderSize(builder, 10, "DetectionWidth", width, value => width = value);
		builder.AddMarkupContent(11, " ");
		RenderSize(builder, 12, "DetectionHeight", height, value => height = value);
		builder.CloseElement();
		RenderToggle(builder, 13, "DetectionUseOriginalSize", original, value => original = value);
		RenderParagraph(builder, 14, "field-hint", Look["EngineSettingsHint"]);
		builder.CloseElement();

		builder.OpenElement(15, "fieldset");
		builder.AddAttribute(16, "disabled", locked);
		builder.OpenElement(17, "legend");
		builder.AddContent(18, Look["MediaItemLocation"]);
		builder.CloseElement();
		RenderToggle(builder, 19, "EnableMediaItemGps", gps, value => gps = value);
		RenderParagraph(builder, 20, "muted", Look["EnableMediaItemGpsHint"]);
		builder.CloseElement();

		builder.OpenElement(21, "fieldset");
		builder.AddAttribute(22, "disabled", locked);
		builder.OpenElement(23, "legend");
		builder.AddContent(24, Look["Thumbnails"]);
		builder.CloseElement();
		RenderToggle(builder, 25, "ThumbnailsEnable", thumbnails, value => thumbnails = value);
		RenderParagraph(builder, 26, "muted", Look["ThumbnailsHint"]);
		// Warns only while an unsaved edit turns off thumbnails that are saved as on; saving
		// clears it by updating savedThumbnails.
		if (savedThumbnails && !thumbnails)
		{
			RenderWarning(builder, 27, "ThumbnailsOffWarning");
		}
		builder.CloseElement();

		builder.OpenElement(28, "fieldset");
		builder.AddAttribute(29, "disabled", locked);
		builder.OpenElement(30, "legend");
		builder.AddContent(31, Look["Maintenance"]);
		builder.CloseElement();
		RenderToggle(builder, 32, "NightlyMaintenance", nightly, value => nightly = value);
		RenderParagraph(builder, 33, "muted", Look["NightlyMaintenanceHint"]);
		builder.CloseElement();

		builder.OpenElement(34, "fieldset");
		builder.AddAttribute(35, "disabled", locked);
		builder.OpenElement(36, "legend");
		builder.AddContent(37, Look["TenantTimeZone"]);
		builder.CloseElement();
		builder.OpenElement(38, "label");
		builder.AddAttribute(39, "class", "field");
		builder.AddContent(40, Look["TenantTimeZoneLabel"]);
		builder.AddMarkupContent(41, " ");
		builder.OpenElement(42, "select");
		// Manual two-way binding: the value is formatted from the field, the binder writes the
		// chosen option back, and SetUpdatesAttributeName marks value as changed by the browser so
		// the renderer keeps it in sync.
		builder.AddAttribute(43, "value", BindConverter.FormatValue(timeZone));
		builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => timeZone = value, timeZone));
		builder.SetUpdatesAttributeName("value");
		builder.OpenElement(45, "option");
		// Empty option value maps to an empty timeZone, which SaveAsync sends as null for the
		// tenant default.
		builder.AddAttribute(46, "value");
		builder.AddContent(47, Look["TenantTimeZoneDefault"]);
		builder.CloseElement();
		foreach (var zone in Zones)
		{
			builder.OpenElement(48, "option");
			builder.AddAttribute(49, "value", zone);
			builder.AddContent(50, zone);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		RenderParagraph(builder, 51, "muted", Look["TenantTimeZoneHint"]);
		builder.CloseElement();

		builder.OpenElement(52, "fieldset");
		builder.AddAttribute(53, "disabled", locked);
		builder.OpenElement(54, "legend");
		builder.AddContent(55, Look["AiFirstCheck"]);
		builder.CloseElement();
		RenderToggle(builder, 56, "AiFirstCheckEnable", aiBackground, value => aiBackground = value);
		RenderParagraph(builder, 57, "muted", Look["AiFirstCheckHint"]);
		builder.OpenElement(58, "label");
		builder.AddAttribute(59, "class", "storage-toggle");
		builder.OpenElement(60, "input");
		builder.AddAttribute(61, "type", "checkbox");
		// Uses ToggleAiWindow instead of a binder so that turning the window on can fill in
		// missing times; it is disabled while background checks are off.
		builder.AddAttribute(62, "checked", aiWindow);
		builder.AddAttribute(63, "disabled", !aiBackground);
		builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAiWindow));
		builder.CloseElement();
		builder.AddContent(65, " ");
		builder.AddContent(66, Look["AiFirstCheckWindow"]);
		builder.CloseElement();
		// The time inputs render only while the window is on; hidden values stay in aiFrom and
		// aiTo but are not saved.
		if (aiWindow)
		{
			builder.OpenElement(67, "div");
			builder.AddAttribute(68, "class", "form-columns settings-columns");
			RenderTime(builder, 69, "AiFirstCheckFrom", aiFrom, value => aiFrom = value);
			builder.AddMarkupContent(70, " ");
			RenderTime(builder, 71, "AiFirstCheckTo", aiTo, value => aiTo = value);
			builder.CloseElement();
			RenderParagraph(builder, 72, "field-hint", Look["AiFirstCheckWindowHint"]);
		}
		builder.CloseElement();

		builder.OpenElement(73, "fieldset");
		builder.AddAttribute(74, "disabled", locked);
		builder.OpenElement(75, "legend");
		builder.AddContent(76, Look["VideoSoundSettings"]);
		builder.CloseElement();
		RenderToggle(builder, 77, "SoundAnalysisEnable", soundAnalysis, value => soundAnalysis = value);
		RenderParagraph(builder, 78, "muted", Look["SoundAnalysisHint"]);
		RenderToggle(builder, 79, "TranscriptionEnable", transcription, value => transcription = value);
		RenderParagraph(builder, 80, "muted", Look["TranscriptionHint"]);
		builder.CloseElement();

		if (page.CanEdit)
		{
			builder.OpenElement(81, "div");
			builder.OpenElement(82, "button");
			builder.AddAttribute(83, "type", "submit");
			builder.AddAttribute(84, "class", "primary-button");
			builder.AddAttribute(85, "disabled", saving);
			RenderGlyph(builder, 86, "check");
			builder.AddContent(87, " ");
			builder.AddContent(88, Look["SaveSettings"]);
			builder.CloseElement();
			builder.CloseElement();
		}
		// Shows the result key of the last save, for example WorkspaceAction_Saved.
		if (notice is not null)
		{
			RenderNotice(builder, 89, Look[notice]);
		}
		// Rebase offer after a save that switched thumbnails on, with its own busy flag and result
		// text.
		if (offerRebase)
		{
			builder.OpenElement(90, "p");
			builder.AddAttribute(91, "class", "notice");
			builder.AddAttribute(92, "role", "status");
			builder.AddContent(93, Look["ThumbnailsRebaseHint"]);
			builder.AddMarkupContent(94, " ");
			builder.OpenElement(95, "button");
			builder.AddAttribute(96, "type", "button");
			builder.AddAttribute(97, "class", "secondary-button");
			builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRebaseAsync));
			builder.AddAttribute(99, "disabled", startingRebase);
			RenderGlyph(builder, 100, "images");
			builder.AddContent(101, " ");
			builder.AddContent(102, Look["StartThumbnails"]);
			builder.CloseElement();
			if (rebaseNotice is not null)
			{
				builder.OpenElement(103, "span");
				builder.AddContent(104, Look[rebaseNotice]);
				builder.CloseElement();
				// The activities link is added only when the analysis was accepted, not for
				// failure codes.
				if (rebaseNotice == "ThumbnailsStarted")
				{
					RenderActivitiesLink(builder, 105);
				}
			}
			builder.CloseElement();
		}
		// The form ends here; the maintenance control below sits outside it and uses a plain
		// button, so it never submits the preferences.
		builder.CloseElement();

		if (page.CanEdit)
		{
			builder.OpenElement(106, "div");
			builder.AddAttribute(107, "class", "maintenance-start");
			builder.OpenElement(108, "button");
			builder.AddAttribute(109, "type", "button");
			builder.AddAttribute(110, "class", "secondary-button");
			builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartMaintenanceAsync));
			builder.AddAttribute(112, "disabled", startingMaintenance);
			RenderGlyph(builder, 113, "wrench");
			builder.AddContent(114, " ");
			builder.AddContent(115, Look["StartMaintenance"]);
			builder.CloseElement();
			if (maintenanceNotice is not null)
			{
				builder.OpenElement(116, "p");
				builder.AddAttribute(117, "class", "notice");
				builder.AddAttribute(118, "role", "status");
				builder.AddContent(119, Look[maintenanceNotice]);
				if (maintenanceNotice == "MaintenanceStarted")
				{
					RenderActivitiesLink(builder, 120);
				}
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseRegion();
	}

	/// <summary>
	/// Adjustment panel: a hardware-change warning, the state of a running run, the last finished
	/// result or a none message, and start controls for editors. A null Performance shows only the
	/// none message.
	/// </summary>
	private void RenderAdjustment(RenderTreeBuilder builder, int sequence, TenantSettingsPage page)
	{
		var performance = page.Performance;
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "section");
		builder.AddAttribute(1, "class", "panel workspace-panel adjustment-panel");
		builder.AddAttribute(2, "aria-labelledby", "adjustment-heading");
		builder.OpenElement(3, "h2");
		builder.AddAttribute(4, "id", "adjustment-heading");
		RenderGlyph(builder, 5, "gauge");
		builder.AddContent(6, " ");
		builder.AddContent(7, Look["PerformanceAdjustment"]);
		builder.CloseElement();
		RenderParagraph(builder, 8, "muted", Look["PerformanceAdjustmentExplain"]);
		if (performance?.HardwareChanged == true)
		{
			RenderWarning(builder, 9, "HardwareChanged");
		}
		if (performance?.RunState is { } runState)
		{
			builder.OpenElement(10, "p");
			builder.AddAttribute(11, "class", "notice");
			builder.AddAttribute(12, "role", "status");
			// Status text key is built from the run state name, for example AdjustmentRun_
			// followed by that state.
			builder.AddContent(13, Look["AdjustmentRun_" + runState]);
			builder.AddMarkupContent(14, " ");
			RenderActivitiesLink(builder, 15);
			builder.CloseElement();
		}
		if (performance?.Finished is { } finished)
		{
			// Finished was read through performance, so performance is not null in this branch.
			RenderResult(builder, 16, performance!, finished);
		}
		else
		{
			RenderParagraph(builder, 17, "muted", Look["AdjustmentNone"]);
		}
		if (page.CanEdit)
		{
			RenderAdjustmentStart(builder, 18, page, performance);
		}
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Lists the finished measurement: time and profile, optional engine, hardware, speed before
	/// and after, recognition rate and chosen settings, followed by a collapsible table of trials
	/// when there are any.
	/// </summary>
	private void RenderResult(RenderTreeBuilder builder, int sequence, PerformanceSummary performance, DateTime finished)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "dl");
		builder.AddAttribute(1, "class", "settings-values adjustment-result");
		builder.OpenElement(2, "div");
		builder.OpenElement(3, "dt");
		builder.AddContent(4, Look["AdjustmentMeasured"]);
		builder.CloseElement();
		builder.OpenElement(5, "dd");
		builder.AddContent(6, Look.Time(finished));
		builder.AddMarkupContent(7, " · ");
		builder.AddContent(8, Look["Profile_" + performance.Profile]);
		builder.CloseElement();
		builder.CloseElement();
		if (performance.Engine is { } engine)
		{
			RenderValue(builder, 9, "AdjustmentEngine", engine);
		}
		RenderValue(builder, 10, "AdjustmentHardware", HardwareText(performance.Hardware));
		// Before and after are seconds per image; each null side shows a dash through Seconds.
		RenderValue(builder, 11, "AdjustmentSpeed", Look.Format("AdjustmentSpeedValue", Seconds(performance.SecondsBefore), Seconds(performance.SecondsAfter)));
		RenderValue(builder, 12, "AdjustmentRecognition", Percent(performance.Recall));
		builder.OpenElement(13, "div");
		builder.OpenElement(14, "dt");
		builder.AddContent(15, Look["AdjustmentChosen"]);
		builder.CloseElement();
		builder.OpenElement(16, "dd");
		builder.AddContent(17, SettingsText(performance.Settings));
		builder.AddMarkupContent(18, " ");
		builder.OpenElement(19, "small");
		builder.AddContent(20, "(");
		// Tells whether the chosen settings were applied or the previous ones were kept.
		builder.AddContent(21, Look[performance.Applied ? "AdjustmentApplied" : "AdjustmentKept"]);
		builder.AddContent(22, ")");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		if (performance.Trials.Count > 0)
		{
			builder.OpenElement(23, "details");
			builder.AddAttribute(24, "class", "adjustment-trials");
			builder.OpenElement(25, "summary");
			builder.AddContent(26, Look.Format("AdjustmentTrials", performance.Trials.Count));
			builder.CloseElement();
			builder.OpenElement(27, "div");
			builder.AddAttribute(28, "class", "workspace-table-scroll");
			builder.OpenElement(29, "table");
			builder.AddAttribute(30, "class", "workspace-table adjustment-table");
			builder.OpenElement(31, "thead");
			builder.OpenElement(32, "tr");
			RenderHeader(builder, 33, "#");
			RenderHeader(builder, 34, Look["AdjustmentPhase"]);
			RenderHeader(builder, 35, Look["AdjustmentSettings"]);
			RenderHeader(builder, 36, Look["AdjustmentSecondsShort"]);
			RenderHeader(builder, 37, "CPU");
			RenderHeader(builder, 38, "RAM");
			RenderHeader(builder, 39, Look["AdjustmentFaces"]);
			RenderHeader(builder, 40, Look["AdjustmentOutcome"]);
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(41, "tbody");
			foreach (var trial in performance.Trials)
			{
				builder.OpenElement(42, "tr");
				// Exposes the raw trial status for styling; the same value decides the outcome
				// text below.
				builder.AddAttribute(43, "data-state", trial.Status);
				builder.OpenElement(44, "td");
				builder.AddContent(45, trial.Number);
				builder.CloseElement();
				RenderCell(builder, 46, Look["Phase_" + trial.Phase]);
				RenderCell(builder, 47, SettingsText(trial.Settings));
				RenderCell(builder, 48, Seconds(trial.SecondsPerImage));
				RenderCell(builder, 49, trial.CpuAverage is { } cpu ? $"{cpu:0} %" : "–");
				RenderCell(builder, 50, Gigabytes(trial.MemoryPeak));
				RenderCell(builder, 51, Percent(trial.Recall));
				// Ok trials show TrialOk; any other status tries a TrialReason_ key for the reason
				// and falls back to TrialFailed when Text gives null.
				RenderCell(builder, 52, trial.Status == "Ok" ? Look["TrialOk"] : Look.Text("TrialReason_" + trial.Reason) ?? Look["TrialFailed"]);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseRegion();
	}

	/// <summary>
	/// Start controls for an adjustment run: profile choice, engine choice when there is a real
	/// choice, the source image check result, the start button and its notice.
	/// </summary>
	private void RenderAdjustmentStart(RenderTreeBuilder builder, int sequence, TenantSettingsPage page, PerformanceSummary? performance)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "adjustment-start");
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "field");
		builder.OpenElement(4, "label");
		builder.AddAttribute(5, "for", "adjustment-profile");
		builder.AddContent(6, Look["AdjustmentProfile"]);
		builder.CloseElement();
		builder.OpenElement(7, "select");
		builder.AddAttribute(8, "id", "adjustment-profile");
		builder.AddAttribute(9, "aria-describedby", "adjustment-profile-hint");
		builder.AddAttribute(10, "value", BindConverter.FormatValue(profile));
		builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => profile = value, profile));
		builder.SetUpdatesAttributeName("value");
		foreach (var name in PerformanceAdjustment.Profiles)
		{
			builder.OpenElement(12, "option");
			builder.AddAttribute(13, "value", name);
			builder.AddContent(14, Look["Profile_" + name]);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.OpenElement(15, "span");
		builder.AddAttribute(16, "id", "adjustment-profile-hint");
		builder.AddAttribute(17, "class", "field-hint");
		// The hint key follows the current profile, so the hint changes on the render after the
		// select changes.
		builder.AddContent(18, Look["ProfileHint_" + profile]);
		builder.CloseElement();
		builder.CloseElement();
		// With one engine or none there is nothing to choose, and adjustmentEngine keeps the value
		// picked during load.
		if (page.Engines.Count > 1)
		{
			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "field");
			builder.OpenElement(21, "label");
			builder.AddAttribute(22, "for", "adjustment-engine");
			builder.AddContent(23, Look["RequestEngine"]);
			builder.CloseElement();
			builder.OpenElement(24, "select");
			builder.AddAttribute(25, "id", "adjustment-engine");
			builder.AddAttribute(26, "aria-describedby", "adjustment-engine-hint");
			builder.AddAttribute(27, "value", BindConverter.FormatValue(adjustmentEngine));
			builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, (long? value) => adjustmentEngine = value, adjustmentEngine));
			builder.SetUpdatesAttributeName("value");
			builder.OpenElement(29, "option");
			// An option with an empty value binds back as null, meaning automatic engine choice.
			builder.AddAttribute(30, "value");
			builder.AddContent(31, Look["EngineAutomatic"]);
			builder.CloseElement();
			foreach (var engine in page.Engines)
			{
				builder.OpenElement(32, "option");
				builder.AddAttribute(33, "value", engine.Id);
				builder.AddContent(34, engine.Name);
				builder.AddContent(35, engine.Online ? "" : " · " + Look["EngineOffline"]);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.OpenElement(36, "span");
			builder.AddAttribute(37, "id", "adjustment-engine-hint");
			builder.AddAttribute(38, "class", "field-hint");
			builder.AddContent(39, Look["AdjustmentEngineHint"]);
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.OpenElement(40, "p");
		builder.AddAttribute(41, "class", "source-check");
		// State for styling: checking while the result is pending, then enough or few.
		builder.AddAttribute(42, "data-state", sourceCheck is null ? "checking" : sourceCheck.Enough ? "enough" : "few");
		builder.AddAttribute(43, "aria-live", "polite");
		builder.AddContent(44, SourceCheckText());
		builder.CloseElement();
		builder.OpenElement(45, "div");
		builder.OpenElement(46, "button");
		builder.AddAttribute(47, "type", "button");
		builder.AddAttribute(48, "class", "primary-button");
		builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAdjustmentAsync));
		// Disabled during a start request, while a run is already in progress, and until the
		// source check confirms enough images; a pending check counts as not enough.
		builder.AddAttribute(50, "disabled", starting || performance?.RunState is not null || sourceCheck?.Enough != true);
		RenderGlyph(builder, 51, "gauge");
		builder.AddContent(52, " ");
		builder.AddContent(53, Look["StartAdjustment"]);
		builder.CloseElement();
		builder.CloseElement();
		if (adjustmentNotice is not null)
		{
			RenderNotice(builder, 54, Look[adjustmentNotice]);
		}
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Lists each engine of the tenant with an online or offline pill, or warns when none are
	/// assigned.
	/// </summary>
	private void RenderEngines(RenderTreeBuilder builder, int sequence, TenantSettingsPage page)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "section");
		builder.AddAttribute(1, "class", "panel workspace-panel");
		builder.OpenElement(2, "h2");
		RenderGlyph(builder, 3, "server");
		builder.AddContent(4, " ");
		builder.AddContent(5, Look["TenantEngines"]);
		builder.CloseElement();
		RenderParagraph(builder, 6, "muted", Look["TenantEnginesIntro"]);
		if (page.Engines.Count == 0)
		{
			RenderWarning(builder, 7, "NoEnginesForTenant");
		}
		else
		{
			builder.OpenElement(8, "ul");
			builder.AddAttribute(9, "class", "engine-chips");
			foreach (var engine in page.Engines)
			{
				builder.OpenElement(10, "li");
				// Keyed by engine id so list diffing matches items to engines when their order or
				// count changes.
				builder.SetKey(engine.Id);
				builder.OpenElement(11, "span");
				builder.AddAttribute(12, "class", "status-pill");
				builder.AddAttribute(13, "data-state", engine.Online ? "Online" : "Offline");
				builder.AddContent(14, Look[engine.Online ? "EngineOnline" : "EngineOffline"]);
				builder.CloseElement();
				builder.AddContent(15, " ");
				builder.AddContent(16, engine.Name);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Shows one titled storage list; the summaries component renders the items themselves.
	/// </summary>
	private void RenderStorages(RenderTreeBuilder builder, int sequence, string heading, IReadOnlyList<StorageSummary> items)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "section");
		builder.OpenElement(1, "h3");
		builder.AddContent(2, Look[heading]);
		builder.CloseElement();
		builder.OpenComponent<StorageSummaries>(3);
		builder.AddComponentParameter(4, "Items", items);
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Number input bounded by the InferenceSettings limits. Value formatting and parsing both use
	/// the invariant culture, so the number never depends on the user's locale.
	/// </summary>
	private void RenderSize(RenderTreeBuilder builder, int sequence, string label, int value, Action<int> set)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "label");
		builder.AddAttribute(1, "class", "field");
		builder.AddContent(2, Look[label]);
		builder.OpenElement(3, "input");
		builder.AddAttribute(4, "type", "number");
		builder.AddAttribute(5, "min", InferenceSettings.MinimumDetectionSize);
		builder.AddAttribute(6, "max", InferenceSettings.MaximumDetectionSize);
		builder.AddAttribute(7, "step", InferenceSettings.DetectionSizeStep);
		builder.AddAttribute(8, "required");
		// Disabled when original size is on, because width and height then do not apply.
		builder.AddAttribute(9, "disabled", original);
		builder.AddAttribute(10, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
		builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Time input for one end of the AI window, formatted and parsed with the same HH:mm:ss pattern
	/// in the invariant culture; disabled while background checks are off.
	/// </summary>
	private void RenderTime(RenderTreeBuilder builder, int sequence, string label, TimeOnly? value, Action<TimeOnly?> set)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "label");
		builder.AddAttribute(1, "class", "field");
		builder.AddContent(2, Look[label]);
		builder.OpenElement(3, "input");
		builder.AddAttribute(4, "type", "time");
		builder.AddAttribute(5, "required");
		builder.AddAttribute(6, "disabled", !aiBackground);
		builder.AddAttribute(7, "value", BindConverter.FormatValue(value, "HH:mm:ss", CultureInfo.InvariantCulture));
		builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, set, value, "HH:mm:ss", CultureInfo.InvariantCulture));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Checkbox bound through checked rather than value; the binder writes the new bool through the
	/// setter.
	/// </summary>
	private void RenderToggle(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> set)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "label");
		builder.AddAttribute(1, "class", "storage-toggle");
		builder.OpenElement(2, "input");
		builder.AddAttribute(3, "type", "checkbox");
		builder.AddAttribute(4, "checked", BindConverter.FormatValue(value));
		builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
		builder.SetUpdatesAttributeName("checked");
		builder.CloseElement();
		builder.AddContent(6, " ");
		builder.AddContent(7, Look[label]);
		builder.CloseElement();
		builder.CloseRegion();
	}

	private void RenderValue(RenderTreeBuilder builder, int sequence, string label, string value)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.OpenElement(1, "dt");
		builder.AddContent(2, Look[label]);
		builder.CloseElement();
		builder.OpenElement(3, "dd");
		builder.AddContent(4, value);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// The static helpers below emit single elements; each opens a region so callers need only one
	/// sequence number per call.
	/// </summary>
	private static void RenderHeader(RenderTreeBuilder builder, int sequence, string text)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "th");
		builder.AddAttribute(1, "scope", "col");
		builder.AddContent(2, text);
		builder.CloseElement();
		builder.CloseRegion();
	}

	private static void RenderCell(RenderTreeBuilder builder, int sequence, string text)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "td");
		builder.AddContent(1, text);
		builder.CloseElement();
		builder.CloseRegion();
	}

	private static void RenderParagraph(RenderTreeBuilder builder, int sequence, string cssClass, string text)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "p");
		builder.AddAttribute(1, "class", cssClass);
		builder.AddContent(2, text);
		builder.CloseElement();
		builder.CloseRegion();
	}

	private static void RenderNotice(RenderTreeBuilder builder, int sequence, string text)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "p");
		builder.AddAttribute(1, "class", "notice");
		builder.AddAttribute(2, "role", "status");
		builder.AddContent(3, text);
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Warning paragraph with an alert glyph; the text comes from the given localization key.
	/// </summary>
	private void RenderWarning(RenderTreeBuilder builder, int sequence, string key)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "p");
		builder.AddAttribute(1, "class", "notice warning-notice");
		builder.AddAttribute(2, "role", "status");
		RenderGlyph(builder, 3, "alert");
		builder.AddContent(4, " ");
		builder.AddContent(5, Look[key]);
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Link to the activities page for the current tenant, shown after an execution was accepted.
	/// </summary>
	private void RenderActivitiesLink(RenderTreeBuilder builder, int sequence)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "a");
		builder.AddAttribute(1, "href", ActivitiesLink);
		builder.AddContent(2, Look["ShowActivities"]);
		builder.CloseElement();
		builder.CloseRegion();
	}

	private static void RenderGlyph(RenderTreeBuilder builder, int sequence, string name)
	{
		builder.OpenRegion(sequence);
		builder.OpenComponent<Glyph>(0);
		builder.AddComponentParameter(1, "Name", name);
		builder.CloseComponent();
		builder.CloseRegion();
	}

	/// <summary>
	/// Loads settings when the cascaded tenant changes. With no tenant it clears the page; with the
	/// same tenant it does nothing; otherwise it fetches, applies the result only if no newer load
	/// began, resets the form and notices, and starts the source check.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		if (Tenant is not { } id)
		{
			settings = null;
			loadedTenant = null;
			return;
		}
		// loadedTenant is set before the await, so a second call for the same tenant during the
		// load also returns here.
		if (id == loadedTenant) return;
		loadedTenant = id;
		var request = ++version;
		loading = true;
		var value = await Client.LoadSettingsAsync(id);
		// A newer load took over while this one waited, so its result is discarded.
		if (request != version) return;
		settings = value;
		// Missing preferences fall back to defaults: default detection size, nightly maintenance
		// and background checks on, every other toggle off.
		width = value?.Preferences?.DetectionWidth ?? InferenceSettings.DefaultDetectionSize;
		height = value?.Preferences?.DetectionHeight ?? InferenceSettings.DefaultDetectionSize;
		original = value?.Preferences?.OriginalSize ?? false;
		gps = value?.Preferences?.ExtractGps ?? false;
		nightly = value?.Preferences?.NightlyMaintenance ?? true;
		thumbnails = value?.Preferences?.Thumbnails ?? false;
		savedThumbnails = thumbnails;
		offerRebase = false;
		rebaseNotice = null;
		maintenanceNotice = null;
		timeZone = value?.Preferences?.TimeZone ?? "";
		aiBackground = value?.Preferences?.AiBackground ?? true;
		// The window counts as enabled only when a start time is saved.
		aiWindow = value?.Preferences?.AiFrom != null;
		// Without saved times the fields start at 22:00 and 06:00, so enabling the window shows an
		// overnight range.
		aiFrom = value?.Preferences?.AiFrom is { } from ? from : new TimeOnly(22, 0);
		aiTo = value?.Preferences?.AiTo is { } to ? to : new TimeOnly(6, 0);
		soundAnalysis = value?.Preferences?.SoundAnalysis ?? false;
		transcription = value?.Preferences?.Transcription ?? false;
		// Falls back to the first listed profile when no performance data exists.
		profile = value?.Performance?.Profile ?? PerformanceAdjustment.Profiles[0];
		// Keep a saved engine choice, and default to one that can still start a run.
		adjustmentEngine = value?.Engines.Any(x => x.Id == value.Performance?.PreferredEngine && x.Online) is true
			? value.Performance?.PreferredEngine
			: value?.Engines.Where(x => x.Online).Select(x => x.Id).FirstOrDefault();
		// Clears notices from the previous tenant so stale results are not shown for the new one.
		adjustmentNotice = null;
		sourceCheck = null;
		notice = null;
		loading = false;
		// Renders the loaded page right away instead of waiting for the source check to finish.
		StateHasChanged();
		// Not awaited; it carries the same request token, so its result is dropped if another load
		// starts first.
		_ = CheckSourcesAsync(id, request);
	}

	// Picks up whether a source holds enough images for an adjustment run.
	// Re-checked whenever the tenant changes, like the other page data.
	private async Task CheckSourcesAsync(long id, int request)
	{
		var check = await Client.CheckSourceImagesAsync(id);
		if (request != version) return;
		sourceCheck = check;
		StateHasChanged();
	}

	/// <summary>
	/// Maps the check to text. Pending gives the checking text; a failed check uses a StorageTest_
	/// key for its code or an unknown fallback; enough names the first source reaching
	/// RequiredImages, which First needs to exist; otherwise it shows the largest image count, with
	/// null counts as 0 and an empty list as 0, e.g. counts 40, null and 120 give 120.
	/// </summary>
	private string SourceCheckText() => sourceCheck switch
	{
		null => Look["SourceImagesChecking"],
		{ Ok: false } => Look.Text("StorageTest_" + sourceCheck.Code) ?? Look["SourceImagesUnknown"],
		{ Enough: true } => Look.Format("SourceCheckEnough",
			sourceCheck.Sources.First(source => source.Images >= PerformanceAdjustment.RequiredImages).Number, PerformanceAdjustment.RequiredImages),
		var check => Look.Format("SourceCheckTooFew",
			check.Sources.Select(source => source.Images ?? 0).DefaultIfEmpty(0).Max(), PerformanceAdjustment.RequiredImages),
	};

	/// <summary>
	/// Starts an adjustment run with the chosen profile and engine, ignoring clicks while a start
	/// is pending or editing is not allowed.
	/// </summary>
	private async Task StartAdjustmentAsync()
	{
		if (starting || settings?.CanEdit != true || Tenant is not { } id) return;
		starting = true;
		try
		{
			var action = await Client.CreateExecutionAsync(id, new NewExecution("PerformanceAdjustment", null, profile, adjustmentEngine));
			// The tenant changed during the request, so the result belongs to another tenant and
			// is not shown.
			if (Tenant != id) return;
			adjustmentNotice = action.Code == "Saved" ? "AdjustmentStarted" : "WorkspaceAction_" + action.Code;
			// Reloads settings after a successful start so the run state appears and the start
			// button disables; only settings is replaced, so unsaved form edits stay.
			if (action.Code == "Saved" && await Client.LoadSettingsAsync(id) is { } refreshed && Tenant == id)
			{
				settings = refreshed;
			}
		}
		finally
		{
			// Reset in finally so a failed request does not leave the button disabled.
			starting = false;
		}
	}

	/// <summary>
	/// Formats chosen settings, e.g. Width 640, Height 640, Instances 2, Threads null and Jobs 4
	/// pass 640×640, 2, the Automatic text and 4 to AdjustmentSettingsValue; a missing width or
	/// height shows the original-size label.
	/// </summary>
	private string SettingsText(PerformanceSettingsInfo? value) => value is null ? "–"
		: Look.Format("AdjustmentSettingsValue",
			value.Width is { } width && value.Height is { } height ? $"{width}×{height}" : Look["OriginalSizeShort"],
			value.Instances, value.Threads?.ToString(Look.Culture) ?? Look["Automatic"], value.Jobs);

	/// <summary>
	/// Converts memory from bytes to GiB with at most one decimal, e.g. 17179869184 bytes gives 16
	/// and 16642998272 gives 15.5.
	/// </summary>
	private string HardwareText(PerformanceHardware? value) => value is null ? "–"
		: Look.Format("AdjustmentHardwareValue", value.Cpu, value.LogicalCores, (value.Memory / 1_073_741_824.0).ToString("0.#", Look.Culture));

	/// <summary>
	/// Each formatter shows a dash for null; otherwise, for example, 1.234 gives 1.23 s, a fraction
	/// of 0.875 gives 87.5 %, and 2147483648 bytes give 2.0 GB, with separators from Look.Culture.
	/// </summary>
	private string Seconds(double? value) => value is { } seconds ? seconds.ToString("0.00", Look.Culture) + " s" : "–";
	private string Percent(double? value) => value is { } fraction ? (fraction * 100).ToString("0.0", Look.Culture) + " %" : "–";
	private string Gigabytes(long? value) => value is { } bytes ? (bytes / 1_073_741_824.0).ToString("0.0", Look.Culture) + " GB" : "–";

	/// <summary>
	/// Starts the thumbnail analysis offered after saving; the busy flag blocks repeated clicks.
	/// </summary>
	private async Task StartRebaseAsync()
	{
		if (startingRebase || Tenant is not { } id) return;
		startingRebase = true;
		try
		{
			var action = await Client.CreateExecutionAsync(id, new NewExecution("Analyze", Scope: "Thumbnails"));
			// The notice is set only when the tenant did not change during the request.
			if (Tenant == id) rebaseNotice = action.Code == "Saved" ? "ThumbnailsStarted" : "WorkspaceAction_" + action.Code;
		}
		finally { startingRebase = false; }
	}

	/// <summary>
	/// Starts a maintenance execution for the tenant, with the same busy and tenant checks as the
	/// other start actions.
	/// </summary>
	private async Task StartMaintenanceAsync()
	{
		if (startingMaintenance || settings?.CanEdit != true || Tenant is not { } id) return;
		startingMaintenance = true;
		try
		{
			var action = await Client.CreateExecutionAsync(id, new NewExecution("Maintenance"));
			if (Tenant == id) maintenanceNotice = action.Code == "Saved" ? "MaintenanceStarted" : "WorkspaceAction_" + action.Code;
		}
		finally { startingMaintenance = false; }
	}

	/// <summary>
	/// Saves the form fields as one record; it ignores repeated submits and read-only pages.
	/// </summary>
	private async Task SaveAsync()
	{
		if (saving || settings?.CanEdit != true || Tenant is not { } id) return;
		saving = true;
		try
		{
			// Window times are sent only when the window is on, and an empty zone becomes null for
			// the tenant default.
			var action = await Client.SaveSettingsAsync(id, new TenantPreferences(width, height, original, gps, nightly, thumbnails, aiBackground, aiWindow ? aiFrom : null, aiWindow ? aiTo : null, timeZone.Length == 0 ? null : timeZone, soundAnalysis, transcription));
			// A result for a tenant that is no longer selected is not shown.
			if (Tenant != id) return;
			notice = "WorkspaceAction_" + action.Code;
			if (action.Code == "Saved")
			{
				// Offers the rebase only on an off-to-on change, e.g. saved false and now true;
				// after that, savedThumbnails matches, so a second save does not offer it again.
				offerRebase = thumbnails && !savedThumbnails;
				savedThumbnails = thumbnails;
			}
		}
		finally
		{
			saving = false;
		}
	}

	/// <summary>
	/// Handles the window checkbox; a checked box sends a bool true, and any other value turns the
	/// window off.
	/// </summary>
	private void ToggleAiWindow(ChangeEventArgs args)
	{
		aiWindow = args.Value is true;
		// A window missing either end starts with the overnight default.
		if (aiWindow && (aiFrom is null || aiTo is null))
		{
			aiFrom = new TimeOnly(22, 0);
			aiTo = new TimeOnly(6, 0);
		}
	}
}
