using Microsoft.AspNetCore.Builder;

namespace Failover.Tests;

/// <summary>
/// Stops the stand-ins a test started, however it ends.
/// </summary>
public sealed class Stoppable(params WebApplication[] apps) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        foreach (var app in apps)
        {
            try
            {
                await app.Stop();
            }
            catch (ObjectDisposedException)
            {
                // Already stopped by the test.
            }
        }
    }
}
