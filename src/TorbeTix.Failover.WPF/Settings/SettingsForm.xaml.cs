/*
 * Backs the failover settings panel. It binds to a FailoverSettingsViewModel, saves through it and
 * closes its hosting RadWindow. It also keeps a Start with Windows check box in step with a value
 * under the current user's Run registry key. The box is read from the registry once, at
 * construction, and only then are the handlers attached that write each later change back.
 */
using Microsoft.Win32;
using TorbeTix.Failover.WPF.Resources;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using TELTATRA.PresentationCore.Enumerations;
using TELTATRA.PresentationCore.Helpers;

namespace TorbeTix.Failover.WPF.Settings
{
    /// <summary>
    /// Interaction logic for SettingsForm.xaml
    /// </summary>
    public partial class SettingsForm : UserControl
    {
        private readonly FailoverSettingsViewModel _viewModel;

        private const string StartupWindowsRegistry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string RegistryValueName = "WIN-911 Failover Auto Start";

        public SettingsForm(FailoverSettingsViewModel viewModel)
        {
            // Setting DataContext first means the bindings created by InitializeComponent see the
            // view model immediately.
            DataContext = viewModel;
            InitializeComponent();
            _viewModel = viewModel;
            // Must follow InitializeComponent, because it uses the XAML-created
            // StartWithWindowsCheckBox.
            InitializeStartWithWindows();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsBusy stays true for the whole save and is cleared in finally, whether or not
                // the save succeeds.
                this._viewModel.IsBusy = true;
                _viewModel.SaveConfiguration();
                // Closes with true only if SaveConfiguration did not throw. On failure the form stays
                // open and shows the message.
                CloseWindow(true);
            }
            catch (Exception ex)
            {
                DialogHelper.DisplayDialog(FailoverStringResources.Label_Error, ex.Message, DialogStyle.DialogStyleOk);
            }
            finally
            {
                this._viewModel.IsBusy = false;
            }
        }

        private void InitializeStartWithWindows()
        {
            try
            {
                // The key is opened read-only. If it is absent, regKey is null and the resulting
                // exception is reported by the catch below.
                using var regKey = Registry.CurrentUser.OpenSubKey(StartupWindowsRegistry, false);
                // The box is checked only if some value name matches RegistryValueName, ignoring
                // case.
                StartWithWindowsCheckBox.IsChecked = regKey.GetValueNames().Any(n => string.Equals(n, RegistryValueName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                var messageText = FailoverStringResources.Error_FailedToReadAutoStart + "\n\n" + ex.Message;
                MessageBox.Show(Application.Current.MainWindow, messageText, "TorbeTix Failover Utility", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The handlers are attached only after the initial IsChecked is set, so reading the
            // state at load never writes to the registry.
            StartWithWindowsCheckBox.Checked += HandleStartWithWindowsOnChecked;
            StartWithWindowsCheckBox.Unchecked += HandleStartWithWindowsOnChecked;
        }

        private void HandleStartWithWindowsOnChecked(object sender, RoutedEventArgs e)
        {
            // Detaching first stops the revert of IsChecked inside SetStartupWithWindows from
            // re-entering this handler and writing again.
            StartWithWindowsCheckBox.Checked -= HandleStartWithWindowsOnChecked;
            StartWithWindowsCheckBox.Unchecked -= HandleStartWithWindowsOnChecked;
            // A null (indeterminate) IsChecked counts as false and removes the value.
            this.SetStartupWithWindows(StartWithWindowsCheckBox.IsChecked.GetValueOrDefault());
            StartWithWindowsCheckBox.Checked += HandleStartWithWindowsOnChecked;
            StartWithWindowsCheckBox.Unchecked += HandleStartWithWindowsOnChecked;
        }

        public void SetStartupWithWindows(bool isEnabled)
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(StartupWindowsRegistry, writable: true);
                if (isEnabled)
                {
                    // The value runs the executable beside this assembly with the argument
                    // background. For an assembly X.dll the command is START /D "<its folder>"
                    // X.exe background; every ".dll" in the file name is replaced.
                    regKey.SetValue(RegistryValueName, $"cmd /q /c \"START /D \"{System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}\" {System.IO.Path.GetFileName(Assembly.GetExecutingAssembly().Location).Replace(".dll", ".exe")} background\"");
                }
                else
                {
                    // Removing a value that is already absent is not an error.
                    regKey.DeleteValue(RegistryValueName, throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                // Flips the box back so it matches the unchanged registry.
                StartWithWindowsCheckBox.IsChecked = !isEnabled;
                var messageText = FailoverStringResources.Error_FailedSaveAutoStart + "\n\n" + ex.Message;
                MessageBox.Show(Application.Current.MainWindow, messageText, "TorbeTix Failover Utility", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseWindow(bool dialogResult)
        {
            // Assumes the form sits inside a RadWindow, which receives the dialog result.
            var window = RadWindow.GetParentRadWindow(this);
            window.DialogResult = dialogResult;
            window.Close();
        }
    }
}
