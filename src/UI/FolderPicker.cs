using System;

namespace SolvaTro.UI
{
    /// <summary>
    /// The system folder dialog (Windows Forms), owned by the launcher window.
    /// </summary>
    public static class FolderPicker
    {
        /// <summary>The chosen folder, or null when the user cancelled.</summary>
        public static string? Pick(IntPtr ownerHandle, string title, string? initialFolder)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = title;
                dialog.ShowNewFolderButton = true;
                dialog.SelectedPath = initialFolder ?? "";
                System.Windows.Forms.DialogResult result = ownerHandle != IntPtr.Zero
                    ? dialog.ShowDialog(new Owner(ownerHandle))
                    : dialog.ShowDialog();
                return result == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>Wraps the WPF window handle so the dialog stays modal to it.</summary>
        private sealed class Owner : System.Windows.Forms.IWin32Window
        {
            public Owner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
