/*
 * Passes text, caption, buttons and icon straight through to the Windows Forms message box and
 * returns the button the user chose.
 */
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    internal static class StationMessageBox
    {
        internal static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
