using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters
{
    /// <summary>
    /// Provides a common base class for other <see cref="DataSourceSettingsBase"/> implementations.
    /// </summary>
    /// <seealso cref="CommunityToolkit.Mvvm.ComponentModel.ObservableValidator" />
    /// <seealso cref="CountsDataSourceSettings" />
    /// <seealso cref="CsvDataSourceSettings" />
    public abstract class DataSourceSettingsBase : ObservableValidator, System.IDisposable
    {
        /// <summary>
        /// Set once by Dispose(bool). Repeated Dispose calls leave it true and do nothing further.
        /// </summary>
        private bool disposed;
        private readonly DataSourceType type;

        /// <summary>
        /// Gets or sets the data preview.
        /// </summary>
        /// <value>
        /// The data preview.
        /// </value>
        public abstract ObservableCollection<object> DataPreview { get; protected set; }

        /// <summary>
        /// Fixed by the subclass constructor and never changes afterwards.
        /// </summary>
        public DataSourceType Type => type;

        /// <summary>
        /// Loads the data source asynchronous.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns></returns>
        public abstract Task LoadDataSourceAsync(FileStream file, CancellationToken cancellationToken = default);

        /// <summary>
        /// Validates this instance.
        /// </summary>
        public abstract void Validate();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSourceSettingsBase"/> class.
        /// </summary>
        protected DataSourceSettingsBase(DataSourceType type) => this.type = type;

        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared here, but suppressing it keeps subclasses that add one from
            // finalizing after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The base only records disposal. Overrides add their own cleanup.
            if (!disposed)
            {
                disposed = true;
            }
        }
    }
}
