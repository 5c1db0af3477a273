namespace WELROREL.User.Desktop.Resources;

using WELROREL.User.Desktop.Model.Data;
using Markdig;
using Microsoft.AspNetCore.Components;

/// <summary>
/// Non-interactive, self-contained model reference page rendering a <see cref="ModelSnapshotView"/>.
/// </summary>
public partial class ModelSnapshotReport
{
    /// <summary>
    /// Rendered through ModelSnapshotView under a single Model Details heading.
    /// </summary>
    [Parameter]
    public required DataModel Model { get; set; }

    /// <summary>
    /// Passed unchanged to ModelSnapshotView.
    /// </summary>
    [Parameter]
    public required MarkdownPipeline MarkdownPipeline { get; set; }
}
