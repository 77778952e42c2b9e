/*
 * Computes a 16:9 window size that fills ScreenSizePercentage of the primary screen along its
 * limiting side. It also reports screens no larger than 1280 by 1024.
 */
using System.Windows;

namespace TorbeTix.Failover.WPF.Helpers;

public class ScreenSizeProvider
{
    private const double DefaultSizePercentage = 0.7;
    public double ScreenSizePercentage { get; set; } = DefaultSizePercentage;

    public Size GetPreferredSize()
    {
        double primaryScreenWidth = SystemParameters.PrimaryScreenWidth;
        double primaryScreenHeight = SystemParameters.PrimaryScreenHeight;

        // At 0.7 on a 1920x1080 screen, height is 756; 1080*16 = 17280 equals 1920*9, so the
        // height-based branch gives 1344x756. On 1280x1024, 16384 > 11520, so width 896 gives
        // height 504.
        double height = Math.Round(primaryScreenHeight * ScreenSizePercentage);
        double width = Math.Round(primaryScreenWidth * ScreenSizePercentage);

        // Screens at least as wide as 16:9 are sized from the height, narrower ones (4:3, 5:4,
        // portrait) from the width, so the 16:9 box stays within the scaled screen.
        return primaryScreenHeight * 16 <= primaryScreenWidth * 9 ? CalculateAspectRatio16_9BasedOnHeight(height) : CalculateAspectRatio16_9BasedOnWidth(width);
    }

    public bool IsSmallScreen()
    {
        double primaryScreenWidth = SystemParameters.PrimaryScreenWidth;
        double primaryScreenHeight = SystemParameters.PrimaryScreenHeight;

        // Both limits must hold; at 1366x768 the width is over the limit, so the screen is not
        // small.
        return primaryScreenHeight <= 1024 && primaryScreenWidth <= 1280;
    }

    private Size CalculateAspectRatio16_9BasedOnHeight(double height)
    {
        double width = Math.Round(height / 9 * 16);
        return new Size(width, height);
    }

    private Size CalculateAspectRatio16_9BasedOnWidth(double width)
    {
        double height = Math.Round(width / 16 * 9);
        return new Size(width, height);
    }
}
