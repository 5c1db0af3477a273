using System;
using System.Threading.Tasks;
using System.Windows;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Helpers;

namespace WELROREL.User.Desktop.Services
{
    /// <summary>
    /// Command line processor that will use the first argument passed as a workspace to open.
    /// </summary>
    public class OpenFileCommandLineProcessor : ICommandLineProcessor
    {
        private WELROREL.User.Desktop.Adapters.UserApplication app;

        public OpenFileCommandLineProcessor(WELROREL.User.Desktop.Adapters.UserApplication application)
        {
            this.app = application;
        }

        public bool ProcessCommandLine(string[] args)
        {
            // The first, if present is a filename to open
            if (args.Length == 1)
            {
                try
                {
                    // Just use the synchronous call here because the task is short-circuiting to the async await in the application; no UI is blocking
                    Task.Run(() => this.app.OpenWorkspace(args[0])).GetAwaiter().GetResult();
                    return true;
                }
                catch
                {
                    ((TaskDialog)App.Current.FindResource("CommandLineOpenFileError")).ShowFormat(null, args);
                    App.Current.Shutdown();
                    return true;
                }
        
            }
            return false;
        }
    }
}
