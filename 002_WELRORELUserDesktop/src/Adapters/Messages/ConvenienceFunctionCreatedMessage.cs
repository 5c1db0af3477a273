
/*
 * Immutable record carrying one ModelConvenienceFunction as its created value.
 */
namespace WELROREL.User.Desktop.Adapters.Messages;

public record ConvenienceFunctionCreatedMessage(ModelConvenienceFunction CreatedConvenienceFunction);
