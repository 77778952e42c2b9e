using System.Windows;
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.WPF.Extensions;
using TorbeTix.Failover.WPF.Failover;
using TorbeTix.Failover.WPF.Helpers;
using TorbeTix.Failover.WPF.Resources;
using TorbeTix.Failover.WPF.Services;
using TorbeTix.Failover.WPF.Settings;
using Telerik.Windows.Controls;
using SystemStatus = TorbeTix.Failover.WPF.Dto.SystemStatus;

namespace TorbeTix.Failover.WPF;

/// <summary>
/// Shows the primary and the secondary system side by side, fed from the runtime's monitoring
/// stream, and opens the settings form.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    private readonly FailoverGrpcClient _grpcClient;
    private readonly FailoverViewModel _primaryViewModel;
    private readonly FailoverViewModel _secondaryViewModel;
    private readonly CancellationTokenSource _closing = new();

    public MainWindow(FailoverGrpcClient grpcClient)
    {
        InitializeComponent();
        Title = FailoverAppSettings.AppTitle;
        _grpcClient = grpcClient;
        PrimaryView.DataContext = _primaryViewModel = new FailoverViewModel(grpcClient, SystemType.Primary);
        SecondaryView.DataContext = _secondaryViewModel = new FailoverViewModel(grpcClient, SystemType.Secondary);

        Loaded += async (_, _) =>
        {
            // The licence answer can take a while; the stream does not wait for it.
            _ = ShowLicenseStatus();
            await ReadStateStream(_closing.Token);
        };
        Closed += (_, _) => _closing.Cancel();
    }

    private async Task ShowLicenseStatus()
    {
        try
        {
            LicenseStatusDto licenseStatus = await _grpcClient.MonitoringService.GetLicenseStatusAsync();
            (licenseStatus.IsPrimaryLicensed, licenseStatus.IsSecondaryLicensed).TryDisplayDialogIfNotLicensed();
        }
        catch (Exception)
        {
            // The runtime cannot be reached; the views show it as unreachable once the stream fails.
        }
    }

    /// <summary>
    /// Passes every state the runtime streams to both views. While the runtime cannot be reached
    /// both systems show as unreachable and the stream is opened again after a short delay.
    /// </summary>
    private async Task ReadStateStream(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await foreach (FailoverStateDto state in _grpcClient.MonitoringService.GetFailoverStateStream(cancellationToken))
                {
                    _primaryViewModel.IsAutomaticFailoverEnabled = state.IsAutomaticFailoverEnabled;
                    _secondaryViewModel.IsAutomaticFailoverEnabled = state.IsAutomaticFailoverEnabled;
                    _primaryViewModel.HandleStatusUpdate(ToSystemStatus(state.PrimarySystemStatus));
                    _secondaryViewModel.HandleStatusUpdate(ToSystemStatus(state.SecondarySystemStatus));
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                _primaryViewModel.HandleStatusUpdate(new SystemStatus { Host = _primaryViewModel.Host });
                _secondaryViewModel.HandleStatusUpdate(new SystemStatus { Host = _secondaryViewModel.Host });
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                await Task.Delay(ReconnectDelay, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// The view model reads a null status as unreachable.
    /// </summary>
    private static SystemStatus ToSystemStatus(SystemStatusDto dto)
    {
        if (dto == null)
        {
            return new SystemStatus();
        }

        return new SystemStatus
        {
            Host = dto.Host,
            HealthStatus = dto.HealthStatus == HealthStatus.Unreachable ? null : dto.HealthStatus,
            LastHealthStatusChangeTime = dto.LastHealthStatusChangeTime,
            ActivityStatus = dto.ActivityStatus == ActivityStatus.Unreachable ? null : dto.ActivityStatus,
            LastActivityStatusChangeTime = dto.LastActivityStatusChangeTime
        };
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = new FailoverSettingsViewModel(_grpcClient);
        var window = new RadWindow
        {
            Header = FailoverStringResources.Label_Settings,
            Content = new SettingsForm(viewModel),
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            HideMinimizeButton = true,
            HideMaximizeButton = true,
            Width = 420,
            Height = 220
        };
        window.ShowDialog();
        viewModel.Dispose();
    }
}
