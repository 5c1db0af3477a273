/*
 * Declares Win32 entry points in user32 and kernel32 through source-generated LibraryImport stubs.
 * It also declares the flag enums they take: window styles, extended styles, the window-long
 * indices, the set-icon message and restart flags.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using static WELROREL.User.Desktop.NativeMethods.GWL;

namespace WELROREL.User.Desktop;

internal static partial class NativeMethods
{
    /// <summary>
    /// The pointer-sized W variants are used, so the same declaration reads full-width window longs
    /// in 64-bit processes.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    internal static partial nint GetWindowLongPtr(nint hWnd, GWL nIndex);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    internal static partial nint SetWindowLongPtr(nint hWnd, GWL nIndex, nint dwNewLong);

    [Flags]
    internal enum WS : uint
    {
        MAXIMIZEBOX = 0x00010000,
        MINIMIZEBOX = 0x00020000
    }

    [Flags]
    internal enum WS_EX : uint
    {
        DLGMODALFRAME = 0x00000001
    }

    [Flags]
    internal enum GWL
    {
        /// <summary>
        /// Window-long indices are negative offsets, not bit flags, and are passed as the nIndex
        /// argument.
        /// </summary>
        EXSTYLE = -20,
        STYLE = -16
    }

    [LibraryImport("user32.dll", EntryPoint = "SendMessageW")]
    internal static partial nint SendMessage(nint hWnd, WM message, nint wParam, nint lParam);

    [Flags]
    internal enum WM : uint
    {
        SETICON = 0x0080
    }

    /// <summary>
    /// UTF-16 marshalling matches the wide-character command-line parameter; the int result is an
    /// HRESULT, so zero means success.
    /// </summary>
    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial int RegisterApplicationRestart(string pwzCommandLine, RESTART dwFlags);

    [Flags]
    internal enum RESTART : uint
    {
        None = 0
    }
}
