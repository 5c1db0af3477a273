/*
 * Lets an object report whether it matches a search string.
 */
namespace WELROREL.User.Desktop.Adapters;

public interface ISearchable
{
    bool Match(string search);
}
