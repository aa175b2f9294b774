using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Platform.Diagnostics;

namespace Platform.Utility
{
    /// <summary>
    /// The dialogs the program asks the user through; each runs on the allowed UI dispatcher when
    /// there is one, so callers on other threads may use them.
    /// </summary>
    public static class Pickers
    {
        /// <summary>
        /// The name the folder picker shows in its file box; choosing it picks the folder shown.
        /// </summary>
        private const string FolderSelection = "Folder Selection";

        public static void Message(string title, string text)
        {
            OnUiThread(() => MessageBox.Show(text, title));
        }

        public static bool YesNoPicker(string header, string text, bool isWarning)
        {
            return OnUiThread(() => MessageBox.Show(text, header, MessageBoxButtons.YesNo,
                isWarning ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes);
        }

        /// <summary>
        /// Asks for the folder to download into; null when the user cancels.
        /// </summary>
        public static string GetDownloadFolder()
        {
            return OnUiThread(() =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
                }
            });
        }

        /// <summary>
        /// An open-file dialog that picks files or, through its "Folder Selection" entry, the
        /// folder it shows; starts in initialDirectory and gives null when the user cancels.
        /// </summary>
        public static string[] GetFolderFromOFDPicker(string initialDirectory)
        {
            return OnUiThread(() =>
            {
                using (var dialog = new OpenFileDialog
                       {
                           InitialDirectory = initialDirectory,
                           Multiselect = true,
                           CheckFileExists = false,
                           ValidateNames = false,
                           FileName = FolderSelection
                       })
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return null;
                    }

                    return dialog.FileNames
                        .Select(path => Path.GetFileName(path) == FolderSelection ? Path.GetDirectoryName(path) : path)
                        .ToArray();
                }
            });
        }

        private static T OnUiThread<T>(Func<T> show)
        {
            var dispatcher = Require.AllowedDispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
        }
    }
}
