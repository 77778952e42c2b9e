using System.Threading;
using System.Windows;
using TorbeTix.Failover.WPF.Resources;
using TELTATRA.PresentationCore.Enumerations;
using TELTATRA.PresentationCore.Helpers;

namespace TorbeTix.Failover.WPF.Extensions;

public static class TupleExtensions
{
    /// <summary>
    /// Validates the license states of both primary and secondary systems and displays a dialog message
    /// if both or one of the systems is not licensed.
    /// </summary>
    /// <param name="tuple">Tuple of license states to validate.</param>
    /// <returns>True if a dialog message was displayed; otherwise false.</returns>
    public static bool TryDisplayDialogIfNotLicensed(this System.Runtime.CompilerServices.ITuple tuple)
    {
        // The dialog must be shown on an STA thread. Other threads re-enter this method through
        // the dispatcher and block until it returns. Without an Application, nothing is shown, yet
        // the caller still gets true.
        static void DisplayDialog(string text)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                DialogHelper.DisplayDialog(string.Empty, text, DialogStyle.Warning);
            else
                Application.Current?.Dispatcher?.Invoke(() => DisplayDialog(text));
        }
        
        // Item 0 is the primary state and item 1 the secondary state. If either item is not a
        // bool, including null, the method returns false without a dialog.
        if (tuple[0] is not bool primaryState || tuple[1] is not bool secondaryState) 
            return false;

        if (primaryState && secondaryState)
            return false;

        if (!primaryState && !secondaryState)
        {
            DisplayDialog("Neither primary nor secondary Dispatcher are licensed for Failover");

            return true;
        }

        if (!primaryState && secondaryState)
        {
            DisplayDialog("Primary Dispatcher is not licensed for Failover");

            return true;
        }

        if (primaryState && !secondaryState)
        {
            DisplayDialog("Secondary Dispatcher is not licensed for Failover");

            return true;
        }

        return false;
    }
}
