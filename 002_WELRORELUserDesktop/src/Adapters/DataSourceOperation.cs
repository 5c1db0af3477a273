using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters
{
    /// <summary>
    /// Provides an <see cref="OperationBase{TOperation}"/> implementation for editing the settings for a <see cref="WorkspaceDataSource"/>
    /// </summary>
    public partial class DataSourceOperation : OperationBase<DataSourceOperation>
    {
        /// <summary>
        /// Caller-supplied steps. The base class receives the static wrappers below, which run the
        /// settings' own checks and disposal around these.
        /// </summary>
        private readonly Action<DataSourceOperation> validate;
        private readonly Action<DataSourceOperation> accept;
        private readonly Action<DataSourceOperation> reject;

        [ObservableProperty]
        private string filename = string.Empty;
        [ObservableProperty]
        private bool isAutoImport;
        [ObservableProperty]
        public partial DataSourceSettingsBase? Settings { get; private set; }
        [ObservableProperty]
        public partial bool IsAdding { get; private set; }
        [ObservableProperty]
        private bool shouldImportOnAdd;
        [ObservableProperty]
        public partial bool FilenameNeedsValidation { get; private set; }

        /// <summary>
        /// You must set this to the same command as the document's <see cref="WorkspaceDataSources.ImportSelectedDataSourceCommand"/>.
        /// </summary>
        public IAsyncRelayCommand? ImportCommand { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSourceOperation"/> class.
        /// </summary>
        /// <param name="settings">The settings to be edited.</param>
        /// <param name="validate">The validation action.</param>
        /// <param name="accept">The accept action.</param>
        /// <param name="reject">The reject action.</param>
        /// <param name="isAdding">A value indicating whether this is dialog is the add settings op or the edit settings op.</param>
        public DataSourceOperation(DataSourceSettingsBase? settings, Action<DataSourceOperation> validate, Action<DataSourceOperation> accept, Action<DataSourceOperation> reject, bool isAdding)
            : base(ValidateSettings, AcceptSettings, RejectSettings)
        {
            // Starts true so the first validation opens the file, even if Filename was never
            // changed.
            FilenameNeedsValidation = true;
            Settings = settings;
            this.validate = validate;
            this.accept = accept;
            this.reject = reject;
            IsAdding = isAdding;
        }

        [RelayCommand]
        public async Task Open(string? filename)
        {
            // A null or empty argument reuses the current Filename. ValidateSettings relies on
            // this by passing null.
            if (string.IsNullOrEmpty(filename))
            {
                filename = Filename;
            }

            // Always leaves Settings non-null, which the null-forgiving access on the next line
            // depends on.
            UpdateSettingsForFile(filename);

            // Open failures arrive here as ValidationException from OpenRead, so Filename stays
            // unchanged.
            await Settings!.LoadDataSourceAsync(OpenRead(filename));

            // Assigning Filename fires OnFilenameChanged, which sets the flag back to true. The
            // reset below must therefore come after this line.
            Filename = filename;
            FilenameNeedsValidation = false;
        }

        [RelayCommand]
        public Task ImportNow()
        {
            // Runs only when the user opted in and ImportCommand has been assigned. Otherwise it
            // completes at once.
            if (ShouldImportOnAdd && ImportCommand != null)
            {
                return ImportCommand.ExecuteAsync(null);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Bad paths map to DataSourceFilePathError. Access and I/O failures map to
        /// DataSourceFileOpenError and also carry the system message. Missing files and too-long
        /// paths are IOException subtypes, so they fall into the I/O branch.
        /// </summary>
        private static FileStream OpenRead(string filename)
        {
            try
            {
                return File.OpenRead(filename);
            }
            catch (ArgumentException e)
            {
                throw new ValidationException("DataSourceFilePathError", e, filename);
            }
            catch (NotSupportedException e)
            {
                throw new ValidationException("DataSourceFilePathError", e, filename);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ValidationException("DataSourceFileOpenError", e, filename, e.Message);
            }
            catch (IOException e)
            {
                throw new ValidationException("DataSourceFileOpenError", e, filename, e.Message);
            }
        }

        private static async Task ValidateSettings(DataSourceOperation operation)
        {
            // Reopens only when the filename changed since the last successful load.
            if (operation.FilenameNeedsValidation)
            {
                await operation.Open(null);
            }

            operation.Settings?.Validate();
            operation.validate(operation);
        }

        private static void AcceptSettings(DataSourceOperation operation)
        {
            // The caller's callback runs before disposal, so it can still read Settings.
            operation.accept(operation);
            operation.Settings?.Dispose();
        }

        private static void RejectSettings(DataSourceOperation operation)
        {
            // Runs before disposal for the same reason as in AcceptSettings.
            operation.reject(operation);
            operation.Settings?.Dispose();
        }

        private void UpdateSettingsForFile(string filename)
        {
            // ".csv", in any letter case, selects CSV settings. Any other extension, including
            // none, selects counts settings.
            if (Path.GetExtension(filename).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // Existing settings of the matching type are kept, so edits to them survive
                // reopening. Replaced ones are disposed, which closes the file they loaded.
                if (Settings is not CsvDataSourceSettings)
                {
                    Settings?.Dispose();
                    Settings = new CsvDataSourceSettings();
                }
            }
            else
            {
                if (Settings is not CountsDataSourceSettings)
                {
                    Settings?.Dispose();
                    Settings = new CountsDataSourceSettings();
                }
            }
        }

        partial void OnFilenameChanged(string value)
        {
            // Any change, including typing, forces a reopen at the next validation.
            FilenameNeedsValidation = true;
        }
    }
}
