// Polyfill for .NET Core's HttpClient.DefaultRequestVersion and .NET 5+'s HttpClient.DefaultVersionPolicy on net48, as
// C# 14 extension properties so the call sites stay as written. net48's handler speaks only HTTP/1.0 and 1.1 and sends
// 1.1 by default, so HTTP/1.1 with RequestVersionOrLower is the only setting it has: set accepts it, get reports it.
namespace System.Net.Http;

public static class HttpClientVersionPolyfill
{
    extension(HttpClient client)
    {
        public Version DefaultRequestVersion { get => HttpVersion.Version11; set { } }
        public HttpVersionPolicy DefaultVersionPolicy { get => HttpVersionPolicy.RequestVersionOrLower; set { } }
    }
}
