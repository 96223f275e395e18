// Stand-in for WinForms' MessageBox (WinForms doesn't exist on Linux): shows the text in an SDL2 message box.
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    public static class MessageBox
    {
        [DllImport("libSDL2-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_ShowSimpleMessageBox(uint flags, byte[] title, byte[] message, IntPtr window);

        public static void Show(string text)
        {
            SDL_ShowSimpleMessageBox(0, Text.Encoding.UTF8.GetBytes("\0"), Text.Encoding.UTF8.GetBytes(text + "\0"), IntPtr.Zero);
        }
    }
}
