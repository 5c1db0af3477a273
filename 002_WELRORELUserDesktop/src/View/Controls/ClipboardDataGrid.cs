/*
 * Lets the grid's own copy fill the clipboard, then reads it back and republishes every format in
 * a new data object: HTML has its doubled line breaks collapsed, CSV text becomes a UTF-8 byte
 * stream, and all other formats pass through unchanged.
 */
using System.Text;

namespace WELROREL.User.Desktop.View.Controls;

public class ClipboardDataGrid : DataGrid
{
    /// <summary>
    /// Customize the clipboard for better interoperability.
    /// </summary>
    protected override void OnExecutedCopy(ExecutedRoutedEventArgs args)
    {
        base.OnExecutedCopy(args);

        var clipboardData = Clipboard.GetDataObject();
        if (clipboardData is not null)
        {
            DataObject newData = new();
            foreach (var format in clipboardData.GetFormats())
            {
                if (format == DataFormats.Html)
                {
                    // Replace makes one left-to-right pass, so a run of three CRLFs becomes two,
                    // not one.
                    newData.SetData(format, ((string)clipboardData.GetData(format)!).Replace("\r\n\r\n", "\r\n"));
                }
                else if (format == DataFormats.CommaSeparatedValue)
                {
                    // byte order mark breaks excel during paste
                    var csvText = (string)clipboardData.GetData(format)!;
                    // GetBytes writes no preamble, so the stream carries only the CSV bytes.
                    var contents = new MemoryStream(Encoding.UTF8.GetBytes(csvText));
                    newData.SetData(format, contents);
                }
                else
                {
                    newData.SetData(format, clipboardData.GetData(format));
                }
            }

            Clipboard.SetDataObject(newData);
        }
    }
}
