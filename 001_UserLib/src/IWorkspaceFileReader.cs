/*
 * Declares a line reader that also tracks the current line number.
 */
namespace UserLib
{
    public interface IWorkspaceFileReader
    {
        int LineNumber { get; set; }
        string ReadLine();
    }
}
