/*
 * Lets a crashed session be reopened on restart. In OnStartup the process registers a restart
 * command line that carries this instance's session guid, and a timer writes the application state
 * as YAML to that guid's recovery file through StorageService. When a later process gets that
 * command line, ProcessCommandLine reads the matching file, hands the state to RecoverSession and
 * deletes the file. Any other launch that is first to create the named mutex clears every leftover
 * recovery file. The guid comes from the constructor, so the restart registration, the periodic
 * saves and the file name all share the same session id.
 */
using System;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Data;
using WELROREL.User.Desktop.Helpers;
using WELROREL.User.Desktop.Properties;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Services
{
#pragma warning disable CA1416
    /// <summary>
    /// Service that uses both Native Application Recovery functionality and custom data recovery
    /// to recover from a crash; including reopening the workspace on the last opened file as well as
    /// prompting for unsaved data.
    /// </summary>
    public class RecoveryService : IApplicationLifecycleService, ICommandLineProcessor
    {
        private const string RecoveryModeSwitch = "/recover";
        private readonly Guid recoverySession;
        private readonly UserApplication app;
        private readonly StorageService storage;

        private Mutex processMutex;
        System.Windows.Threading.DispatcherTimer timer;

        public RecoveryService(WELROREL.User.Desktop.Adapters.UserApplication application, StorageService storage)
        {
            this.app = application;
            this.storage = storage;
            this.recoverySession = Guid.NewGuid();
        }

        public void OnStartup()
        {
            // The restart arguments are the switch and the guid in D format, separated by a space,
            // which is exactly the two-argument shape that ProcessCommandLine checks for.
            NativeMethods.RegisterApplicationRestart($"{RecoveryModeSwitch} {recoverySession:D}", NativeMethods.RESTART.None);
            // At ApplicationIdle priority the one-minute ticks are held back until the dispatcher
            // has no higher-priority work, so saves don't interrupt user input.
            this.timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle, App.Current.Dispatcher);
            this.timer.Interval = TimeSpan.FromMinutes(1);
            this.timer.Tick += this.SaveCurrentApplicationState;
            this.timer.Start();
        }

        public bool OnSessionEnding()
        {
            return true;
        }

        public void OnExit()
        {
        }


        public bool ProcessCommandLine(string[] args)
        {
            YamlStream yamlStream;

            // mutexCreated is true only when no other handle to this name exists yet, which marks
            // the first running instance. Keeping the mutex in a field keeps the handle referenced
            // for the life of the service.
            processMutex = new Mutex(false, "WELROREL.User.Desktop.Recovery", out bool mutexCreated);

            // Needs exactly two arguments: the switch, compared after trimming, and a parsable
            // guid. Any other command line skips recovery.
            if (args.Length == 2 && args[0].Trim() == RecoveryModeSwitch
                && Guid.TryParse(args[1].Trim(), out var crashedSession))
            {
                try
                {
                    using (var reader = this.storage.GetRecoveryDataReader(crashedSession))
                    {
                        yamlStream = new YamlStream();
                        yamlStream.Load(reader);

                        // Blocks until RecoverSession finishes, so any exception from it reaches
                        // the catch below.
                        Task.Run(() => this.app.RecoverSession(DataApplicationState.FromYaml(yamlStream.Documents[0].RootNode))).GetAwaiter().GetResult();
                    }
                    
                    // The recovery file is removed only after a successful recovery. If reading or
                    // restoring throws, the file is left and the application shuts down.
                    storage.DisposeRecoverySession(crashedSession);
                }
                catch
                {
                    App.Current.Shutdown();
                }
                // The recovery command line counts as handled whether or not recovery succeeded.
                return true;
            }
            // Recovery launches have already returned, so only ordinary launches reach this point.
            if (mutexCreated)
            {
                // We're the initial process: delete all recovery files
                storage.ClearRecoveryData();
            }
            return false;
        }

        private void SaveCurrentApplicationState(object sender, EventArgs e)
        {
            using (var writer = storage.GetRecoveryDataWriter(recoverySession))
            {
                var state = this.app.ToData();
                var stream = new YamlStream(new YamlDocument(state.ToYaml()));
                stream.Save(writer, false);
                // Commit comes last, so if ToData or Save throws, the writer is disposed
                // uncommitted and the previous snapshot stays as it was.
                writer.Commit();
            }
        }
    }
#pragma warning restore CA1416
}
