using System.Windows;

namespace WELROREL.User.Desktop.Helpers.Commands;

/// <summary>
/// The parameter data type for the executed copy, cut or delete command.
/// </summary>
/// <param name="Selection">
/// The selected data.
/// </param>
/// <param name="DataObject">
/// The clipboard data object.
/// </param>
public record ClipboardOperationData(object Selection, DataObject DataObject)
{
}
