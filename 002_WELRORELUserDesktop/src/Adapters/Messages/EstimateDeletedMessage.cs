
/*
 * Immutable record carrying one ModelEstimate as its deleted value.
 */
namespace WELROREL.User.Desktop.Adapters.Messages;

public record EstimateDeletedMessage(ModelEstimate DeletedEstimate);
