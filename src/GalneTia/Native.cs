/*
 * Holds the Win32 WM_CLOSE message number, which asks a window to close.
 */
namespace GalneTia
{
    static class Native
    {
        public const int WM_CLOSE = 0x0010;
    }
}
