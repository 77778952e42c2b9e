using System.Windows;
using System.Windows.Controls;

namespace TELTATRA.PresentationCore.Resources
{
    /// <summary>
    /// The content of a dialog window: holds the dialog's view.
    /// </summary>
    public class DialogContainer : ContentControl
    {
        public DialogContainer(FrameworkElement view)
        {
            Content = view;
        }
    }
}
