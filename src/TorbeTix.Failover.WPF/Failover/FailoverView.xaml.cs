using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Humanizer;
using Humanizer.Localisation;
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.WPF.Common;
using TorbeTix.Failover.WPF.Dto;
using TorbeTix.Failover.WPF.Resources;
using TorbeTix.Failover.WPF.Services;
using Telerik.Windows.Controls;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.PresentationCore.Enumerations;
using TELTATRA.PresentationCore.Helpers;
using SystemStatus = TorbeTix.Failover.WPF.Dto.SystemStatus;
using Timer = System.Timers.Timer;

namespace TorbeTix.Failover.WPF.Failover;

/// <summary>
/// Represents the view model for the Failover system view and data binding details.
/// </summary>
public class FailoverViewModel : BaseViewModel
{
    private readonly FailoverGrpcClient _grpcClient;
    private readonly SystemType _systemType;

    /// <summary>
    /// Starts true and is cleared in HandleStatusUpdate once both change times carry a real value.
    /// </summary>
    private bool _isEmpty = true;

    /// <summary>
    /// Starts true, so both manual buttons stay disabled until this is set to false.
    /// </summary>
    private bool _isAutomaticFailoverEnabled = true;
    
    /// <summary>
    /// Set after a successful activate or deactivate request. Cleared when a status update shows
    /// the requested state or when the 61-second fallback fires.
    /// </summary>
    private bool _requestInProgress;
    private ActivityStatus _requestedStatus;
    
    /// <summary>
    /// A new source is created for each successful request. It cancels the 61-second fallback once
    /// the requested state is observed.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    /// <summary>
    /// Gets the failover system status information.
    /// </summary>
    public SystemStatus SystemStatus
    {
        get => _systemStatus;
        private set
        {
            _systemStatus = value;
            
            // Every property below reads from _systemStatus. Dropping one of these notifications
            // leaves its binding showing the previous server's values.
            OnPropertyChanged(nameof(SystemStatus));
            OnPropertyChanged(nameof(HealthStatus));
            OnPropertyChanged(nameof(ActivityStatus));
            OnPropertyChanged(nameof(Host));
            OnPropertyChanged(nameof(HealthStatusTime));
            OnPropertyChanged(nameof(ActivityStatusTime));
            OnPropertyChanged(nameof(IsActivateButtonEnabled));
            OnPropertyChanged(nameof(IsDeactivateButtonEnabled));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the view is empty (hasn't received a status update yet).
    /// </summary>
    public bool IsEmpty
    {
        get => _isEmpty;
        set
        {
            _isEmpty = value;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether automatic failover management is enabled.
    /// </summary>
    public bool IsAutomaticFailoverEnabled
    {
        get => _isAutomaticFailoverEnabled;
        set
        {
            _isAutomaticFailoverEnabled = value;
            
            OnPropertyChanged(nameof(IsAutomaticFailoverEnabled));
            OnPropertyChanged(nameof(IsActivateButtonEnabled));
            OnPropertyChanged(nameof(IsDeactivateButtonEnabled));
            
            // Bound buttons re-query CanExecute only when told to. Both the command-level and the
            // global requery are raised.
            ActivateCommand?.InvalidateCanExecute();
            DeactivateCommand?.InvalidateCanExecute();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Gets the health status of the failover system.
    /// </summary>
    public HealthStatus? HealthStatus => SystemStatus?.HealthStatus;

    /// <summary>
    /// Gets the activity status of the failover system.
    /// </summary>
    public ActivityStatus? ActivityStatus => SystemStatus?.ActivityStatus;

    /// <summary>
    /// Gets the name of the failover system host.
    /// </summary>
    public string Host => SystemStatus?.Host;

    /// <summary>
    /// Gets a value indicating the duration or time span in string representation since the last HealthStatus change.
    /// </summary>
    public string HealthStatusTime { get; private set; }

    /// <summary>
    /// Gets a value indicating the duration or time span in string representation since the last ActivityStatus change.
    /// </summary>
    public string ActivityStatusTime { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the Activate button can be pressed.
    /// </summary>
    public bool IsActivateButtonEnabled => !IsBusy 
                                           && !IsAutomaticFailoverEnabled 
                                           && SystemStatus?.ActivityStatus == TorbeTix.Failover.Common.Enums.ActivityStatus.Standby;

    /// <summary>
    /// Gets a value indicating whether the Deactivate button can be pressed.
    /// </summary>
    public bool IsDeactivateButtonEnabled => !IsBusy 
                                             && !IsAutomaticFailoverEnabled 
                                             && SystemStatus?.ActivityStatus == TorbeTix.Failover.Common.Enums.ActivityStatus.Active;

    /// <summary>
    /// Gets the command invoked by the Activate button.
    /// </summary>
    public DelegateCommand ActivateCommand { get; }

    /// <summary>
    /// Gets the command invoked by the Deactivate button.
    /// </summary>
    public DelegateCommand DeactivateCommand { get; }

    /// <summary>
    /// These are the start points of the "since" strings. They take the server's change time only
    /// when the matching status is present.
    /// </summary>
    private DateTime _lastHealthStatusChangeTime;
    private DateTime _lastActivityStatusChangeTime;
    private SystemStatus _systemStatus;
    
    /// <summary>
    /// Initialize a new instance of the <see cref="FailoverViewModel"/> class.
    /// </summary>
    /// <param name="grpcClient">FailoverGrpcClient instance for making gRPC calls to the backend.</param>
    /// <param name="systemType">The failover actor system type.</param>
    public FailoverViewModel(FailoverGrpcClient grpcClient, SystemType systemType)
    {
        _grpcClient = grpcClient;
        _systemType = systemType;
        // Set through the property so all derived values notify. A null ActivityStatus keeps both
        // buttons disabled.
        SystemStatus = new SystemStatus();
        // Until the first update arrives, elapsed times count from construction.
        _lastHealthStatusChangeTime = _lastActivityStatusChangeTime = DateTime.Now;
        // CanExecute reuses the enablement properties, so the command and the button's IsEnabled
        // binding always agree.
        ActivateCommand = new DelegateCommand(async (_) => await ActivateSystem(), (_) => IsActivateButtonEnabled);
        DeactivateCommand = new DelegateCommand(async (_) => await DeactivateSystem(), (_) => IsDeactivateButtonEnabled);

        // This task will update the label values every second between checking for updates from the failover service.
        Task.Run(async () =>
        {
            // There is no exit condition, so this loop runs as long as the process does.
            while (true)
            {
                // A one-second tick matches the one-second minimum unit used by UpdateTimeStrings.
                await Task.Delay(1000);
                UpdateTimeStrings();
            }
        });
    }

    /// <summary>
    /// IsBusy feeds both enablement properties, so every change to it must re-raise them and
    /// re-query the commands.
    /// </summary>
    public override void OnIsBusyChanged(bool newValue)
    {
        OnPropertyChanged(nameof(IsActivateButtonEnabled));
        OnPropertyChanged(nameof(IsDeactivateButtonEnabled));

        ActivateCommand?.InvalidateCanExecute();
        DeactivateCommand?.InvalidateCanExecute();
        CommandManager.InvalidateRequerySuggested();
    }
    
    private void UpdateTimeStrings()
    {
        // Precision 1 keeps only the largest unit. For example, 95 s shows as "1 minute" and 42 s
        // shows as "42 seconds".
        HealthStatusTime = (DateTime.Now - _lastHealthStatusChangeTime).Humanize(1, minUnit: TimeUnit.Second);
        ActivityStatusTime = (DateTime.Now - _lastActivityStatusChangeTime).Humanize(1, minUnit: TimeUnit.Second);
        OnPropertyChanged(nameof(HealthStatusTime));
        OnPropertyChanged(nameof(ActivityStatusTime));
    }

    /// <summary>
    /// Handler method that will be called as system status updates are received.
    /// </summary>
    /// <param name="systemStatus">The DTO containing system status details received from the gRPC stream request.</param>
    public void HandleStatusUpdate(SystemStatus systemStatus)
    {
        // A status with either change time still at default leaves the view empty.
        if (IsEmpty && 
            systemStatus.LastActivityStatusChangeTime != default && 
            systemStatus.LastHealthStatusChangeTime != default)
        {
            IsEmpty = false;
        }

        // Assigned before the _requestedStatus check below, because ActivityStatus reads from
        // SystemStatus.
        SystemStatus = systemStatus;

        // A null status means the server is unreachable. The last known change time is kept, so
        // the elapsed time keeps counting.
        if (systemStatus.HealthStatus.HasValue)
        {
            _lastHealthStatusChangeTime = systemStatus.LastHealthStatusChangeTime;
        }

        if (systemStatus.ActivityStatus.HasValue)
        {
            _lastActivityStatusChangeTime = systemStatus.LastActivityStatusChangeTime;
        }
        
        if (_requestInProgress)
        {
            // If during activation/deactivation of the system (due to failover which can take up to 60 seconds)
            // we receive a status update from the paired system containing the requested status, we will cancel
            // the task that has been started to re-enable the button and reset the busy status of the UI.
            if (_requestedStatus == ActivityStatus) 
            {
                // Cancelling stops this request's fallback from later clearing IsBusy while a
                // newer request is still in progress.
                _cancellationTokenSource?.Cancel();
                IsBusy = false;
                _requestInProgress = false;
            }
        }
        
        // Refreshes now instead of waiting up to one second for the timer loop.
        UpdateTimeStrings();

        // A change in ActivityStatus switches which of the two commands is allowed.
        ActivateCommand?.InvalidateCanExecute();
        DeactivateCommand?.InvalidateCanExecute();
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task ActivateSystem()
    {
        try
        {
            // Set before the call so both buttons disable and a second click cannot send another
            // request.
            IsBusy = true;

            ManualControlRequestDto request = new()
            {
                TargetSystem = _systemType
            };

            // WaitAsync throws TimeoutException after 30 seconds but does not cancel the gRPC call
            // itself. ConfigureAwait(true) resumes on the UI thread for the dialogs below.
            GenericResult response = await _grpcClient.ControlService
                .ActivateSystemAsync(request)
                .AsTask()
                .WaitAsync(TimeSpan.FromSeconds(30))
                .ConfigureAwait(true);
            
            if (response.Succeeded)
            {
                // These fields are set before the fallback starts, so both the fallback and
                // HandleStatusUpdate see this request. IsBusy stays true until Active is observed
                // or 61 seconds pass.
                _cancellationTokenSource = new CancellationTokenSource();
                _requestedStatus = TorbeTix.Failover.Common.Enums.ActivityStatus.Active;
                _requestInProgress = true;
                
                // Started on the UI thread, so the fallback resumes there after its delay.
                _ = EnableDisabledButtonOnDelay(_cancellationTokenSource.Token);
            }
            else
            {
                DisplayErrorMessage(response);
                IsBusy = false;
            }
        }
        catch (TimeoutException)
        {
            // A timeout only re-enables the buttons. No dialog is shown.
            IsBusy = false;
        }
        catch (Exception exception)
        {
            IsBusy = false;
            
            DialogHelper.DisplayDialog("Error", "Failed to activate system: " + exception.Message, DialogStyle.Error);
        }
    }
    
    /// <summary>
    /// Mirrors ActivateSystem, with Standby as the state that ends the busy period.
    /// </summary>
    private async Task DeactivateSystem()
    {
        try
        {
            IsBusy = true;
            
            ManualControlRequestDto request = new()
            {
                TargetSystem = _systemType
            };

            GenericResult response = await _grpcClient.ControlService.DeactivateSystemAsync(request)
                .AsTask()
                .WaitAsync(TimeSpan.FromSeconds(30));
            
            if (response.Succeeded)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                _requestedStatus = TorbeTix.Failover.Common.Enums.ActivityStatus.Standby;
                _requestInProgress = true;
                
                // Started on the UI thread, so the fallback resumes there after its delay.
                _ = EnableDisabledButtonOnDelay(_cancellationTokenSource.Token);
            }
            else
            {
                DisplayErrorMessage(response);
                IsBusy = false;
            }
        }
        catch (TimeoutException)
        {
            IsBusy = false;
        }
        catch (Exception exception)
        {
            IsBusy = false;
            
            DialogHelper.DisplayDialog(
                "Error", 
                "Failed to deactivate system: " + exception.Message, 
                DialogStyle.Error);
        }
    }

    private void DisplayErrorMessage(GenericResult result)
    {
        // Check if an error message is related to a license since we are not matching against protocol type.
        if (!string.IsNullOrEmpty(result.Error) && result.Error.Contains("not licensed for Failover", StringComparison.InvariantCultureIgnoreCase))
        {
            // Any SystemType other than Primary is shown as "Secondary".
            string system = _systemType == SystemType.Primary ? "Primary" : "Secondary";
            
            DialogHelper.DisplayDialog("Error", $"{system} system is not licensed for Failover.", DialogStyle.Error);
        }
        else
        {
            DialogHelper.DisplayDialog("Error", result.Error ?? "An unknown error occurred.", DialogStyle.Error);
        }
    }
    
    /// <summary>
    /// Automatically re-enables the activate or deactivate button after a delay of 61 seconds.
    /// </summary>
    /// <param name="cancellationToken">CancellationToken to cancel waiting for enabling button.</param>
    private async Task EnableDisabledButtonOnDelay(CancellationToken cancellationToken)
    {
        try
        {
            // 61 s is one second longer than the failover time of up to 60 s described in
            // HandleStatusUpdate.
            await Task.Delay(TimeSpan.FromSeconds(61), cancellationToken);

            // Covers a cancel that arrives after the delay has completed but before this point.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        
            // If a matching status update already ended the request, there is nothing to undo
            // here.
            if (_requestInProgress)
            {
                IsBusy = false;
                _requestInProgress = false;
            }
        }
        catch (TaskCanceledException)
        {
            // Task may be cancelled depending on race condition. Ignore.
        }
    }

    /// <summary>
    /// Called by the configuration window when loaded to validate - no validation is required and this
    /// method is overridden in the base class only to support the required abstract method definition.
    /// </summary>
    public override void ValidateModel()
    {
        return;
    }
}

/// <summary>
/// Shows one system's <see cref="FailoverViewModel"/>, which is its DataContext.
/// </summary>
public partial class FailoverView : UserControl
{
    public FailoverView()
    {
        InitializeComponent();
    }
}
