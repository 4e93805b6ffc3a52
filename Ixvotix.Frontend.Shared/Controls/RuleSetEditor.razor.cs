/*
 * Loads one rule set for a tenant, lets the user edit its name, active flag, output folder, tags
 * and ordered rules, and saves it through the injected client. Rules can be edited either as a
 * list of drafts or as raw JSON text. Switching views parses or serializes between the two, and
 * validation problems are recomputed after each rule edit. A string snapshot of all editable state
 * is compared with the one taken at load or save to get the dirty flag, which is reported to the
 * parent after rendering whenever it changes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

public partial class RuleSetEditor : ComponentBase
{
    [Inject] private IIxvotixClient Client { get; set; } = default!;
    [CascadingParameter] private Appearance Look { get; set; } = default!;
    [Parameter, EditorRequired] public long Tenant { get; set; }
    [Parameter] public long? RuleSetId { get; set; }
    [Parameter] public bool Duplicate { get; set; }
    [Parameter] public int Version { get; set; }
    [Parameter] public EventCallback<long> Saved { get; set; }
    [Parameter] public EventCallback<bool> DirtyChanged { get; set; }

    private RuleSetEditorData? data;
    /// <summary>
    /// Parameter combination last loaded, so a parent re-render with the same values keeps the
    /// user's edits, while bumping Version forces a reload.
    /// </summary>
    private (long? Id, bool Duplicate, int Version, long Tenant)? loaded;
    private string name = "";
    private long folderId;
    private bool active;
    private readonly HashSet<long> tagIds = [];
    private List<RuleDraft> rules = [];
    private string jsonText = "";
    private bool failed;
    private bool saving;
    private bool jsonView;
    /// <summary>
    /// Snapshot taken at load or save; it is empty for a duplicate, and since a snapshot always
    /// contains separators, a fresh copy counts as dirty at once.
    /// </summary>
    private string original = "";
    private bool lastDirty;
    private int? current;
    private string? jsonError;
    private IReadOnlyList<RuleProblem> problems = [];
    private string? notice;
    /// <summary>
    /// Id passed to save: null for a duplicate so the copy is saved as its own set, and replaced
    /// with the id returned by a successful save.
    /// </summary>
    private long? editingId;
    private int chipVersion;
    /// <summary>
    /// False while nothing is loaded, so a failed or pending load never reports unsaved changes.
    /// </summary>
    private bool Dirty => data is not null && Snapshot() != original;

    protected override async Task OnParametersSetAsync()
    {
        if (loaded == (RuleSetId, Duplicate, Version, Tenant)) return;
        loaded = (RuleSetId, Duplicate, Version, Tenant);
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        data = null;
        failed = false;
        notice = null;
        var loadedData = await Client.LoadRuleSetAsync(Tenant, RuleSetId);
        if (loadedData is null) { failed = true; return; }
        // Taken before the duplicate branch clears Id on the loaded record.
        editingId = Duplicate ? null : loadedData.Id;
        if (Duplicate) loadedData = loadedData with { Id = null, Name = Look.Format("CopyOf", loadedData.Name) };
        data = loadedData;
        name = loadedData.Name;
        active = loadedData.IsActive;
        // Saved folder first, then the first offered folder, then 0 when neither exists.
        folderId = loadedData.OutputFolderId ?? loadedData.OutputFolders.FirstOrDefault()?.Id ?? 0;
        tagIds.Clear();
        tagIds.UnionWith(loadedData.TagIds);
        // Parse returns null on invalid JSON; the list is then empty and the raw stored text is
        // shown in the JSON view so it can be repaired.
        rules = RuleFormat.Parse(loadedData.Rules, out jsonError) ?? [];
        current = rules.Count == 0 ? null : 0;
        jsonView = jsonError is not null;
        jsonText = jsonError is null ? RuleFormat.Serialize(rules) : loadedData.Rules;
        original = Duplicate ? "" : Snapshot();
        Changed();
    }

    /// <summary>
    /// Tags are sorted so toggle order is irrelevant; e.g. name "A", active, folder 5, tags {3,1}
    /// gives "A|True|5|1,3|…". The JSON view uses the raw text, so any edit to it counts as a
    /// change.
    /// </summary>
    private string Snapshot() =>
        $"{name}|{active}|{folderId}|{string.Join(",", tagIds.Order())}|{(jsonView ? jsonText : RuleFormat.Serialize(rules))}";

    /// <summary>
    /// Cleared in the JSON view because the drafts may not match the text being edited.
    /// </summary>
    private void Changed() => problems = jsonView ? [] : RuleFormat.Validate(rules);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Checked after render because the event handlers change the state that Dirty is derived
        // from; the callback fires only when the value flips.
        var dirty = Dirty;
        if (dirty == lastDirty) return;
        lastDirty = dirty;
        await DirtyChanged.InvokeAsync(dirty);
    }

    private void ToggleTag(long id)
    {
        if (!tagIds.Remove(id)) tagIds.Add(id);
    }

    private void ShowRules()
    {
        if (!jsonView) return;
        var parsed = RuleFormat.Parse(jsonText, out jsonError);
        // On invalid JSON the view stays as it is and jsonError carries the message.
        if (parsed is null) return;
        rules = parsed;
        // Keeps the selection in range, e.g. current 4 with 3 parsed rules becomes 2.
        current = rules.Count == 0 ? null : Math.Min(current ?? 0, rules.Count - 1);
        jsonView = false;
        Changed();
    }

    private void ShowJson()
    {
        if (jsonView) return;
        jsonText = RuleFormat.Serialize(rules);
        jsonError = null;
        jsonView = true;
        problems = [];
    }

    private string Summary(RuleDraft rule) => rule.Criteria.Count == 0
        ? Look.Format("RuleSummaryCatchAll", rule.PathMask)
        : rule.Criteria.Count == 1
            ? Look.Format("RuleSummaryOne", rule.PathMask)
            : Look.Format("RuleSummary", rule.Criteria.Count, rule.PathMask);

    /// <summary>
    /// Maps a trimmed field path to the id of a suggested value list, or null when the field has
    /// none.
    /// </summary>
    private static string? ValueList(string field) => field.Trim() switch
    {
        "Persons.Name" or "Persons.DisplayName" or "ExecutionContext.Persons.Name" => "rule-values-persons",
        "Event.Name" or "ExecutionContext.Events.Name" => "rule-values-events",
        "Tags.Name" or "ExecutionContext.Tags.Name" => "rule-values-tags",
        "Problems.Code" => "rule-values-problems",
        "Features.Orientation" => "rule-values-orientation",
        _ => null
    };

    private string Describe(RuleProblem problem)
    {
        var text = Look.Format("RuleProblem_" + problem.Key, problem.Detail ?? "");
        // A negative rule index marks a problem with the whole set, so no position prefix;
        // positions are shown 1-based.
        if (problem.Rule < 0) return text;
        var at = problem.Criterion is int criterion
            ? Look.Format("RuleProblemAtCriterion", problem.Rule + 1, criterion + 1)
            : Look.Format("RuleProblemAt", problem.Rule + 1);
        return at + " " + text;
    }

    private void AddRule()
    {
        rules.Add(new RuleDraft { Name = Look.Format("RuleDefaultName", rules.Count + 1), PathMask = "${YEAR}/${DATE}/${MediaItem.Name}${extension}" });
        current = rules.Count - 1;
        Changed();
    }

    /// <summary>
    /// Swaps with the neighbour delta away; moves past either end do nothing, and the selection
    /// follows the moved rule.
    /// </summary>
    private void Move(int index, int delta)
    {
        var target = index + delta;
        if (target < 0 || target >= rules.Count) return;
        (rules[index], rules[target]) = (rules[target], rules[index]);
        current = target;
        Changed();
    }

    private void Copy(int index)
    {
        var copy = rules[index].Clone();
        copy.Name = Look.Format("CopyOf", copy.Name);
        rules.Insert(index + 1, copy);
        current = index + 1;
        Changed();
    }

    private void Remove(int index)
    {
        rules.RemoveAt(index);
        // Selects the rule now at the removed position, or the new last one, e.g. removing index 2
        // of 3 selects index 1.
        current = rules.Count == 0 ? null : Math.Min(index, rules.Count - 1);
        Changed();
    }

    private void AddCriterion(RuleDraft rule)
    {
        rule.Criteria.Add(new CriterionDraft { Field = "Persons.Name", Operator = "contains", Kind = RuleValueKind.Text });
        Changed();
    }

    private void SetField(CriterionDraft criterion, string? value)
    {
        criterion.Field = value?.Trim() ?? "";
        // The kind is re-suggested only while the value is untyped empty text, so a value already
        // entered keeps its kind.
        if (criterion.Kind == RuleValueKind.Text && criterion.Text.Length == 0)
            criterion.Kind = RuleFormat.SuggestedKind(criterion.Field, criterion.Operator);
        Changed();
    }

    private void SetOperator(CriterionDraft criterion, string? value)
    {
        criterion.Operator = value ?? "eq";
        var suggested = RuleFormat.SuggestedKind(criterion.Field, criterion.Operator);
        // List operators turn a single typed value into a one-item list; leaving a list or boolean
        // kind moves the first item back into text and takes the suggested kind.
        if (criterion.Operator is "in" or "contains_all" && criterion.Kind != RuleValueKind.List)
        {
            if (criterion.Text.Trim().Length > 0) criterion.Items = [criterion.Text.Trim()];
            criterion.Kind = RuleValueKind.List;
        }
        else if (criterion.Operator == "exists") criterion.Kind = RuleValueKind.Boolean;
        else if (criterion.Kind is RuleValueKind.Boolean or RuleValueKind.List)
        {
            criterion.Text = criterion.Items.FirstOrDefault() ?? "";
            criterion.Kind = suggested;
        }
        Changed();
    }

    private void SetFlag(CriterionDraft criterion, string? value)
    {
        // Any value other than "true", including null, clears the flag.
        criterion.Flag = value == "true";
        Changed();
    }

    private void SetKind(CriterionDraft criterion, string? value)
    {
        // An unparsable value leaves the kind unchanged but still revalidates.
        if (Enum.TryParse<RuleValueKind>(value, out var kind)) criterion.Kind = kind;
        Changed();
    }

    private void AddItemText(CriterionDraft criterion, string? value)
    {
        // Splits on ';', trims, drops empty parts and skips items already present, e.g. "a; b;;a"
        // adds a and b.
        foreach (var item in (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!criterion.Items.Contains(item)) criterion.Items.Add(item);
        chipVersion++;
        Changed();
    }

    /// <summary>
    /// Discards edits by reloading from the client with the current parameters.
    /// </summary>
    private Task DiscardAsync() => LoadAsync();

    private async Task SaveAsync()
    {
        // The saving flag blocks a second save while one is in flight.
        if (saving || data is null) return;
        if (jsonView)
        {
            var parsed = RuleFormat.Parse(jsonText, out jsonError);
            if (parsed is null) return;
            rules = parsed;
        }
        problems = RuleFormat.Validate(rules);
        // Warnings do not block saving; errors or a blank name do.
        if (problems.Any(x => !x.Warning) || name.Trim().Length == 0)
        {
            notice = Look[name.Trim().Length == 0 ? "RuleSetNameRequired" : "RuleSetHasProblems"];
            return;
        }
        saving = true;
        notice = null;
        try
        {
            var result = await Client.SaveRuleSetAsync(Tenant, editingId,
                new RuleSetInput(name, active, folderId, [.. tagIds], RuleFormat.Serialize(rules)));
            // Any code other than "Saved" shows the server's problems and a message looked up from
            // the code.
            if (result.Code != "Saved")
            {
                problems = result.Problems ?? [];
                notice = Look["WorkspaceAction_" + result.Code];
                return;
            }
            editingId = result.Id;
            // Resetting original after the update makes Dirty false, so the next render reports
            // clean.
            data = data with { Id = result.Id, Name = name.Trim() };
            jsonText = RuleFormat.Serialize(rules);
            original = Snapshot();
            notice = Look["RuleSetSaved"];
            if (result.Id is long id) await Saved.InvokeAsync(id);
        }
        finally { saving = false; }
    }

    /// <summary>
    /// Static list of twelve problem code names shared by every instance.
    /// </summary>
    private static readonly string[] ProblemCodes =
    [
        "Overexposed", "Underexposed", "LowContrast", "Blurry", "ColorCast", "Uniform",
        "LowResolution", "EyesClosed", "FaceCropped", "FaceBlurry", "FaceDark", "FaceBright"
    ];
}
