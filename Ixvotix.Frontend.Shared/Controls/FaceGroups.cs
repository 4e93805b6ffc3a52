/*
 * Lists clusters of unrecognised faces for one tenant and lets each cluster be assigned to an
 * existing person or to a new name. Groups and the person list are fetched whenever Tenant
 * changes, and a Choice per cluster holds the form input between renders. Submitting a form sends
 * that choice, and on success resets it, reloads the groups and raises Named. The shared loaded
 * field is compared after every await so that results for an earlier tenant are dropped. The busy
 * flag disables all buttons during a call. The grouping button only requests an execution and
 * reports a notice; it does not reload the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>
/// The face groups section: clusters of unrecognised faces, each of which can
/// be assigned to an existing person or named as a new one, plus a button
/// that starts the grouping again.
/// </summary>
public class FaceGroups : ComponentBase
{
    /// <summary>
    /// Null means the load has not finished and shows Loading; an empty list shows NoFaceGroups
    /// instead.
    /// </summary>
    private IReadOnlyList<FaceGroup>? groups;
    /// <summary>
    /// Keyed by cluster. Entries are added on each load and are only replaced after a successful
    /// assignment, so unsent input survives a reload. Rendering indexes this dictionary directly
    /// for every listed group.
    /// </summary>
    private readonly Dictionary<int, Choice> choices = [];
    private IReadOnlyList<PersonItem> persons = [];
    /// <summary>
    /// The tenant whose data was last requested; null until the first parameter set, so the first
    /// call always loads.
    /// </summary>
    private long? loaded;
    /// <summary>
    /// Shared by the grouping button, every assign button and the re-entry check in NameAsync.
    /// </summary>
    private bool busy;
    /// <summary>
    /// A key into Look, not display text.
    /// </summary>
    private string? notice;

    /// <summary>Static wording.</summary>
    [CascadingParameter]
    Appearance Look { get; set; } = default!;

    [Inject]
    IIxvotixClient Client
    {
        get;
        set;
    } = default!;

    /// <summary>The tenant.</summary>
    [Parameter, EditorRequired]
    public long Tenant
    {
        get;
        set;
    }

    /// <summary>Whether the visitor may work at all.</summary>
    [Parameter]
    public bool CanEdit
    {
        get;
        set;
    }

    /// <summary>Raised after a group has been named, so the page can refresh.</summary>
    [Parameter]
    public EventCallback Named
    {
        get;
        set;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel workspace-panel");
        builder.AddAttribute(2, "aria-labelledby", "facegroups-heading");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "results-heading");
        builder.OpenElement(5, "h2");
        builder.AddAttribute(6, "id", "facegroups-heading");
        builder.OpenComponent<Glyph>(7);
        builder.AddComponentParameter(8, "Name", "people");
        builder.CloseComponent();
        builder.AddContent(9, " ");
        builder.AddContent(10, Look["FaceGroupsHeading"]);
        builder.CloseElement();
        if (CanEdit)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "secondary-button");
            builder.AddAttribute(14, "disabled", busy);
            // StartGroupingAsync has no busy check of its own and relies on this disabled
            // attribute.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartGroupingAsync));
            builder.OpenComponent<Glyph>(16);
            builder.AddComponentParameter(17, "Name", "refresh");
            builder.CloseComponent();
            builder.AddContent(18, " ");
            builder.AddContent(19, Look["RunFaceGroups"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n    ");
        builder.OpenElement(21, "p");
        builder.AddAttribute(22, "class", "muted");
        builder.AddContent(23, Look["FaceGroupsIntro"]);
        builder.CloseElement();

        if (notice is not null)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "notice");
            builder.AddAttribute(26, "role", "status");
            builder.AddContent(27, Look[notice]);
            builder.CloseElement();
        }

        if (groups is null)
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "muted");
            builder.AddContent(30, Look["Loading"]);
            builder.CloseElement();
        }
        else if (groups.Count == 0)
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "muted");
            builder.AddContent(33, Look["NoFaceGroups"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(34, "ul");
            builder.AddAttribute(35, "class", "face-groups");
            foreach (FaceGroup group in groups)
            {
                builder.OpenElement(36, "li");
                builder.AddAttribute(37, "class", "face-group");
                // Keying by cluster lets Blazor match list items by cluster across reloads, so a
                // form's DOM state stays with its group when groups are removed or reordered.
                builder.SetKey(group.Cluster);

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "face-group-samples");
                foreach (FaceSample sample in group.Samples)
                {
                    if (sample.Avatar is { } avatar)
                    {
                        builder.OpenElement(40, "span");
                        builder.AddAttribute(41, "class", "person-avatar");
                        builder.AddAttribute(42, "style", avatar.Style);
                        builder.AddAttribute(43, "role", "img");
                        builder.AddAttribute(44, "aria-label", Look["UnknownFace"]);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(45, "span");
                        builder.AddAttribute(46, "class", "person-avatar");
                        builder.AddAttribute(47, "role", "img");
                        builder.AddAttribute(48, "aria-label", Look["UnknownFace"]);
                        builder.CloseElement();
                    }
                }
                builder.OpenElement(49, "small");
                builder.AddAttribute(50, "class", "muted");
                builder.AddContent(51, Look.Format("FaceGroupCount", new object[] { group.Count }));
                builder.CloseElement();
                builder.CloseElement();

                if (CanEdit)
                {
                    builder.OpenElement(52, "form");
                    // The lambda captures this iteration's group, so each form submits its own
                    // cluster. The preventDefault below stops the browser from doing a real form
                    // post.
                    builder.AddAttribute(53, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => NameAsync(group.Cluster)));
                    builder.AddEventPreventDefaultAttribute(54, "onsubmit", true);

                    builder.OpenElement(55, "label");
                    builder.AddAttribute(56, "class", "field");
                    builder.AddContent(57, Look["ExistingPerson"]);
                    builder.AddMarkupContent(58, "\n                                ");
                    builder.OpenElement(59, "select");
                    // A hand-written bind. Value renders the current choice, and the nullable
                    // binder writes the selection back. The empty first option becomes null, which
                    // means a new person.
                    builder.AddAttribute(60, "value", BindConverter.FormatValue(choices[group.Cluster].PersonId));
                    builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder<long?>(
                        this,
                        value => choices[group.Cluster].PersonId = value,
                        choices[group.Cluster].PersonId));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(62, "option");
                    builder.AddAttribute(63, "value");
                    builder.AddContent(64, Look["NewPersonOption"]);
                    builder.CloseElement();
                    foreach (PersonItem person in persons)
                    {
                        builder.OpenElement(65, "option");
                        builder.AddAttribute(66, "value", person.Id);
                        builder.AddContent(67, person.DisplayName ?? person.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    // The name field shows only while no existing person is selected, and choosing
                    // one hides it on the next render.
                    if (choices[group.Cluster].PersonId is null)
                    {
                        builder.OpenElement(68, "label");
                        builder.AddAttribute(69, "class", "field");
                        builder.AddContent(70, Look["NewPersonName"]);
                        builder.OpenElement(71, "input");
                        // The 50-character limit is applied only by the browser input.
                        builder.AddAttribute(72, "maxlength", "50");
                        builder.AddAttribute(73, "value", BindConverter.FormatValue(choices[group.Cluster].Name));
                        builder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder<string?>(
                            this,
                            value => choices[group.Cluster].Name = value,
                            choices[group.Cluster].Name));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "type", "submit");
                    builder.AddAttribute(77, "class", "primary-button");
                    builder.AddAttribute(78, "disabled", busy);
                    builder.OpenComponent<Glyph>(79);
                    builder.AddComponentParameter(80, "Name", "check");
                    builder.CloseComponent();
                    builder.AddContent(81, " ");
                    builder.AddContent(82, Look["AssignFace"]);
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Only a Tenant change refetches. A change to CanEdit or Named alone keeps the current
        // groups and choices.
        if (loaded == Tenant)
        {
            return;
        }

        loaded = Tenant;
        notice = null;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Captured before awaiting so the result can be checked against loaded afterwards. For
        // example, if tenant 1 is loading and Tenant becomes 2, loaded is 2 when tenant 1's reply
        // arrives, so that reply is discarded.
        long tenant = Tenant;
        // A null reply is treated as no groups.
        IReadOnlyList<FaceGroup> found = await Client.LoadFaceGroupsAsync(tenant) ?? [];
        if (loaded != tenant)
        {
            return;
        }

        // Groups are assigned and choices filled with no await in between, so no render can see a
        // cluster without a Choice.
        groups = found;
        foreach (FaceGroup group in groups)
        {
            // TryAdd keeps any choice already present for a cluster.
            _ = choices.TryAdd(group.Cluster, new());
        }

        // Choosing an existing person instead of naming a new one needs their
        // names, so the names already in use are offered too.
        CatalogPage<PersonItem>? people = await Client.LoadPersonsAsync(
            tenant,
            new(0, Catalog.MaximumPageSize, null));
        if (loaded != tenant)
        {
            return;
        }

        // Persons without a usable Name are left out of the select; a null page gives an empty
        // list.
        persons = [.. people?.Items.Where(x => !string.IsNullOrWhiteSpace(x.Name)) ?? []];
    }

    private async Task NameAsync(int cluster)
    {
        // A second press while a call is still in flight is ignored.
        if (busy)
        {
            return;
        }

        busy = true;
        try
        {
            Choice choice = choices[cluster];
            // Name is sent only when no existing person is chosen. A choice of PersonId 7 with
            // Name "Ann" sends null and 7, while PersonId null with Name "Ann" sends "Ann" and
            // null.
            WorkspaceAction action = await Client.NameFacesAsync(
                Tenant,
                new(cluster, null, choice.PersonId is null ? choice.Name : null, choice.PersonId));
            // Every outcome, success or not, is shown as a notice looked up under WorkspaceAction_
            // plus the code.
            notice = $"WorkspaceAction_{action.Code}";
            // Only a successful naming clears that cluster's input, reloads the groups and then
            // notifies the page, in that order.
            if (action.Code == "FacesNamed")
            {
                choices[cluster] = new();
                await LoadAsync();
                await Named.InvokeAsync();
            }
        }
        finally
        {
            // The finally block unlocks the buttons even when the call throws.
            busy = false;
        }
    }

    private async Task StartGroupingAsync()
    {
        // Unlike NameAsync there is no re-entry check here.
        busy = true;
        try
        {
            WorkspaceAction action = await Client.CreateExecutionAsync(
                Tenant,
                new("FaceGroups", null, null, null, null, null, null));
            // Saved is reported with its own wording, and any other code uses the generic action
            // notice.
            notice = action.Code == "Saved"
                ? "FaceGroupsStarted"
                : $"WorkspaceAction_{action.Code}";
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// A class, so the binders' choices[cluster].PersonId = value writes into the entry stored in
    /// the dictionary.
    /// </summary>
    private sealed class Choice
    {
        /// <summary>
        /// Null selects the new-person path and shows the name field.
        /// </summary>
        public long? PersonId { get; set; }

        public string? Name { get; set; }
    }
}
