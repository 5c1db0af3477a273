/*
 * Settings for a counts data source that fill DataPreview from a counts file, keeping at most the
 * first 100 label and count rows while still reading the file to its end.
 */
using WELROREL.User.Desktop.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Adapters;

public partial class CountsDataSourceSettings : DataSourceSettingsBase
{
    public CountsDataSourceSettings() : base(DataSourceType.Counts)
    {
        // Lets WPF bindings read DataPreview while LoadDataSourceAsync changes it from other
        // threads, as long as those changes hold dataPreviewLock.
        BindingOperations.EnableCollectionSynchronization(DataPreview, dataPreviewLock);
    }

    #region Observable Properties

    [ObservableProperty]
    public override partial ObservableCollection<object> DataPreview { get; protected set; } = [];

    #endregion

    private readonly object dataPreviewLock = new();

    public override async Task LoadDataSourceAsync(FileStream file, CancellationToken cancellationToken = default)
    {
        lock (dataPreviewLock) DataPreview.Clear();

        using var reader = new CountsFileReader(file);

        try
        {
            // ReadAsync yields null at the end of the file; rows past the first 100 are still
            // read, so a bad line anywhere fails the load.
            for (var counts = await reader.ReadAsync(cancellationToken); counts.HasValue; counts = await reader.ReadAsync(cancellationToken))
            {
                if (DataPreview.Count < 100) lock (dataPreviewLock) DataPreview.Add(new CountsRow(counts.Value.Label, counts.Value.Counts));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reports the file name and the reader's current line number; a cancellation stays
            // one.
            throw new ValidationException("CountsFileInvalid", ex, file.Name, reader.LineNumber);
        }
    }

    public override void Validate()
    {
    }

    private record CountsRow(string Label, uint Counts);
}
