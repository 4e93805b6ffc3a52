/*
 * Renders one fixed decorative SVG illustration as raw markup and has no parameters or state. The
 * drawing shows a faint grid frame and two tilted cards behind a front card that holds a small
 * landscape. A round badge with a check mark sits in the corner. The aria-hidden attribute keeps
 * the drawing out of the accessibility tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Ixvotix.Frontend.Shared.Controls;

public class PhotoArtwork : ComponentBase
{
    /// <summary>
    /// Two shades come from the CSS custom properties --art-light and --art-dark, so the
    /// surrounding styles choose those colours. The grid pattern and the sky gradient are
    /// referenced by their ids through url(#...) inside the same markup.
    /// </summary>
    private const string Artwork = """
        <svg class="photo-art" viewBox="0 0 428 262" fill="none" aria-hidden="true"><defs><pattern id="art-grid" width="23" height="23" patternUnits="userSpaceOnUse"><path d="M23 0H0v23" stroke="white" stroke-opacity=".13"></path></pattern>
                <linearGradient id="art-sky" x1="0" y1="0" x2="168" y2="145" gradientUnits="userSpaceOnUse"><stop stop-color="var(--art-light)"></stop><stop offset="1" stop-color="var(--art-dark)"></stop></linearGradient></defs>
            <rect x="19" y="12" width="390" height="230" rx="18" fill="url(#art-grid)"></rect>
            <path d="M19 39V19h20m350 0h20v20M19 217v20h20m350 0h20v-20" stroke="white" stroke-opacity=".28"></path>
            <circle cx="215" cy="124" r="95" stroke="white" stroke-opacity=".14" stroke-dasharray="3 5"></circle>
            <path d="M71 87h14m-7-7v14m273 63h14m-7-7v14M318 46h9m-4.5-4.5v9" stroke="var(--art-light)" stroke-width="1.5"></path>
            <g transform="translate(111 67) rotate(-15 90 69)"><rect width="183" height="140" rx="13" fill="var(--art-dark)" stroke="white" stroke-opacity=".32"></rect>
                <rect x="12" y="12" width="159" height="96" rx="6" fill="white" fill-opacity=".09"></rect></g>
            <g transform="translate(147 61) rotate(13 91 70)"><rect width="183" height="140" rx="13" fill="var(--art-light)" stroke="white" stroke-opacity=".5"></rect>
                <rect x="12" y="12" width="159" height="96" rx="6" fill="white" fill-opacity=".18"></rect></g>
            <g transform="translate(128 50) rotate(-3 91 78)"><rect width="184" height="152" rx="13" fill="#fffdf8"></rect>
                <svg x="11" y="11" width="162" height="111" viewBox="0 0 162 111" overflow="hidden"><rect width="162" height="111" rx="6" fill="url(#art-sky)"></rect>
                    <circle cx="119" cy="30" r="14" fill="#fff2cb"></circle>
                    <path d="M0 93 52 46l31 31 22-20 57 36v18H0Z" fill="#fffdf8" opacity=".63"></path>
                    <path d="M0 99 35 72l25 23 22-13 27 15 31-22 22 11v25H0Z" fill="#24243d" opacity=".63"></path></svg>
                <path d="M14 135h42m5 0h11" stroke="#c3bdd0" stroke-width="3" stroke-linecap="round"></path></g>
            <rect x="294" y="174" width="45" height="45" rx="15" fill="#fffdf8"></rect>
            <path d="m307 196 6 6 13-13" stroke="#30304b" stroke-width="2.8" stroke-linecap="round" stroke-linejoin="round"></path></svg>
        """;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // AddMarkupContent inserts the string as markup without encoding it, so the browser parses
        // it as SVG instead of showing it as text. Because the content is a constant, every render
        // produces the same output.
        builder.AddMarkupContent(0, Artwork);
    }
}
