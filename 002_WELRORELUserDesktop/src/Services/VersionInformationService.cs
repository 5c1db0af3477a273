/*
 * Returns the executing assembly's version number as a string.
 */
using System.Reflection;

namespace WELROREL.User.Desktop.Services;

public class VersionInformationService
{
    public string ApplicationVersion => Assembly.GetExecutingAssembly().GetName().Version!.ToString();
}
