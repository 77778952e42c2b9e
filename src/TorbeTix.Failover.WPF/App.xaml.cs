using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using TorbeTix.Failover.WPF.Helpers;
using TorbeTix.Failover.WPF.Services;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Security;
using TELTATRA.PresentationCore.Enumerations;
using TELTATRA.PresentationCore.Helpers;

namespace TorbeTix.Failover.WPF;

/// <summary>
/// The start: reads the *.exe.json beside the program, connects to the failover runtime it names
/// and shows the main window. Started with the argument "background" (as the Windows autostart
/// entry does), the window opens minimised.
/// </summary>
public partial class App : Application
{
    private FailoverGrpcClient _grpcClient;
    private HandleSettings _handleSettings;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // Failover:StatusEnabled tells whether the failover status is shown; it is on while
            // this program runs.
            _handleSettings = new HandleSettings();
            if (!_handleSettings.IsStatusEnabled())
            {
                _handleSettings.SetStatusEnabled("true");
            }

            string[] fileName = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe.json", SearchOption.TopDirectoryOnly);
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile(fileName[0], false, true)
                .Build();
            var appSettings = new AppSettings(configuration, null);

            string machineName = appSettings.TryGetValue(FailoverAppSettings.MachineNameKey, FailoverAppSettings.DefaultMachineName);
            int port = appSettings.TryGetValue(FailoverAppSettings.PortKey, FailoverAppSettings.DefaultPort);
            _grpcClient = new FailoverGrpcClient(machineName, port, new CertificateManager(appSettings));

            MainWindow = new MainWindow(_grpcClient);
            if (e.Args.Contains("background", StringComparer.OrdinalIgnoreCase))
            {
                MainWindow.WindowState = WindowState.Minimized;
            }

            MainWindow.Show();
        }
        catch (Exception ex)
        {
            DialogHelper.DisplayDialog(FailoverAppSettings.AppTitle, ex.Message, DialogStyle.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _grpcClient?.Dispose();
        _handleSettings?.SetStatusEnabled("false");
        base.OnExit(e);
    }
}
