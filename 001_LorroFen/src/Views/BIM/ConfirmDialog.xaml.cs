/*
 * Modal yes/no confirmation window. Ask builds it with the caller's title, message and button
 * captions. It attaches an owner only when one is given and already loaded. It reduces
 * ShowDialog's nullable result to a bool, so closing the window by any means other than the Yes
 * button counts as No.
 */
using System.Windows;
using LorroFen.Themes;

namespace LorroFen.Views.BIM
{
    public partial class ConfirmDialog : Window
    {
        private ConfirmDialog(string title, string message, string yesText, string noText)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            Title            = title;
            MessageText.Text = message;
            YesButton.Content = yesText;
            NoButton.Content  = noText;
        }

        /// <summary>
        /// Показывает диалог да/нет. Возвращает <c>true</c> при выборе «Да».
        /// <paramref name="owner"/> может быть <c>null</c>.
        /// </summary>
        public static bool Ask(Window? owner, string title, string message,
                               string yesText = "Да", string noText = "Нет")
        {
            var dlg = new ConfirmDialog(title, message, yesText, noText);
            // WPF rejects an Owner that has never been shown, so an owner that is not yet loaded
            // is ignored and the dialog opens unowned instead.
            if (owner is not null && owner.IsLoaded)
                dlg.Owner = owner;
            return dlg.ShowDialog() == true;
        }

        private void Yes_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void No_Click(object sender, RoutedEventArgs e)  => DialogResult = false;
    }
}
