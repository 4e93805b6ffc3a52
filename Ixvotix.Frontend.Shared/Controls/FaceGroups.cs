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
    private IReadOnlyList<FaceGroup>? groups;
    private readonly Dictionary<int, Choice> choices = [];
    private IReadOnlyList<PersonItem> persons = [];
    private long? loaded;
    private bool busy;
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
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "panel workspace-panel");
        __builder.AddAttribute(2, "aria-labelledby", "facegroups-heading");

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "results-heading");
        __builder.OpenElement(5, "h2");
        __builder.AddAttribute(6, "id", "facegroups-heading");
        __builder.OpenComponent<Glyph>(7);
        __builder.AddComponentParameter(8, "Name", "people");
        __builder.CloseComponent();
        __builder.AddContent(9, " ");
        __builder.AddContent(10, Look["FaceGroupsHeading"]);
        __builder.CloseElement();
        if (CanEdit)
        {
            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "type", "button");
            __builder.AddAttribute(13, "class", "secondary-button");
            __builder.AddAttribute(14, "disabled", busy);
            __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartGroupingAsync));
            __builder.OpenComponent<Glyph>(16);
            __builder.AddComponentParameter(17, "Name", "refresh");
            __builder.CloseComponent();
            __builder.AddContent(18, " ");
            __builder.AddContent(19, Look["RunFaceGroups"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.AddMarkupContent(20, "\n    ");
        __builder.OpenElement(21, "p");
        __builder.AddAttribute(22, "class", "muted");
        __builder.AddContent(23, Look["FaceGroupsIntro"]);
        __builder.CloseElement();

        if (notice is not null)
        {
            __builder.OpenElement(24, "p");
            __builder.AddAttribute(25, "class", "notice");
            __builder.AddAttribute(26, "role", "status");
            __builder.AddContent(27, Look[notice]);
            __builder.CloseElement();
        }

        if (groups is null)
        {
            __builder.OpenElement(28, "p");
            __builder.AddAttribute(29, "class", "muted");
            __builder.AddContent(30, Look["Loading"]);
            __builder.CloseElement();
        }
        else if (groups.Count == 0)
        {
            __builder.OpenElement(31, "p");
            __builder.AddAttribute(32, "class", "muted");
            __builder.AddContent(33, Look["NoFaceGroups"]);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(34, "ul");
            __builder.AddAttribute(35, "class", "face-groups");
            foreach (FaceGroup group in groups)
            {
                __builder.OpenElement(36, "li");
                __builder.AddAttribute(37, "class", "face-group");
                __builder.SetKey(group.Cluster);

                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "class", "face-group-samples");
                foreach (FaceSample sample in group.Samples)
                {
                    if (sample.Avatar is { } avatar)
                    {
                        __builder.OpenElement(40, "span");
                        __builder.AddAttribute(41, "class", "person-avatar");
                        __builder.AddAttribute(42, "style", avatar.Style);
                        __builder.AddAttribute(43, "role", "img");
                        __builder.AddAttribute(44, "aria-label", Look["UnknownFace"]);
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(45, "span");
                        __builder.AddAttribute(46, "class", "person-avatar");
                        __builder.AddAttribute(47, "role", "img");
                        __builder.AddAttribute(48, "aria-label", Look["UnknownFace"]);
                        __builder.CloseElement();
                    }
                }
                __builder.OpenElement(49, "small");
                __builder.AddAttribute(50, "class", "muted");
                __builder.AddContent(51, Look.Format("FaceGroupCount", new object[] { group.Count }));
                __builder.CloseElement();
                __builder.CloseElement();

                if (CanEdit)
                {
                    __builder.OpenElement(52, "form");
                    __builder.AddAttribute(53, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => NameAsync(group.Cluster)));
                    __builder.AddEventPreventDefaultAttribute(54, "onsubmit", true);

                    __builder.OpenElement(55, "label");
                    __builder.AddAttribute(56, "class", "field");
                    __builder.AddContent(57, Look["ExistingPerson"]);
                    __builder.AddMarkupContent(58, "\n                                ");
                    __builder.OpenElement(59, "select");
                    __builder.AddAttribute(60, "value", BindConverter.FormatValue(choices[group.Cluster].PersonId));
                    __builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder<long?>(
                        this,
                        value => choices[group.Cluster].PersonId = value,
                        choices[group.Cluster].PersonId));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.OpenElement(62, "option");
                    __builder.AddAttribute(63, "value");
                    __builder.AddContent(64, Look["NewPersonOption"]);
                    __builder.CloseElement();
                    foreach (PersonItem person in persons)
                    {
                        __builder.OpenElement(65, "option");
                        __builder.AddAttribute(66, "value", person.Id);
                        __builder.AddContent(67, person.DisplayName ?? person.Name);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();

                    if (choices[group.Cluster].PersonId is null)
                    {
                        __builder.OpenElement(68, "label");
                        __builder.AddAttribute(69, "class", "field");
                        __builder.AddContent(70, Look["NewPersonName"]);
                        __builder.OpenElement(71, "input");
                        __builder.AddAttribute(72, "maxlength", "50");
                        __builder.AddAttribute(73, "value", BindConverter.FormatValue(choices[group.Cluster].Name));
                        __builder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder<string?>(
                            this,
                            value => choices[group.Cluster].Name = value,
                            choices[group.Cluster].Name));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }

                    __builder.OpenElement(75, "button");
                    __builder.AddAttribute(76, "type", "submit");
                    __builder.AddAttribute(77, "class", "primary-button");
                    __builder.AddAttribute(78, "disabled", busy);
                    __builder.OpenComponent<Glyph>(79);
                    __builder.AddComponentParameter(80, "Name", "check");
                    __builder.CloseComponent();
                    __builder.AddContent(81, " ");
                    __builder.AddContent(82, Look["AssignFace"]);
                    __builder.CloseElement();

                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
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
        long tenant = Tenant;
        IReadOnlyList<FaceGroup> found = await Client.LoadFaceGroupsAsync(tenant) ?? [];
        if (loaded != tenant)
        {
            return;
        }

        groups = found;
        foreach (FaceGroup group in groups)
        {
            _ = choices.TryAdd(group.Cluster, new());
        }

        // Choosing an existing person instead of naming a new one needs their
        // names, so the names already in use are offered too.
        CatalogPage<PersonItem>? people = await Client.LoadPersonsAsync(
            tenant,
            new(0, 200, null));
        if (loaded != tenant)
        {
            return;
        }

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
            WorkspaceAction action = await Client.NameFacesAsync(
                Tenant,
                new(cluster, null, choice.PersonId is null ? choice.Name : null, choice.PersonId));
            notice = $"WorkspaceAction_{action.Code}";
            if (action.Code == "FacesNamed")
            {
                choices[cluster] = new();
                await LoadAsync();
                await Named.InvokeAsync();
            }
        }
        finally
        {
            busy = false;
        }
    }

    private async Task StartGroupingAsync()
    {
        busy = true;
        try
        {
            WorkspaceAction action = await Client.CreateExecutionAsync(
                Tenant,
                new("FaceGroups", null, null, null, null, null, null));
            notice = action.Code == "Saved"
                ? "FaceGroupsStarted"
                : $"WorkspaceAction_{action.Code}";
        }
        finally
        {
            busy = false;
        }
    }

    private sealed class Choice
    {
        public long? PersonId { get; set; }

        public string? Name { get; set; }
    }
}
