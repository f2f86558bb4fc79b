using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AegisSecurityUI
{
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog()
        {
            InitializeComponent();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is still held, so the drag only starts while
            // it is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true makes the ShowDialog call in Show return true.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Fills in a new dialog, shows it modally over owner, and returns true only when Confirm
        /// was clicked.
        /// </summary>
        public static bool Show(
            Window owner,
            string headline,
            string message,
            string confirmText = "Confirm",
            string footnote = null,
            bool danger = false,
            bool showCancel = true)
        {
            // Owner is set before ShowDialog so the dialog stays above the owner window.
            var dialog = new ConfirmDialog { Owner = owner };
            dialog.DialogHeadlineText.Text = headline;
            dialog.DialogMessageText.Text = message;
            dialog.ConfirmButton.Content = confirmText;
            // Collapsed rather than Hidden, so with showCancel false the Cancel button takes no
            // layout space.
            dialog.CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;

            // Both null and "" collapse the footnote.
            if (string.IsNullOrEmpty(footnote))
            {
                dialog.DialogFootnoteText.Visibility = Visibility.Collapsed;
            }
            else
            {
                dialog.DialogFootnoteText.Text = footnote;
            }

            if (danger)
            {
                // Red tint, applied at runtime so the XAML stays neutral.
                dialog.IconBadge.Background = new SolidColorBrush(Color.FromRgb(45, 15, 24));
                dialog.DialogIconControl.Foreground = new SolidColorBrush(Color.FromRgb(255, 93, 117));
            }

            // ShowDialog returns a nullable bool, so a null result also counts as false.
            return dialog.ShowDialog() == true;
        }
    }
}
