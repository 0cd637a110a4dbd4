// Polyfill for .NET 5+'s SocketsHttpHandler on net48: the framework's HttpClientHandler with the knobs SpeedTest sets.
// MaxConnectionsPerServer and AutomaticDecompression are HttpClientHandler's own; net48 pools connections per
// ServicePoint, so the pool lifetime goes to ServicePointManager and the connect timeout is bounded by HttpClient.Timeout.
namespace System.Net.Http;

public sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan PooledConnectionLifetime { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    public TimeSpan ConnectTimeout { get; set; } = Threading.Timeout.InfiniteTimeSpan;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, Threading.CancellationToken cancellationToken)
    {
        if (PooledConnectionLifetime != Threading.Timeout.InfiniteTimeSpan && request.RequestUri is { } uri)
            ServicePointManager.FindServicePoint(uri).ConnectionLeaseTimeout = (int)PooledConnectionLifetime.TotalMilliseconds;
        return base.SendAsync(request, cancellationToken);
    }
}
