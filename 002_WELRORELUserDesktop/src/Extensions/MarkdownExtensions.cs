/*
 * Adds a Markdig extension that rewrites internal link targets while HTML is rendered. A URL of
 * the form kind/name, where kind is parameter, function or likelihood, becomes the anchor
 * #model-kind-name.
 */
using Markdig;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax.Inlines;
using System.Text.RegularExpressions;

namespace WELROREL.User.Desktop.Extensions;

public static partial class MarkdownExtensions
{
    public static MarkdownPipelineBuilder UseAnchorsForInternalLinks(this MarkdownPipelineBuilder self)
    {
        // ReplaceOrAdd keeps a single InternalLinkReplacer even when this is called more than once
        // on a builder.
        self.Extensions.ReplaceOrAdd<InternalLinkReplacer>(new InternalLinkReplacer());
        return self;
    }

    private partial class InternalLinkReplacer : IMarkdownExtension
    {
        public void Setup(MarkdownPipelineBuilder pipeline)
        {
        }

        public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
        {
            if (renderer is HtmlRenderer htmlRenderer)
            {
                htmlRenderer.ObjectWriteBefore += (r, obj) =>
                {
                    if (obj is LinkInline link && link.Url is not null)
                    {
                        // The pattern must match the whole URL. "function/f" becomes
                        // "#model-function-f", while "docs/function/f" is left unchanged.
                        link.Url = InternalLinkRegex().Replace(link.Url,
                            m => "#model-" + m.Groups[1].Value + "-" + m.Groups[2].Value);
                    }
                };
            }
        }

        [GeneratedRegex("^(parameter|function|likelihood)/(.*)$", RegexOptions.Compiled)]
        private static partial Regex InternalLinkRegex();
    }
}
