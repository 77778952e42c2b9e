/*
 * Checks whether a primary host and a secondary host can each be reached, by opening the status
 * service and waiting for one live-status message. The two hosts are tested one after the other,
 * each inside its own try, so a failure on the primary still lets the secondary run. Every outcome
 * is reported as a success flag plus an error text rather than as an exception.
 */
using System;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.ServiceContracts;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.Status.Contracts;

namespace TorbeTix.Failover.Runtime.Services
{
    /// <summary>
    /// Simple test service to verify Failover endpoints can reach target systems
    /// </summary>
    public class FailoverTestService : IFailoverTestService
    {
        private readonly IExternalServiceFactory _externalServiceFactory;
        private readonly ILogger _logger;

        public FailoverTestService(IExternalServiceFactory externalServiceFactory, ILogger logger)
        {
            _externalServiceFactory = externalServiceFactory;
            _logger = logger;
        }

        /// <summary>
        /// OverallSuccess is true only when both sides pass, and the error field stays null for a
        /// side that succeeded.
        /// </summary>
        public async ValueTask<TestConnectivityResultDto> TestConnectivityAsync(TestConnectivityDto request)
        {
            var result = new TestConnectivityResultDto();

            try
            {
                var (primarySuccess, primaryError) = await TestSystemConnectivity(request.PrimaryHost, request.PrimaryPort);

                result.PrimarySuccess = primarySuccess;
                result.PrimaryError = primaryError;
            }
            catch (Exception ex)
            {
                result.PrimarySuccess = false;
                result.PrimaryError = ex.Message;
            }

            try
            {
                _logger.Log(LogType.INFO, 0, $"Testing connectivity to Secondary: {request.SecondaryHost}:{request.SecondaryPort}");

                var (secondarySuccess, secondaryError) = await TestSystemConnectivity(request.SecondaryHost, request.SecondaryPort);

                result.SecondarySuccess = secondarySuccess;
                result.SecondaryError = secondaryError;

                _logger.Log(LogType.INFO, 0, $"Secondary test result: {(secondarySuccess ? "SUCCESS" : $"FAILED - {secondaryError}")}");
            }
            catch (Exception ex)
            {
                result.SecondarySuccess = false;
                result.SecondaryError = ex.Message;
                _logger.LogException(ex, 0, $"Secondary test exception");
            }

            result.OverallSuccess = result.PrimarySuccess && result.SecondarySuccess;

            return result;
        }

        /// <summary>
        /// Succeeds on the first message from GetLiveStatus without inspecting its content.
        /// Returning from inside the await foreach disposes the enumerator, which ends the stream.
        /// </summary>
        private async Task<(bool success, string error)> TestSystemConnectivity(string host, int port)
        {
            try
            {
                // Try to connect to Status service
                var (success, statusService) = await _externalServiceFactory.TryCreateStatusService(host, port);
                if (!success)
                {
                    return (false, $"Failed to connect to status service: {host}:{port}");
                }

                // Try to get one status update with timeout
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));

                try
                {
                    await foreach (var status in statusService.GetLiveStatus().WithCancellation(cts.Token))
                    {
                        // Just need one response to prove connectivity
                        _logger.Log(LogType.INFO, 0, $"Received status from {host}:{port} - Connection successful");
                        return (true, null);
                    }

                    return (false, "No status received from system");
                }
                catch (OperationCanceledException)
                {
                    return (false, "Connection timeout - no response from system");
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, 0, $"Error testing connectivity to {host}:{port}");
                return (false, $"Connection error: {ex.Message}");
            }
        }
    }
}
