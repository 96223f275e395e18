// Stand-in for WinForms' Clipboard (WinForms doesn't exist on Linux): sets the text through SDL2.
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    public static class Clipboard
    {
        [DllImport("libSDL2-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_SetClipboardText(byte[] text);

        public static void SetText(string text, TextDataFormat format)
        {
            SDL_SetClipboardText(Text.Encoding.UTF8.GetBytes(text + "\0"));
        }
    }
}
