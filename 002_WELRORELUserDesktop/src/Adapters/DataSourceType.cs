/*
 * Lists the two kinds of data source: Counts and CSV.
 */
namespace WELROREL.User.Desktop.Adapters;

public enum DataSourceType
{
    Counts,
    CSV
}
