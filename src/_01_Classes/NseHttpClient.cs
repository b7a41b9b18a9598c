/*
 * Create runs once, when Instance is first read. It puts BaseAddressHandler in front of the
 * HttpClientHandler, so each request is rewritten before cookies are attached and the response is
 * decompressed. The cookie jar lives in that single handler, so cookies set by one response go out
 * with later requests from every caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroDor._01_Classes;

/// <summary>
/// The one HttpClient the loaders share for NSE's API: browser-like headers, a cookie jar and
/// decompression. When the setting QUARODOR_NSE is set, requests for https://www.nseindia.com
/// go to that base address instead.
/// </summary>
public static class NseHttpClient
{
    private const string NseBase = "https://www.nseindia.com";

    public static HttpClient Instance { get; } = Create();

    private static HttpClient Create()
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            AutomaticDecompression = DecompressionMethods.All
        };
        var client = new HttpClient(new BaseAddressHandler(handler)) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json, text/plain, */*");
        client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en-US,en;q=0.9");
        client.DefaultRequestHeaders.Referrer = new Uri(NseBase + "/option-chain");
        return client;
    }

    private sealed class BaseAddressHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var baseAddress = Environment.GetEnvironmentVariable("QUARODOR_NSE");
            var uri = request.RequestUri?.ToString();
            if (!string.IsNullOrWhiteSpace(baseAddress) && uri != null && uri.StartsWith(NseBase, StringComparison.OrdinalIgnoreCase))
                request.RequestUri = new Uri(baseAddress.TrimEnd('/') + uri[NseBase.Length..]);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
