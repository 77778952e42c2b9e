using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.WPF.Common;
using TorbeTix.Failover.WPF.Resources;
using TorbeTix.Failover.WPF.Services;
using Telerik.Windows.Controls;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.PresentationCore.Enumerations;
using TELTATRA.PresentationCore.Helpers;

namespace TorbeTix.Failover.WPF.Settings
{
    /// <summary>
    /// The failover configuration held by the runtime, as the settings form edits it.
    /// </summary>
    public class FailoverSettingsViewModel : BaseViewModel
    {
        private readonly FailoverGrpcClient _grpcClient;
        private FailoverConfigurationDto _configuration = new();
        private bool _isLoaded;

        public FailoverSettingsViewModel(FailoverGrpcClient grpcClient)
        {
            _grpcClient = grpcClient;
            TestConnectivityCommand = new DelegateCommand(_ => ExecuteAsync(TestConnectivity), _ => true);
            ExecuteAsync(LoadConfiguration);
        }

        public bool IsAutomaticFailoverEnabled
        {
            get => _configuration.IsAutomaticFailoverEnabled;
            set
            {
                _configuration.IsAutomaticFailoverEnabled = value;
                OnPropertyChanged(nameof(IsAutomaticFailoverEnabled));
            }
        }

        public bool IsSendMessageToCannedRoleEnabled
        {
            get => _configuration.IsSendMessageToCannedRoleEnabled;
            set
            {
                _configuration.IsSendMessageToCannedRoleEnabled = value;
                OnPropertyChanged(nameof(IsSendMessageToCannedRoleEnabled));
            }
        }

        /// <summary>
        /// Tests the configured primary and secondary systems through the runtime and shows its
        /// result.
        /// </summary>
        public DelegateCommand TestConnectivityCommand { get; }

        /// <summary>
        /// Stores the configuration through the runtime; throws when it was never loaded or the
        /// runtime refuses it.
        /// </summary>
        public void SaveConfiguration()
        {
            // Saving what was never loaded would replace the runtime's hosts with empty ones.
            if (!_isLoaded)
            {
                throw new InvalidOperationException("The configuration was not loaded from the failover service.");
            }

            GenericResult result = Task.Run(() => _grpcClient.ConfigurationService.SaveConfigurationAsync(_configuration).AsTask())
                .GetAwaiter()
                .GetResult();
            if (!result.Succeeded)
            {
                throw new InvalidOperationException(result.Error);
            }
        }

        private async Task LoadConfiguration()
        {
            _configuration = await _grpcClient.ConfigurationService.GetConfigurationAsync();
            _isLoaded = true;
            OnPropertyChanged(nameof(IsAutomaticFailoverEnabled));
            OnPropertyChanged(nameof(IsSendMessageToCannedRoleEnabled));
        }

        private async Task TestConnectivity()
        {
            TestConnectivityDto request = new()
            {
                PrimaryHost = _configuration.PrimarySystemHost,
                PrimaryPort = _configuration.PrimarySystemPort,
                SecondaryHost = _configuration.SecondarySystemHost,
                SecondaryPort = _configuration.SecondarySystemPort
            };

            TestConnectivityResultDto result = await _grpcClient.TestService.TestConnectivityAsync(request);

            string message = $"{FailoverStringResources.Label_Primary}: {(result.PrimarySuccess ? "OK" : result.PrimaryError)}\n" +
                             $"{FailoverStringResources.Label_Secondary}: {(result.SecondarySuccess ? "OK" : result.SecondaryError)}";
            DialogHelper.DisplayDialog(
                FailoverStringResources.Label_TestConnectivity,
                message,
                result.OverallSuccess ? DialogStyle.DialogStyleOk : DialogStyle.Error);
        }

        /// <summary>
        /// No validation is required; overridden only to satisfy the abstract member.
        /// </summary>
        public override void ValidateModel()
        {
        }
    }
}
