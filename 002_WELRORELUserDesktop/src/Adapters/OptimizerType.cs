/*
 * Lists the optimizer choices, of which Fletch is the only one.
 */
namespace WELROREL.User.Desktop.Adapters;

public enum OptimizerType
{
    Fletch
}
