// Stand-in for VIBlend.WinForms' MessageBoxEx (not served here): shows a plain WinForms
// MessageBox with the same arguments.
using System.Windows.Forms;

namespace VIBlend.WinForms.Utilities
{
    public static class MessageBoxEx
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return owner == null
                ? MessageBox.Show(text, caption, buttons, icon)
                : MessageBox.Show(owner, text, caption, buttons, icon);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
