namespace WELROREL.User.Desktop.Resources;

using System;
using WELROREL.User.Desktop.Model.Data;
using Markdig;
using Microsoft.AspNetCore.Components;

/// <summary>
/// Self-contained HTML page rendering a single completed <see cref="DataEstimate"/>: a TOC, a
/// per-likelihood-category summary, the parameter estimate table, and the observed/expected and
/// residuals plots, passed in pre-rendered as SVG markup.
/// </summary>
public partial class EstimateReport
{
    /// <summary>
    /// Covariance and correlation rows are labelled by index into EstimatedParameters;
    /// CorrelationMatrix is read whenever CovarianceMatrix is non-null.
    /// </summary>
    [Parameter]
    public required DataEstimate Estimate { get; set; }

    /// <summary>Observed-vs-expected plot, as inline SVG markup.</summary>
    [Parameter]
    public required string ObservedExpectedPlotSvg { get; set; }

    /// <summary>Residuals plot, as inline SVG markup.</summary>
    [Parameter]
    public required string ResidualsPlotSvg { get; set; }

    /// <summary>
    /// Used only by ModelSnapshotView in the model details section.
    /// </summary>
    [Parameter]
    public required MarkdownPipeline MarkdownPipeline { get; set; }

    /// <summary>The parameters that were estimated: fixed ones have no row in the matrices.</summary>
    private List<DataParameter> EstimatedParameters =>
        [.. Estimate.ModelSnapshot.Parameters.Where(p => p.Type != Adapters.ParameterType.Fixed)];

    /// <summary>Counts recorded for <paramref name="label"/> in a data source, or zero when absent.</summary>
    private Func<DataSourceSnapshot, int> MatchingCounts(string label) =>
        d => d.Counts.ContainsKey(label) ? (int)d.Counts[label] : 0;
}
