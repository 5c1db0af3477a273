/*
 * Keeps user settings and the recent-files list. The constructor reads settings.yaml once, falling
 * back to defaults on any failure, and fills the window geometry, dock layout, maximum and the
 * first ten recent paths. Messenger notifications then record each opened file, with a UTC
 * timestamp and its dock layout, in openedFiles. The dock layout is attached to a file when the
 * next file opens or at exit. OnExit reads the file again and merges this session's entries into
 * the stored list, so entries written after startup survive, and then replaces the file
 * atomically.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Adapters.Messages;
using WELROREL.User.Desktop.Data;
using WELROREL.User.Desktop.Properties;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using YamlDotNet.RepresentationModel;


namespace WELROREL.User.Desktop.Services
{
    /// <summary>
    /// Service to handle access to user-configurable application settings; also tracks recent files.
    /// </summary>
    public class SettingsService : IApplicationLifecycleService, IApplicationSettings, IRecipient<OpenedFileMessage>, IRecipient<PropertyChangedMessage<Workspace>>
    {
        private readonly StorageService storage;

        /// <summary>
        /// Set only by the MaxRecentFiles setter. Without it, OnExit keeps whatever maximum is
        /// stored in the file.
        /// </summary>
        private bool maxRecentFilesChanged;

        /// <summary>
        /// Files opened in this session, in order. The last entry is the current file, and its
        /// DockLayout is overwritten by UpdateLastOpenedFile.
        /// </summary>
        private readonly List<DataRecentFileLayout> openedFiles = new List<DataRecentFileLayout>();
        /// <summary>
        /// When false, the next UpdateLastOpenedFile call skips its update and sets this back to
        /// true, so exactly one update is suppressed.
        /// </summary>
        private bool updateLastOpen = true;

        public string LastWindowState { get; set; } = DataWindowState.NormalState;
        /// <summary>
        /// NaN means no stored position. These stay NaN unless the settings contain a window state.
        /// </summary>
        public double LastWindowLeft { get; set; } = double.NaN;
        public double LastWindowTop { get; set; } = double.NaN;
        public double LastWindowWidth { get; set; } = double.NaN;
        public double LastWindowHeight { get; set; } = double.NaN;
        public ObservableCollection<string> RecentFiles { get; } = new ObservableCollection<string>();

        private int maxRecentFiles = DataApplicationSettings.DefaultMaxRecentFiles;

        public SettingsService(StorageService storage, IMessenger messenger)
        {
            this.storage = storage;

            var settings = this.LoadSettings();

            this.maxRecentFiles = settings.MaxRecentFiles;

            if (settings.LastWindowState is not null)
            {
                this.LastWindowState = settings.LastWindowState.WindowState;
                this.LastWindowLeft = settings.LastWindowState.X;
                this.LastWindowTop = settings.LastWindowState.Y;
                this.LastWindowWidth = settings.LastWindowState.Width;
                this.LastWindowHeight = settings.LastWindowState.Height;
            }

            this.LastDockLayout = settings.LastDockLayout;

            // Populate initial recent files
            foreach (var fileLayout in settings.RecentFiles.Take(10))
            {
                // Only the first ten stored entries are listed, the same cap that Receive
                // enforces, whatever MaxRecentFiles says.
                this.RecentFiles.Add(fileLayout.Path);
            }

            messenger.Register<OpenedFileMessage>(this);
            messenger.Register<PropertyChangedMessage<Workspace>>(this);

        }

        public int MaxRecentFiles
        {
            get => this.maxRecentFiles;
            set
            {
                this.maxRecentFiles = value;
                this.maxRecentFilesChanged = true;
            }
        }

        public string LastDockLayout { get; set; }

        public string DefaultDockLayout
        {
            get
            {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                // Reads the embedded resource again on every access. Nothing is cached.
                using (var reader = new StreamReader(Application.GetResourceStream(new Uri("/Resources/DefaultLayout.xml", UriKind.Relative)).Stream))
                {

                    return reader.ReadToEnd();
                }
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            }
        }

        public void OnStartup()
        {
            // No-op: all handling occurs in the constructor for performance reasons
        }

        public bool OnSessionEnding()
        {
            return true;
        }

        public void OnExit()
        {
            // Gives the file opened last in this session the current layout before merging.
            this.UpdateLastOpenedFile(this.LastDockLayout);
            var settings = this.LoadSettings();
            // Example: the file says 20 and the setter was never called, so 20 is kept even if
            // this instance loaded a different value.
            int maxRecentFiles = this.maxRecentFilesChanged ? this.maxRecentFiles : settings.MaxRecentFiles;

            // The with expression copies the record just read, so any stored fields not listed
            // here are written back unchanged.
            settings = settings with
            {
                LastWindowState = new DataWindowState(this.LastWindowState, (int)this.LastWindowLeft, (int)this.LastWindowTop, (int)this.LastWindowWidth, (int)this.LastWindowHeight),
                LastDockLayout = this.LastDockLayout,
                MaxRecentFiles = maxRecentFiles,
                RecentFiles = this.MergeRecentFiles(settings.RecentFiles, maxRecentFiles),
            };


            // The using declaration disposes the writer at the end of the method, after Commit,
            // which is when settings.yaml is replaced.
            using var writer = this.storage.GetApplicationSettingsWriter();
            var stream = new YamlStream(new YamlDocument(settings.ToYaml()));
            stream.Save(writer, false);
            writer.Commit();
        }

        public void Receive(OpenedFileMessage message)
        {
            // The layout being left behind belongs to the previously opened file, the last entry
            // in openedFiles, so it must be stored before this file is added.
            this.UpdateLastOpenedFile(message.PreviousLayout);
            // Try to restore the last dock layout for this document
            var formerLayout = this.LoadSettings().RecentFiles.FirstOrDefault(f => f.Path == message.Path)?.DockLayout;
            if (formerLayout is not null)
            {
                this.LastDockLayout = formerLayout;
            }


            this.RecentFiles.Insert(0, message.Path);

            // Cull any dupes that appear later in the list
            for (int i = 1; i < this.RecentFiles.Count; i++)
            {
                // Example: [A,B,C] and B opens, giving [B,A,B,C]. At i=1, A stays. At i=2, B is
                // removed and i steps back, so C is checked at i=2 and stays, giving [B,A,C].
                // Index 10 is always removed, which caps the list at ten.
                if (i == 10 || this.RecentFiles[i] == message.Path)
                {
                    this.RecentFiles.RemoveAt(i--);
                }
            }

            // Starts with the stored layout, or empty if there is none. The real layout is written
            // later by UpdateLastOpenedFile.
            this.openedFiles.Add(new DataRecentFileLayout(message.Path, DateTime.UtcNow, formerLayout ?? string.Empty));
        }

        public void Receive(PropertyChangedMessage<Workspace> message)
        {
            // The above will fire before we switch to the workspace; if it happens after the file has been closed, then we poked the wrong layout earlier and need to
            // make a correction here.
            if (message.NewValue.Filename is null)
            {
                this.updateLastOpen = false;
            }
        }

        private DataApplicationSettings LoadSettings()
        {
            try
            {
                using var reader = this.storage.GetApplicationSettingsReader();
                var stream = new YamlStream();
                stream.Load(reader);
                // First throws on a file with no documents, and that lands in the catch like any
                // read or parse failure.
                return DataApplicationSettings.FromYaml(stream.Documents.First().RootNode);
            }
            catch
            {
                // Any failure, including a missing file, yields the defaults, and no exception
                // reaches the callers.
                return DataApplicationSettings.Default;
            }
        }

        private void UpdateLastOpenedFile(string layout)
        {
            if (this.openedFiles.Count > 0 && this.updateLastOpen)
            {
                this.openedFiles[^1] = this.openedFiles[^1] with { DockLayout = layout ?? string.Empty };
            }
            this.updateLastOpen = true;
        }

        /// <summary>
        /// Example: stored (A, noon) and session (A, 1pm), (B, 2pm) merge to B, A with A's 1pm
        /// entry, then are cut to max. A session entry replaces a stored one only if it is strictly
        /// newer. With max 0 or less, the result is empty.
        /// </summary>
        private ReadOnlyCollection<DataRecentFileLayout> MergeRecentFiles(ReadOnlyCollection<DataRecentFileLayout> oldRecentFiles, int max)
        {
            var mergedFiles = new List<DataRecentFileLayout>(oldRecentFiles);
            foreach (var newFile in this.openedFiles)
            {
                var oldFile = mergedFiles.FirstOrDefault(f => f.Path == newFile.Path);
                if (oldFile is not null)
                {
                    if (oldFile.Timestamp < newFile.Timestamp)
                    {
                        mergedFiles.Remove(oldFile);
                        mergedFiles.Add(newFile);
                    }
                }
                else
                {
                    mergedFiles.Add(newFile);
                }
            }

            // Sort by timestamp, newest first
            mergedFiles.Sort((lhs, rhs) => -lhs.Timestamp.CompareTo(rhs.Timestamp));

            while (mergedFiles.Count > max)
            {
                mergedFiles.RemoveAt(mergedFiles.Count - 1);
            }

            return new ReadOnlyCollection<DataRecentFileLayout>(mergedFiles);
        }

    }
}
