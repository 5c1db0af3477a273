/*
 * Renders a read-only HTML snapshot of a data model in three fixed sections: parameters,
 * convenience functions and likelihoods. Parameter and function headings, documentation text and
 * probabilities all go through Markdig with the supplied pipeline and are inserted as raw markup,
 * while likelihood names and category labels are added as plain text. An item with non-empty
 * documentation becomes a collapsible details element with its heading as the summary; any other
 * item becomes one paragraph. Each likelihood is a table with one row per category.
 */
using System;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using Markdig;

using WELROREL.User.Desktop.Model.Data;
using WELROREL.User.Desktop.Adapters;

namespace WELROREL.User.Desktop.Resources;

public class ModelSnapshotView : ComponentBase
{
    /// <summary>
    /// Read in full on every render; nothing from it is cached between renders.
    /// </summary>
    [Parameter]
    public required DataModel Model { get; set; }

    /// <summary>
    /// Used for every Markdown conversion here, so its extensions decide how the dollar-delimited
    /// math becomes HTML.
    /// </summary>
    [Parameter]
    public required MarkdownPipeline MarkdownPipeline { get; set; }

    /// <summary>
    /// Each sequence number is a fixed literal tied to its place in the code, not to a loop pass,
    /// so the renderer can diff repeated items; renumbering or reusing them changes how updates are
    /// matched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "id", "model-parameters");
        __builder.AddMarkupContent(2, "<h3>Parameters</h3>");

        foreach (var parameter in Model.Parameters)
        {
            // Wraps the name in dollar signs so it renders as inline math, e.g. a parameter named
            // a becomes $a$.
            string name = Markdown.ToHtml($"${parameter.Name}$", MarkdownPipeline);

            // Fixed parameters also show their value: name a with value 2 gives $a = 2$.
            if (parameter.Type == ParameterType.Fixed)
                name = Markdown.ToHtml($"${parameter.Name} = {parameter.Value}$", MarkdownPipeline);

            __builder.OpenElement(3, "section");
            // The id comes from the name, so ids stay unique only while names do.
            __builder.AddAttribute(4, "id", "model-parameter-" + parameter.Name);

            // Only an empty documentation string selects the plain paragraph; any other text makes
            // the heading expandable.
            if (parameter.Documentation != String.Empty)
            {
                __builder.OpenElement(5, "details");

                __builder.OpenElement(6, "summary");
                __builder.AddContent(7, (MarkupString)name);
                __builder.CloseElement();

                __builder.AddMarkupContent(8, "\r\n                    ");
                // Documentation is full Markdown, converted with the same pipeline and placed
                // after the summary inside details.
                __builder.AddContent(9, (MarkupString)Markdown.ToHtml(parameter.Documentation, MarkdownPipeline));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(10, "p");
                __builder.AddContent(11, (MarkupString)name);
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n");
        __builder.OpenElement(13, "section");
        __builder.AddAttribute(14, "id", "model-convenience-functions");
        __builder.AddMarkupContent(15, "<h3>Convenience Functions</h3>");

        foreach (var function in Model.ConvenienceFunctions)
        {
            // Functions always show their definition, e.g. name f with definition x+1 gives $f =
            // x+1$.
            string name = Markdown.ToHtml($"${function.Name} = {function.Definition}$", MarkdownPipeline);

            __builder.OpenElement(16, "section");
            __builder.AddAttribute(17, "id", "model-convenience-function-" + function.Name);

            if (function.Documentation != String.Empty)
            {
                __builder.OpenElement(18, "details");

                __builder.OpenElement(19, "summary");
                __builder.AddContent(20, (MarkupString)name);
                __builder.CloseElement();

                __builder.AddMarkupContent(21, "\r\n                    ");
                __builder.AddContent(22, (MarkupString)Markdown.ToHtml(function.Documentation, MarkdownPipeline));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(23, "p");
                __builder.AddContent(24, (MarkupString)name);
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n");
        __builder.OpenElement(26, "section");
        __builder.AddAttribute(27, "id", "model-likelihoods");
        __builder.AddMarkupContent(28, "<h3>Likelihoods</h3>");

        foreach (var likelihood in Model.Likelihoods)
        {
            __builder.OpenElement(29, "section");
            __builder.AddAttribute(30, "id", "model-likelihood-" + likelihood.Name);

            __builder.OpenElement(31, "table");

            __builder.OpenElement(32, "caption");
            // Added as a string, so the caption is HTML-encoded, unlike the Markdown-rendered
            // cells.
            __builder.AddContent(33, likelihood.Name);
            __builder.CloseElement();

            __builder.AddMarkupContent(34, "\r\n                ");
            __builder.AddMarkupContent(35, "<thead><tr><th scope=\"col\">Label</th>\r\n                        <th scope=\"col\">Probability</th></tr></thead>");

            foreach (var category in likelihood.Categories)
            {
                __builder.OpenElement(36, "tr");
                __builder.OpenElement(37, "th");
                __builder.AddAttribute(38, "scope", "row");
                __builder.AddContent(39, category.Label);
                __builder.CloseElement();

                __builder.AddMarkupContent(40, "\r\n                        ");
                __builder.OpenElement(41, "td");
                // The probability is concatenated between dollar signs and rendered as math in the
                // second column.
                __builder.AddContent(42, (MarkupString)Markdown.ToHtml("$" + category.Probability + "$", MarkdownPipeline));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
