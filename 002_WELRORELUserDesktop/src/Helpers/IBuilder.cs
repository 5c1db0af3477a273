/*
 * Declares a builder that makes a TTarget from a single TParameter.
 */
namespace WELROREL.User.Desktop.Helpers;

public interface IBuilder<TTarget, TParameter>
{
    TTarget Build(TParameter parameter);
}
