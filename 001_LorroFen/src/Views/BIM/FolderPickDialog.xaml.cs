/*
 * Collects a folder path and a recurse-into-subfolders flag in one window. The constructor fills
 * the text box and checkbox from its arguments. Browse_Click can replace the path through a
 * file-open dialog. Ok_Click closes with a true result only when the trimmed path names an
 * existing folder, and otherwise shows the error banner, which any edit of the path hides again.
 * Callers read SelectedFolder and IncludeSubfolders after ShowDialog returns.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LorroFen.Themes;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;

namespace LorroFen.Views.BIM
{
    /// <summary>
    /// Выбор папки и признака рекурсивного обхода — одним окном вместо трёх
    /// последовательных диалогов. Проводник идёт от Microsoft.Win32.OpenFileDialog.
    /// </summary>
    public partial class FolderPickDialog : Window
    {
        public FolderPickDialog(string title, string initialFolder = "", bool includeSubfolders = false)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();

            if (!string.IsNullOrEmpty(title))
                HeadingText.Text = title;

            FolderTextBox.Text = initialFolder ?? string.Empty;
            RecursiveCheckBox.IsChecked = includeSubfolders;

            // The caret goes to the end, so typing continues the given path rather than inserting
            // before it.
            FolderTextBox.CaretIndex = FolderTextBox.Text.Length;
            FolderTextBox.Focus();
        }

        /// <summary>
        /// Trimmed on every read, so the OK check and the caller see the path without surrounding
        /// spaces.
        /// </summary>
        public string SelectedFolder => FolderTextBox.Text.Trim();

        public bool IncludeSubfolders => RecursiveCheckBox.IsChecked == true;

        void Browse_Click(object sender, RoutedEventArgs e)
        {
            // Starts browsing in the typed folder when it exists, otherwise in the user's Personal
            // folder.
            var initial = Directory.Exists(SelectedFolder)
                ? SelectedFolder
                : System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            var dialog = new OpenFileDialog
            {
                Title = "Выберите папку",
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false,
                FileName = "Выбрать эту папку",
                InitialDirectory = initial
            };

            // Проводник умеет выбирать только файл, поэтому просим имя-заглушку и берём папку от него.
            if (dialog.ShowDialog() == true)
            {
                // The dialog returns the placeholder file name inside the chosen folder, so its
                // directory part is the folder itself; e.g. C:\Work\Выбрать эту папку gives
                // C:\Work.
                var folder = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrEmpty(folder))
                    FolderTextBox.Text = folder;
            }
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A blank path or one that doesn't exist keeps the window open, so DialogResult is
            // true only for an existing folder.
            if (string.IsNullOrWhiteSpace(SelectedFolder) || !Directory.Exists(SelectedFolder))
            {
                ErrorBanner.Visibility = Visibility.Visible;
                return;
            }

            DialogResult = true;
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        void FolderTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit clears the error left by a failed OK, so the banner reflects only the
            // latest attempt.
            if (ErrorBanner != null)
                ErrorBanner.Visibility = Visibility.Collapsed;
        }
    }
}
