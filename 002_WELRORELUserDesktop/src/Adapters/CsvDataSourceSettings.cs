using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using WELROREL.User.Desktop.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class CsvDataSourceSettings : DataSourceSettingsBase
{
    /// <summary>
    /// Sentinel choice with index -1. FilterCountsColumns skips negative indexes, so it survives
    /// every load, and CountsColumnIndex maps -1 back to this same instance.
    /// </summary>
    private static readonly CsvColumn EmptyCountsColumn = new CsvColumn("(none)", -1);

    /// <summary>
    /// Lets one load at a time enumerate and publish its preview. A newer load waits here until the
    /// older one's finally block releases it.
    /// </summary>
    private readonly SemaphoreSlim loadSemaphore = new(1, 1);
    /// <summary>
    /// Serialises the cancel, dispose and replace steps on loadingTokenSource when loads start from
    /// more than one thread.
    /// </summary>
    private readonly object loadingTokenSourceLock = new();
    /// <summary>
    /// One collection per load, shared by reference with every CsvRow that load yields. Descriptors
    /// appended later by FillHeadersTo therefore also show up on rows already made.
    /// </summary>
    private PropertyDescriptorCollection? columnHeaders;
    /// <summary>
    /// Kept so that toggling HasHeaders or HasQuotes can rewind and reload the same file. Disposed
    /// together with this object.
    /// </summary>
    private FileStream? fileStream;
    private CancellationTokenSource? loadingTokenSource;

    public CsvDataSourceSettings()
        : base(DataSourceType.CSV)
    {
    }

    [SuppressMessage("ReSharper", "EntityNameCapturedOnly.Global")]
    public record CsvColumn(string Name, int Index);

    [ObservableProperty]
    public override partial ObservableCollection<object> DataPreview { get; protected set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<CsvColumn> LabelsColumns { get; private set; } = new();

    [ObservableProperty]
    public partial CsvColumn? LabelsColumn { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<CsvColumn> CountsColumns { get; private set; } = new();

    [ObservableProperty]
    public partial CsvColumn? CountsColumn { get; set; }

    [ObservableProperty]
    public partial bool HasHeaders { get; set; }

    [ObservableProperty]
    public partial bool HasQuotes { get; set; }

    /// <summary>
    /// The getter falls back to 0 when nothing is selected. The setter only acts while the list is
    /// empty: it seeds a placeholder column and selects it, so 2 gives "(Column 3)". Once a load
    /// has filled the list, writes are ignored.
    /// </summary>
    public int LabelsColumnIndex
    {
        get => LabelsColumn?.Index ?? 0;
        set
        {
            if (LabelsColumns.Count == 0)
                {
                CsvColumn column = new(GetColumnNameForIndex(value), value);
                LabelsColumns.Add(column);
                LabelsColumn = column;
            }
        }
    }

    /// <summary>
    /// Same seeding rule as LabelsColumnIndex, except that -1 selects the shared "(none)" sentinel.
    /// The getter reports 0 when unset, but a load restores an unset counts choice to -1.
    /// </summary>
    public int CountsColumnIndex
    {
        get => CountsColumn?.Index ?? 0;
        set
        {
            if (CountsColumns.Count == 0)
                {
                CsvColumn column = value == -1 ? EmptyCountsColumn : new CsvColumn(GetColumnNameForIndex(value), value);
                CountsColumns.Add(column);
                CountsColumn = column;
            }
        }
    }

    public override async Task LoadDataSourceAsync(FileStream file, CancellationToken cancellationToken = default)
    {
        this.fileStream = file;
        // The token is replaced before waiting on the semaphore. The load still holding the
        // semaphore then sees its token cancelled while this one queues.
        CancellationToken combinedCancellation = RegenerateAndCombineLoadToken(cancellationToken);
        // The rows are gathered into a local collection and swapped in whole, so bound views never
        // see a half-filled preview.
        ObservableCollection<object> dataPreview = new();

        try
        {
            // Awaited, not blocked on: the earlier load ends only when its continuation runs on
            // this (UI) thread.
            await loadSemaphore.WaitAsync();
            await foreach (object row in LoadDataAsync(file, combinedCancellation))
                {
                dataPreview.Add(row);
            }
        }
        finally
        {
            // Runs on success, cancellation or validation failure alike. The preview therefore
            // shows whatever rows were read before the stop.
            DataPreview = dataPreview;
            loadSemaphore.Release();
        }
    }

    public override void Validate()
    {
        // Only the labels choice is required; a null or "(none)" counts column passes.
        if (LabelsColumn == null)
            {
            throw new ValidationException("CsvMissingLabelsColumn");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            {
            // Disposes the stream the caller handed to LoadDataSourceAsync, so the file closes
            // with these settings.
            fileStream?.Dispose();
            fileStream = null;
            loadingTokenSource?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Yields up to 100 preview rows but keeps reading to the end, so every row can narrow the
    /// counts candidates. Only after the whole file is read are the new column lists published and
    /// the previous selections restored by index.
    /// </summary>
    private async IAsyncEnumerable<object> LoadDataAsync(
        FileStream fileStream,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ObservableCollection<CsvColumn> labelsColumns = new();
        ObservableCollection<CsvColumn> countsColumns = new();
        int rowCount = 0;
        columnHeaders = new PropertyDescriptorCollection(Array.Empty<PropertyDescriptor>());
        // Add the empty counts column, exceptionally, here, because filter later removes all (text-only) fields.
        countsColumns.Add(EmptyCountsColumn);

        CsvFileReader reader = new(fileStream, HasQuotes);

        try
            {
            // Load the first line, which might be headers.
            string[]? maybeHeaders = await TryReadAsync(reader, fileStream.Name, cancellationToken);

            // Returning here skips the publishing step at the end. An empty file therefore leaves
            // the column lists and selections from any earlier load in place.
            if (maybeHeaders == null)
                {
                yield break; // Empty file.
            }

            if (HasHeaders)
                {
                // Each header name becomes both a labels and a counts candidate at its position.
                // The header row itself is never checked for numbers, because the loop below
                // starts at the next line.
                AddHeadersFrom(maybeHeaders, labelsColumns, countsColumns);

                // Load the second line to use for filtering.
                // Since we've already read the first line, it's the second CSV line.
                maybeHeaders = await TryReadAsync(reader, fileStream.Name, cancellationToken);
            }

            // Starts from the line already in hand: the first line without headers, the second
            // with them.
            for (
                string[]? maybeDataPoints = maybeHeaders; 
                maybeDataPoints != null; 
                maybeDataPoints = await TryReadAsync(reader, fileStream.Name, cancellationToken))
                {
                // Only the first 100 rows are previewed and can widen the column set. A later row
                // wider than all of them adds no columns, but it still filters the counts
                // candidates.
                if (rowCount < 100)
                    {
                    FillHeadersTo(maybeDataPoints.Length, labelsColumns, countsColumns);

                    yield return new CsvRow(columnHeaders, maybeDataPoints);
                    rowCount++;
                }

                // For example, a row of "x", "7" removes column 0 from the counts candidates and
                // keeps column 1.
                FilterCountsColumns(maybeDataPoints, countsColumns);
            }
        }
        finally
        {
            reader.Dispose();
        }

        // The selections are captured before the lists are replaced, then matched by index in the
        // new lists. Labels default to index 0 and counts to -1 ("(none)"). If the old counts
        // index was filtered out, for example index 3 holding "abc", CountsColumn becomes null.
        CsvColumn? currentLabelsColumn = LabelsColumn;
        CsvColumn? currentCountsColumn = CountsColumn;

        LabelsColumns = labelsColumns;
        CountsColumns = countsColumns;

        LabelsColumn = LabelsColumns.FirstOrDefault(c => c.Index == (currentLabelsColumn?.Index ?? 0));
        CountsColumn = CountsColumns.FirstOrDefault(c => c.Index == (currentCountsColumn?.Index ?? -1));
    }

    private static string GetColumnNameForIndex(int index)
        => $"(Column {index + 1})";

    /// <summary>
    /// Returns null at the end of input, which ends both of the caller's read steps.
    /// </summary>
    private static async Task<string[]?> TryReadAsync(
        CsvFileReader reader,
        string name,
        CancellationToken cancellationToken)
    {
        try
            {
            return await reader.ReadAsync(cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
            {
            // Any reader failure but a cancellation becomes a validation error carrying the file
            // name and the reader's line number.
            throw new ValidationException(
                "CsvFileInvalid",
                e,
                name,
                reader.LineNumber);
        }
    }

    /// <summary>
    /// A column stays only if, in every row checked so far, it exists and its trimmed text parses
    /// as an unsigned integer. " 12 " keeps it; "-3", "1.5", an empty string or a missing cell
    /// removes it. Removals are collected first because removing inside the foreach would throw.
    /// </summary>
    private static void FilterCountsColumns(string[] values, ObservableCollection<CsvColumn> countsColumns)
    {
        List<CsvColumn> columnsToDelete = new();

        foreach (CsvColumn column in countsColumns)
            {
            if (column.Index < 0)
                {
                continue;
            }

            if ((column.Index >= values.Length) || !uint.TryParse(values[column.Index].Trim(), out _))
                {
                columnsToDelete.Add(column);
            }
        }

        foreach (CsvColumn column in columnsToDelete)
            {
            countsColumns.Remove(column);
        }
    }

    private CancellationToken RegenerateAndCombineLoadToken(
        CancellationToken externalCancellation)
    {
        lock (loadingTokenSourceLock)
            {
            // The previous load's source is cancelled before it is disposed, so that load observes
            // the cancellation. It is linked to the caller's token, so either side stops this
            // load.
            loadingTokenSource?.Cancel();
            loadingTokenSource?.Dispose();
            // One source, linked to the caller's token: the next load cancels and disposes it.
            loadingTokenSource = CancellationTokenSource.CreateLinkedTokenSource(externalCancellation);

            return loadingTokenSource.Token;
        }
    }

    private void AddHeadersFrom(
        string[] values,
        params ObservableCollection<CsvColumn>[] columnsSets)
    {
        int i = 0;

        foreach (string value in values)
            {
            // columnHeaders is empty when this runs, so its Count equals i. The "_" prefix is
            // applied only to descriptor names, not to the CsvColumn names.
            columnHeaders!.Add(new ColumnDescriptor("_" + value, columnHeaders.Count));

            foreach (ObservableCollection<CsvColumn> columnsSet in columnsSets)
                {
                columnsSet.Add(new CsvColumn(value, i));
            }

            i++;
        }
    }

    private void FillHeadersTo(
        int count,
        params ObservableCollection<CsvColumn>[] columnsSets)
    {
        // Adds generated columns from the current width up to this row's width. With two headers
        // and a four-value row, this adds "(Column 3)" at 2 and "(Column 4)" at 3. Without
        // headers, the first row creates every column.
        for (int i = columnHeaders!.Count; i < count; i++)
            {
            string name = GetColumnNameForIndex(i);

            columnHeaders.Add(new ColumnDescriptor("_" + name, i));

            foreach (ObservableCollection<CsvColumn> columnsSet in columnsSets)
                {
                columnsSet.Add(new CsvColumn(name, i));
            }
        }
    }

    partial void OnHasHeadersChanged(bool value)
    {
        // Rewinds the shared stream and starts a fresh load. Its new token cancels any load still
        // reading.
        if (this.fileStream != null)
            {
            this.fileStream.Seek(0, SeekOrigin.Begin);
            this.LoadDataSourceAsync(this.fileStream);
        }
    }

    partial void OnHasQuotesChanged(bool value)
    {
        if (this.fileStream != null)
            {
            this.fileStream.Seek(0, SeekOrigin.Begin);
            this.LoadDataSourceAsync(this.fileStream);
        }
    }

    /// <summary>
    /// Exposes one row's values to data binding as properties. The property set is the shared
    /// descriptor collection, one read-only string per column.
    /// </summary>
    private class CsvRow : ICustomTypeDescriptor
    {
        private readonly PropertyDescriptorCollection columns;
        private readonly string[] values;

        public CsvRow(PropertyDescriptorCollection columns, string[] values)
        {
            this.columns = columns;
            this.values = values;
        }

        public string[] Values => values;

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return AttributeCollection.Empty;
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            return nameof(CsvRow);
        }

        string? ICustomTypeDescriptor.GetComponentName()
        {
            return null;
        }

        TypeConverter? ICustomTypeDescriptor.GetConverter()
        {
            return null;
        }

        EventDescriptor? ICustomTypeDescriptor.GetDefaultEvent()
        {
            return null;
        }

        PropertyDescriptor? ICustomTypeDescriptor.GetDefaultProperty()
        {
            return null;
        }

        object? ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return null;
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return EventDescriptorCollection.Empty;
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[]? attributes)
        {
            return EventDescriptorCollection.Empty;
        }

        /// <summary>
        /// The shared collection is returned as is, so the width of a row grows with FillHeadersTo.
        /// </summary>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return columns;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[]? attributes)
        {
            return PropertyDescriptorCollection.Empty;
        }

        object? ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor? pd)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// A read-only string property bound to a fixed column position, reading that position from
    /// CsvRow.Values.
    /// </summary>
    private class ColumnDescriptor : PropertyDescriptor
    {
        private readonly int columnIndex;

        public ColumnDescriptor(string name, int index)
            : base(name, null)
        {
            columnIndex = index;
        }

        public override Type ComponentType => typeof(CsvRow);

        public override bool IsReadOnly => true;

        public override Type PropertyType => typeof(string);

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override object? GetValue(object? component)
        {
            // A row shorter than the widest one has no value in its missing columns.
            return ((CsvRow)component!).Values.ElementAtOrDefault(columnIndex);
        }

        public override void ResetValue(object component)
        {
            throw new NotImplementedException();
        }

        public override void SetValue(object? component, object? value)
        {
            throw new NotImplementedException();
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
