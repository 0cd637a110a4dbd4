// Polyfill for .NET 5+'s System.Net.Http.HttpVersionPolicy (net48 has none).
namespace System.Net.Http;

public enum HttpVersionPolicy { RequestVersionOrLower, RequestVersionOrHigher, RequestVersionExact }
