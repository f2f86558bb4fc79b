using System;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace AegisSecurityUI
{
    /// <summary>
    /// Lets the user pick a folder, in its plainest working form: the Windows Forms folder browser,
    /// owned by the WPF window. Returns null when cancelled.
    /// </summary>
    internal static class ModernFolderPicker
    {
        internal static string Show(Window owner, string title)
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog { Description = title })
            {
                return dialog.ShowDialog(new OwnerHandle(new WindowInteropHelper(owner).Handle)) == Forms.DialogResult.OK
                    ? dialog.SelectedPath
                    : null;
            }
        }

        private sealed class OwnerHandle : Forms.IWin32Window
        {
            public OwnerHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }
}
