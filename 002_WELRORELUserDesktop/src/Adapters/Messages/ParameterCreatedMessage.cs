
/*
 * Immutable record carrying one ModelParameter as its created value.
 */
namespace WELROREL.User.Desktop.Adapters.Messages;

public record ParameterCreatedMessage(ModelParameter CreatedParameter);
