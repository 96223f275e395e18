// Stand-in for WinForms' TextDataFormat (WinForms doesn't exist on Linux).
namespace System.Windows.Forms
{
    public enum TextDataFormat
    {
        Text = 0,
        UnicodeText,
        Rtf,
        Html,
        CommaSeparatedValue,
    }
}
