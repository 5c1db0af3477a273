
/*
 * Immutable record carrying one ModelConvenienceFunction as its deleted value.
 */
namespace WELROREL.User.Desktop.Adapters.Messages;

public record ConvenienceFunctionDeletedMessage(ModelConvenienceFunction DeletedConvenienceFunction);
