
/*
 * Immutable record carrying one ModelEstimate as its created value.
 */
namespace WELROREL.User.Desktop.Adapters.Messages;

public record EstimateCreatedMessage(ModelEstimate CreatedEstimate);
