// Stands in for Telerik UI for WPF's RadWindow: a WPF window with the RadWindow members the
// failover client sets.
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class RadWindow : Window
    {
        private bool _isClosed;
        private bool _closingByProgram;

        public RadWindow()
        {
            Closed += (_, _) => _isClosed = true;
        }

        /// <summary>
        /// The window's caption.
        /// </summary>
        public object Header
        {
            get => Title;
            set => Title = value?.ToString();
        }

        public bool IsTopmost
        {
            get => Topmost;
            set => Topmost = value;
        }

        /// <summary>
        /// When false, the user cannot close the window; the program still can through Close.
        /// </summary>
        public bool CanClose { get; set; } = true;

        public bool CanMove { get; set; } = true;

        public bool IsRestricted { get; set; }

        public bool HideMinimizeButton { get; set; }

        public bool HideMaximizeButton { get; set; }

        public Brush ModalBackground { get; set; }

        /// <summary>
        /// The RadWindow that hosts the element, or null.
        /// </summary>
        public static RadWindow GetParentRadWindow(DependencyObject element)
        {
            return element == null ? null : GetWindow(element) as RadWindow;
        }

        /// <summary>
        /// Closes the window; closing one that is already closed (as setting DialogResult does)
        /// does nothing.
        /// </summary>
        public new void Close()
        {
            if (!_isClosed)
            {
                _closingByProgram = true;
                base.Close();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!CanClose && !_closingByProgram && DialogResult == null)
            {
                e.Cancel = true;
            }

            _closingByProgram = false;
            base.OnClosing(e);
        }
    }
}
