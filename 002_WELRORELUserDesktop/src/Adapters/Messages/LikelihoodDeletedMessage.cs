
/*
 * Immutable record carrying one ModelLikelihood as its deleted value.
 */
namespace WELROREL.User.Desktop.Adapters.Messages;

public record LikelihoodDeletedMessage(ModelLikelihood DeletedLikelihood);
