/*
 * Draws, as a nested tree, the folders and files that a list of rule sets would produce together.
 * Before each render, OnParametersSet has FolderTree.Build merge Rules into one FolderNode tree
 * held in root. BuildRenderTree then draws a heading and hint, followed either by an empty notice
 * or by a root folder whose contents Branch draws recursively, sub-folders first and files after.
 * Every folder and file name goes through Name, which splits it with FolderTree.Pieces and swaps
 * placeholders for localized labels. Badges links each entry back to the rule sets that fill it,
 * reading rule indices as positions in Rules.
 */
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


    /// <summary>
    /// Starts as an empty node so the field is never null; OnParametersSet replaces it before the
    /// first render.
    /// </summary>
    private FolderNode root = new FolderNode();


    /// <summary>
    /// Supplies every visible string and the current language, and is dereferenced while rendering,
    /// so an ancestor must cascade an Appearance value.
    /// </summary>
    [CascadingParameter]
    private Appearance Look { get; set; } = null!;


    /// <summary>
    /// The tree is rebuilt from scratch each time parameters are set, so it always follows the
    /// latest Rules and keeps no state between renders.
    /// </summary>
    protected override void OnParametersSet() => root = FolderTree.Build(Rules);


    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "folder-tree");
        builder.AddAttribute(2, "aria-labelledby", "folder-tree-heading");
        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "id", "folder-tree-heading");
        builder.OpenComponent<global::Ixvotix.Frontend.Shared.Controls.Glyph>(5);
        builder.AddComponentParameter(6, "Name", "folder");
        builder.CloseComponent();
        builder.AddContent(7, " ");
        builder.AddContent(8, Look["FolderTreeTitle"]);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "field-hint");
        builder.AddContent(12, Look["FolderTreeHint"]);
        builder.CloseElement();
        // A root with neither sub-folders nor files shows only the localized empty notice instead
        // of a bare root folder.
        if (root.Children.Count == 0 && root.Files.Count == 0)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "muted");
            builder.AddContent(15, Look["FolderTreeEmpty"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "ul");
            builder.AddAttribute(17, "class", "tree");
            builder.AddAttribute(18, "role", "tree");
            builder.AddAttribute(19, "aria-labelledby", "folder-tree-heading");
            builder.OpenElement(20, "li");
            builder.AddAttribute(21, "role", "treeitem");
            builder.AddAttribute(22, "aria-expanded", "true");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "tree-folder tree-root");
            builder.OpenComponent<global::Ixvotix.Frontend.Shared.Controls.Glyph>(25);
            builder.AddComponentParameter(26, "Name", "folder");
            builder.CloseComponent();
            builder.AddContent(27, " ");
            // An explicit FolderName is shown first; null falls back to the localized
            // RuleSetOutput label.
            builder.AddContent(28, FolderName ?? Look["RuleSetOutput"]);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n                ");
            // The root's own children and files are drawn inside this li, so the root reads as one
            // expanded folder holding the whole tree.
            builder.AddContent(30, Branch(root));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Draws one folder level: its sub-folders, then the files filed directly into it.</summary>
    private RenderFragment Branch(FolderNode node) => builder =>
    {
        // Branch calls itself for each child, so list nesting in the markup matches depth in the
        // tree. The same sequence numbers repeat at every level, which Blazor accepts because each
        // fragment forms its own region.
        builder.OpenElement(31, "ul");
        builder.AddAttribute(32, "role", "group");
        foreach (FolderNode child in node.Children)
        {
            builder.OpenElement(33, "li");
            builder.AddAttribute(34, "role", "treeitem");
            builder.AddAttribute(35, "aria-expanded", "true");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "tree-folder");
            builder.OpenComponent<global::Ixvotix.Frontend.Shared.Controls.Glyph>(38);
            builder.AddComponentParameter(39, "Name", "folder");
            builder.CloseComponent();
            builder.AddContent(40, " ");
            builder.AddContent(41, Name(child.Segment));
            builder.AddContent(42, " ");
            builder.AddContent(43, Badges(child.Rules));
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n                    ");
            builder.AddContent(45, Branch(child));
            builder.CloseElement();
        }
        // A file carries the index of the one rule set that produced it, so it gets exactly one
        // badge, built below from a one-element array.
        foreach ((int rule, string file) in node.Files)
        {
            builder.OpenElement(46, "li");
            builder.AddAttribute(47, "role", "treeitem");
            builder.AddAttribute(48, "class", "tree-file");
            builder.OpenComponent<global::Ixvotix.Frontend.Shared.Controls.Glyph>(49);
            builder.AddComponentParameter(50, "Name", "images");
            builder.CloseComponent();
            builder.AddContent(51, " ");
            builder.AddContent(52, Name(file));
            builder.AddContent(53, " ");
            builder.AddContent(54, Badges(new[] { rule }));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>A folder or file name built from a mask, marking the <c>${...}</c> placeholders.</summary>
    private RenderFragment Name(string segment) => builder =>
    {
        // Literal text and placeholders each get their own span, so placeholders can be styled
        // apart from the surrounding text.
        foreach (MaskPiece piece in FolderTree.Pieces(segment))
        {
            if (piece.IsPlaceholder)
            {
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "tree-placeholder");
                // The tooltip rebuilds the raw ${...} syntax from the piece text, so hovering
                // shows what the mask contains while the span shows the friendly label.
                builder.AddAttribute(57, "title", "${" + piece.Text + "}");
                builder.AddContent(58, PlaceholderLabel(piece));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(59, "span");
                builder.AddContent(60, piece.Text);
                builder.CloseElement();
            }
        }
    };

    /// <summary>Numbered marks pointing back at the rule sets filing into this folder.</summary>
    private RenderFragment Badges(IReadOnlyList<int> rules) => builder =>
    {
        foreach (int index in rules)
        {
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "tree-rule");
            // Indices are zero-based positions in Rules but shown one-based: index 0 shows as 1
            // with a tooltip naming Rules[0]. Each index must therefore be a valid position in
            // Rules.
            builder.AddAttribute(63, "title", Look.Format("FolderTreeRule", index + 1, Rules[index].Name));
            builder.AddContent(64, index + 1);
            builder.CloseElement();
        }
    };

    /// <summary>A placeholder's friendly name, with its date format spelled out where it has one.</summary>
    private string PlaceholderLabel(MaskPiece piece)
    {
        // Dots become underscores in the resource key, so a piece text a.b looks up
        // Placeholder_a_b; when Look.Text returns null, the raw text is shown.
        string name = Look.Text("Placeholder_" + piece.Text.Replace('.', '_')) ?? piece.Text;
        string? format = piece.Format;
        // Only a piece with a format gets a suffix. DateFormat rewrites only %Y, %y, %m, %d, %H,
        // %M, %S, %B and %b and leaves other % codes unchanged. With Language "de", %Y-%m-%d
        // becomes JJJJ-MM-TT; otherwise it becomes YYYY-MM-DD. The default arm is reached only by
        // %b, because the pattern admits no other letter.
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
