using Grpc.Net.Client;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Logger;
using System;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.Extensions;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
	/// <summary>
	/// Holds one cached gRPC channel per configuration and rebuilds it when failures have lasted
	/// longer than five minutes since the first error.
	/// </summary>
	public class ChannelCacheItem : IChannelCacheItem, IDisposable
	{
		// When a request sent via gRPC fails, the InnerException is: System.Net.Http.HttpRequestException: An error occurred while sending the request. 
		// When requests are going through the Internet, it can fail very often due to fluctuations in the network. 
		// The fix is to recreate the HttpMessageHandler in order to reinitialize the whole chain of classes that handle requests.
		// Recreation happens only when there is a significant gap since the first error. Anything below 5 minutes doesnt help. The origination of the error is HandlePendingRequest()
		// in the gRPC code ( Grpc.Net.Client/Internal/GrpcCall.cs in the gRPC source)
		private readonly TimeSpan _minTimeSpanToReuseHttpMessageHandler = TimeSpan.FromMinutes(5);

		private readonly ChannelConfiguration _configuration;
		private readonly IChannelFactory _channelFactory;
		private readonly IServiceLogger _logger;
		/// <summary>
		/// Null means the last tracked call succeeded; otherwise it is the time of the first
		/// failure in the current run.
		/// </summary>
		private readonly IConcurrent<DateTime?> _firstError = new Concurrent<DateTime?>(null);
		private readonly IConcurrent<GrpcChannel> _grpcChannel = new Concurrent<GrpcChannel>(null);
		private readonly IAsyncLock _asyncLock;

		public event EventHandler<ChannelRecreatedEventArgs> ChannelRecreated;

		public ChannelCacheItem(ChannelConfiguration configuration, IChannelFactory channelFactory, IServiceLogger logger, IAsyncLockFactory asyncLockFactory)
		{
			_configuration = configuration;
			_channelFactory = channelFactory;
			_logger = logger;
			_asyncLock = asyncLockFactory.Create();
		}

		/// <summary>
		/// All reads and rebuilds run under the async lock, so concurrent callers never create two
		/// channels at once.
		/// </summary>
		public async ValueTask<GenericResult<GrpcChannel>> GetChannelAsync() =>
			await _asyncLock.ExecuteAsync(GetGrpcChannelAsync);

		/// <summary>
		/// A success clears the error run; a failure keeps the earliest failure time, so later
		/// failures do not push back the rebuild.
		/// </summary>
		public void TrackChannelHealth(bool isServiceCallSucceeded) =>
			_firstError.TryUpdate(currentValue => isServiceCallSucceeded ? null : currentValue ?? DateTime.Now);

		private async ValueTask<GenericResult<GrpcChannel>> GetGrpcChannelAsync()
		{
			var grpchannel = _grpcChannel.Value;

			if (grpchannel == null)
				return await RecreateGrpcChannelAsync();

			return IsChannelRecreationRequired()
				? await RecreateGrpcChannelAsync()
				: new GenericResult<GrpcChannel>(grpchannel);
		}

		private async ValueTask<GenericResult<GrpcChannel>> RecreateGrpcChannelAsync()
		{
			var channelResult = await _channelFactory.CreateChannel(_configuration);

			// On factory failure the cached channel is replaced with null, so the next call tries
			// to build again.
			UpdateGrpcChannel(channelResult.Succeeded ? channelResult.Result : null);

			return channelResult;
		}

		private void UpdateGrpcChannel(GrpcChannel newChannel)
		{
			// The old channel is disposed before the new one is stored; a dispose error is only
			// logged so the swap still happens.
			_grpcChannel.TryUpdate(currentChannel =>
			{
				if (currentChannel == null)
					return newChannel;

				try
				{
					currentChannel.Dispose();
				}
				catch (Exception ex)
				{
					_logger.LogException(ex, 2, "Error disposing gRPC channel for " + _configuration.Host);
				}

				return newChannel;
			});

			// Raised on every swap, including with a null channel after a failed build or on
			// dispose.
			RaiseChannelRecreated(newChannel);
		}

		private void RaiseChannelRecreated(GrpcChannel channel)
		{
			ChannelRecreated?.Invoke(this, new ChannelRecreatedEventArgs(_configuration.Host, channel));
		}

		private bool IsChannelRecreationRequired()
		{
			bool isChannelRecreationRequired = false;

			// Resets the error run when it triggers a rebuild, so a single long outage causes one
			// rebuild per five minutes, not one per call. Example: first error at 10:00, checked
			// at 10:06, gives a rebuild and clears the time.
			_firstError.TryUpdate(firstErrorTime =>
			{
				isChannelRecreationRequired = firstErrorTime != null
					? (DateTime.Now - firstErrorTime.Value) > _minTimeSpanToReuseHttpMessageHandler
					: false;

				return isChannelRecreationRequired ? null : firstErrorTime;
			});

			return isChannelRecreationRequired || _grpcChannel.Value == null;
		}

		public void Dispose()
		{
			Dispose(true);

			// Called when a Dispose method is supposed to release all remaining external resources owned by the object.
			// SuppressFinalize is called to prevent GC from calling a finalizer.
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool isDisposing)
		{
			if (!isDisposing)
				return;

			// Passing null disposes the current channel and raises ChannelRecreated with no
			// channel.
			UpdateGrpcChannel(null);
			_asyncLock.Dispose();
		}
	}
}
