
/*
 * Immutable record carrying one ModelLikelihood as its created value.
 */
namespace WELROREL.User.Desktop.Adapters.Messages;

public record LikelihoodCreatedMessage(ModelLikelihood CreatedLikelihood);
