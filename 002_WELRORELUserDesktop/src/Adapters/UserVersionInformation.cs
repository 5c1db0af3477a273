/*
 * Operation that exposes the application version from the version service and hands its validate,
 * accept and reject callbacks to OperationBase.
 */
using System;
using System.Threading.Tasks;
using WELROREL.User.Desktop.Services;

namespace WELROREL.User.Desktop.Adapters;

public class UserVersionInformation(VersionInformationService versionInformation, Func<UserVersionInformation, Task> validate, Action<UserVersionInformation> accept, Action<UserVersionInformation> reject) : OperationBase<UserVersionInformation>(validate, accept, reject)
{
    public string ApplicationVersion => versionInformation.ApplicationVersion;
}
