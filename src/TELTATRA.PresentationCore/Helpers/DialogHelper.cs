using System.Windows;
using TELTATRA.PresentationCore.Enumerations;

namespace TELTATRA.PresentationCore.Helpers
{
    public static class DialogHelper
    {
        /// <summary>
        /// Shows the message in a modal box with an OK button and waits until it is closed. On the
        /// UI thread the box is owned by the active window, else by the visible main window.
        /// </summary>
        public static void DisplayDialog(string title, string message, DialogStyle style)
        {
            var image = style switch
            {
                DialogStyle.Error => MessageBoxImage.Error,
                DialogStyle.Warning => MessageBoxImage.Warning,
                _ => MessageBoxImage.Information,
            };

            var application = Application.Current;
            var owner = application != null && application.Dispatcher.CheckAccess()
                ? application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? application.MainWindow
                : null;
            if (owner != null && owner.IsVisible)
            {
                MessageBox.Show(owner, message, title, MessageBoxButton.OK, image);
            }
            else
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, image);
            }
        }
    }
}
