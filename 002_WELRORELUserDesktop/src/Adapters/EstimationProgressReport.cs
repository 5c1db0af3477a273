/*
 * Immutable progress snapshot: whether progress is determinate, plus Current out of Maximum.
 */
namespace WELROREL.User.Desktop.Adapters;

public record struct EstimationProgressReport(bool IsDeterminate, double Current, double Maximum);
