/*
 * Shows a view model's view in a modal RadWindow sized by ScreenSizeProvider. The view type is
 * found by naming convention, and an optional callback initializes the view model. A second
 * callback runs only when the dialog returns true, and the view model is disposed once the dialog
 * closes.
 */
using TorbeTix.Failover.WPF.Common;
using System.Windows;
using Telerik.Windows.Controls;
using TELTATRA.PresentationCore.Resources;

namespace TorbeTix.Failover.WPF.Helpers;

public class ViewModelDialog
{
    public void ShowDialog<T>(string title, Action<T>? initializeViewModel = null, Action<T>? handleResult = null)
        where T : BaseViewModel
    {
        // With no view type matching the convention, nothing is shown and neither callback runs.
        var view = GetView<T>();
        if (view == null)
        {
            return;
        }

        var viewModel = InitializeViewModel(view, initializeViewModel);
        var dialog = GetDialog();
        dialog.Header = title;
        dialog.Content = new DialogContainer(view);
        var r = dialog.ShowDialog();
        if (r.HasValue && r.Value)
        {
            handleResult?.Invoke(viewModel);
        }
        (view?.DataContext as BaseViewModel)?.Dispose();
    }

    private RadWindow GetDialog()
    {
        var screenSizeProvider = new ScreenSizeProvider();
        var size = screenSizeProvider.GetPreferredSize();
        return new RadWindow
        {
            CanClose = true,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            IsRestricted = true,
            CanMove = true,
            WindowState = WindowState.Normal,
            ResizeMode = ResizeMode.CanResize,
            ModalBackground = Win911ThemeManager.MarkerColor,
            HideMinimizeButton = true,
            HideMaximizeButton = true,
            Height = size.Height,
            Width = size.Width,
            IsTopmost = true
        };
    }

    private T InitializeViewModel<T>(FrameworkElement view, Action<T>? initializeViewModel) where T : BaseViewModel
    {
        if (view.DataContext is not T viewModel)
        {
            // Needs a public parameterless constructor on T; an existing DataContext of type T,
            // such as one the view sets itself, is kept.
            viewModel = Activator.CreateInstance<T>();
            view.DataContext = viewModel;
        }

        if (initializeViewModel != null)
        {
            initializeViewModel(viewModel);
        }

        return viewModel;
    }

    private FrameworkElement? GetView<T>()
    {
        var viewModelType = typeof(T);
        var assemblyName = viewModelType.Assembly.FullName;
        // TrimEnd strips any trailing run of the characters M, o, d, e, l rather than the literal
        // suffix. For example, "X.ViewModels.SettingsViewModel" becomes
        // "X.Views.SettingsViewModel" and then "X.Views.SettingsView".
        var viewName = viewModelType.FullName?.Replace(".ViewModels.", ".Views.")
          .TrimEnd("Model".ToCharArray());
        // The view must live in the view model's assembly, since that assembly name qualifies the
        // type name.
        var viewType = Type.GetType(string.Format(
          System.Globalization.CultureInfo.InvariantCulture, "{0}, {1}", viewName, assemblyName));
        if (viewType == null)
        {
            return null;
        }

        return Activator.CreateInstance(viewType) as FrameworkElement;
    }
}
