using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using QRCoder;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

#nullable enable
namespace Ixvotix.Frontend.Shared.Controls;

public class FolderTreeView : ComponentBase
{
    /// <summary>The rule sets whose folder trees merge into one.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<RuleDraft> Rules { get; set; } = Array.Empty<RuleDraft>();

    /// <summary>Shown as the tree's root folder. Optional.</summary>
    [Parameter]
    public string? FolderName { get; set; }


    private FolderNode root = new FolderNode();


    [CascadingParameter]
    private Appearance Look { get; set; } = null!;


    protected override void OnParametersSet() => root = FolderTree.Build(Rules);


    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "folder-tree");
        __builder.AddAttribute(2, "aria-labelledby", "folder-tree-heading");
        __builder.OpenElement(3, "h3");
        __builder.AddAttribute(4, "id", "folder-tree-heading");
        __builder.OpenComponent<global::Ixvotix.Frontend.Shared.Controls.Glyph>(5);
        __builder.AddComponentParameter(6, "Name", "folder");
        __builder.CloseComponent();
        __builder.AddContent(7, " ");
        __builder.AddContent(8, Look["FolderTreeTitle"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n    ");
        __builder.OpenElement(10, "p");
        __builder.AddAttribute(11, "class", "field-hint");
        __builder.AddContent(12, Look["FolderTreeHint"]);
        __builder.CloseElement();
        if (root.Children.Count == 0 && root.Files.Count == 0)
        {
            __builder.OpenElement(13, "p");
            __builder.AddAttribute(14, "class", "muted");
            __builder.AddContent(15, Look["FolderTreeEmpty"]);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(16, "ul");
            __builder.AddAttribute(17, "class", "tree");
            __builder.AddAttribute(18, "role", "tree");
            __builder.AddAttribute(19, "aria-labelledby", "folder-tree-heading");
            __builder.OpenElement(20, "li");
            __builder.AddAttribute(21, "role", "treeitem");
            __builder.AddAttribute(22, "aria-expanded", "true");
            __builder.OpenElement(23, "span");
            __builder.AddAttribute(24, "class", "tree-folder tree-root");
            __builder.OpenComponent<global::Ixvotix.Frontend.Shared.Controls.Glyph>(25);
            __builder.AddComponentParameter(26, "Name", "folder");
            __builder.CloseComponent();
            __builder.AddContent(27, " ");
            __builder.AddContent(28, FolderName ?? Look["RuleSetOutput"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n                ");
            __builder.AddContent(30, Branch(root));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>Draws one folder level: its sub-folders, then the files filed directly into it.</summary>
    private RenderFragment Branch(FolderNode node) => __builder =>
    {
        __builder.OpenElement(31, "ul");
        __builder.AddAttribute(32, "role", "group");
        foreach (FolderNode child in node.Children)
        {
            __builder.OpenElement(33, "li");
            __builder.AddAttribute(34, "role", "treeitem");
            __builder.AddAttribute(35, "aria-expanded", "true");
            __builder.OpenElement(36, "span");
            __builder.AddAttribute(37, "class", "tree-folder");
            __builder.OpenComponent<global::Ixvotix.Frontend.Shared.Controls.Glyph>(38);
            __builder.AddComponentParameter(39, "Name", "folder");
            __builder.CloseComponent();
            __builder.AddContent(40, " ");
            __builder.AddContent(41, Name(child.Segment));
            __builder.AddContent(42, " ");
            __builder.AddContent(43, Badges(child.Rules));
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\n                    ");
            __builder.AddContent(45, Branch(child));
            __builder.CloseElement();
        }
        foreach ((int rule, string file) in node.Files)
        {
            __builder.OpenElement(46, "li");
            __builder.AddAttribute(47, "role", "treeitem");
            __builder.AddAttribute(48, "class", "tree-file");
            __builder.OpenComponent<global::Ixvotix.Frontend.Shared.Controls.Glyph>(49);
            __builder.AddComponentParameter(50, "Name", "images");
            __builder.CloseComponent();
            __builder.AddContent(51, " ");
            __builder.AddContent(52, Name(file));
            __builder.AddContent(53, " ");
            __builder.AddContent(54, Badges(new[] { rule }));
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>A folder or file name built from a mask, marking the <c>${...}</c> placeholders.</summary>
    private RenderFragment Name(string segment) => __builder =>
    {
        foreach (MaskPiece piece in FolderTree.Pieces(segment))
        {
            if (piece.IsPlaceholder)
            {
                __builder.OpenElement(55, "span");
                __builder.AddAttribute(56, "class", "tree-placeholder");
                __builder.AddAttribute(57, "title", "${" + piece.Text + "}");
                __builder.AddContent(58, PlaceholderLabel(piece));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(59, "span");
                __builder.AddContent(60, piece.Text);
                __builder.CloseElement();
            }
        }
    };

    /// <summary>Numbered marks pointing back at the rule sets filing into this folder.</summary>
    private RenderFragment Badges(IReadOnlyList<int> rules) => __builder =>
    {
        foreach (int index in rules)
        {
            __builder.OpenElement(61, "span");
            __builder.AddAttribute(62, "class", "tree-rule");
            __builder.AddAttribute(63, "title", Look.Format("FolderTreeRule", index + 1, Rules[index].Name));
            __builder.AddContent(64, index + 1);
            __builder.CloseElement();
        }
    };

    /// <summary>A placeholder's friendly name, with its date format spelled out where it has one.</summary>
    private string PlaceholderLabel(MaskPiece piece)
    {
        string name = Look.Text("Placeholder_" + piece.Text.Replace('.', '_')) ?? piece.Text;
        string? format = piece.Format;
        return name + (format is null ? "" : " " + DateFormat(format));
    }

    /// <summary>A strftime-style date format in the user's own reading.</summary>
    private string DateFormat(string format) => Regex.Replace(format, "%[YmdHMSyBb]", token =>
        token.Value switch
        {
            "%Y" => Look.Language == "de" ? "JJJJ" : "YYYY",
            "%y" => Look.Language == "de" ? "JJ" : "YY",
            "%m" => "MM",
            "%d" => Look.Language == "de" ? "TT" : "DD",
            "%H" => "hh",
            "%M" => "mm",
            "%S" => "ss",
            "%B" => Look.Language == "de" ? "Monatsname" : "month name",
            _ => Look.Language == "de" ? "Monat kurz" : "short month",
        });
}
