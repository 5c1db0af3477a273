namespace WELROREL.User.Desktop.Adapters.Messages;

/// <summary>
/// Carries the parameter that has just been deleted.
/// </summary>
public record ParameterDeletedMessage(ModelParameter DeletedParameter);
