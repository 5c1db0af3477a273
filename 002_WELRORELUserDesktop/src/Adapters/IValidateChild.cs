namespace WELROREL.User.Desktop.Adapters;

public interface IValidateChild
{
    /// <summary>
    /// Throws a <see cref="ValidationException"/> when the child is not valid.
    /// </summary>
    void Validate(object child);
}
