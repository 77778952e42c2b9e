using System.Windows.Media;

namespace TELTATRA.PresentationCore.Resources
{
    public static class Win911ThemeManager
    {
        /// <summary>
        /// The shade laid over a window while a modal dialog is open.
        /// </summary>
        public static Brush MarkerColor { get; } = CreateFrozen(Color.FromArgb(0x80, 0x20, 0x20, 0x20));

        private static Brush CreateFrozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
