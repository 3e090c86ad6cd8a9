/*
 * Shows a native SDL message box by loading the platform's SDL2 library at run time and calling
 * SDL_ShowSimpleMessageBox through a function pointer, or writes to the console when the library
 * or export cannot be found. Title and message are copied to unmanaged UTF-8 memory for the call
 * and freed afterwards.
 */
using System.Runtime.InteropServices;

namespace KingsValley.Engine.Platform;

/// <summary>SDL's own message box, through the SDL library that MonoGame ships beside the game.</summary>
public static unsafe class SdlMessageBox
{
    private const uint Error = 0x10, Information = 0x40;

    public static void Show(string title, string message, bool error)
    {
        string library = OperatingSystem.IsWindows() ? "SDL2.dll" : OperatingSystem.IsMacOS() ? "libSDL2-2.0.0.dylib" : "libSDL2-2.0.so.0";
        if (!NativeLibrary.TryLoad(library, typeof(SdlMessageBox).Assembly, null, out nint handle) ||
            !NativeLibrary.TryGetExport(handle, "SDL_ShowSimpleMessageBox", out nint show))
        {
            Console.WriteLine($"[SdlMessageBox] {title}: {message}");
            return;
        }
        // Freed in the finally block even when the call throws; the last argument 0 means no
        // parent window.
        nint utf8Title = Marshal.StringToCoTaskMemUTF8(title), utf8Message = Marshal.StringToCoTaskMemUTF8(message);
        try
        {
            ((delegate* unmanaged<uint, nint, nint, nint, int>)show)(error ? Error : Information, utf8Title, utf8Message, 0);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8Title);
            Marshal.FreeCoTaskMem(utf8Message);
        }
    }
}
