/*
 * Calls the Yandex Pay HTTP API synchronously, both to open a quick-pay session for a scanned
 * payload and to read the order id of a transaction. Both calls go through Send, which reads the
 * configuration from the factory on every call. Send joins ApiUrl and the path with a single slash
 * and adds an Api-Key authorization header. StartSession hands back the HTTP status and gives data
 * only on success, while GetTransactionId throws on a failed status.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Models;

namespace YandexPay.Sdk.Clients;

/// <summary>The Yandex Pay API over HTTP, at the address and with the key of the current configuration.</summary>
public sealed class YPayClient : IYPayClient, IDisposable
{
    /// <summary>
    /// A request still running after 30 seconds is cancelled and surfaces as an exception from
    /// Send, not as a status code.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Func<YPayConfiguration> _configurationFactory;

    public YPayClient(Func<YPayConfiguration> configurationFactory)
    {
        _configurationFactory = configurationFactory;
    }

    public YPayResponse<StartSessionResponse> StartSession(string paymentToken, string cpqrPayload)
    {
        using var response = Send(HttpMethod.Post, "sessions", new { paymentToken, cpqrPayload });
        return new YPayResponse<StartSessionResponse>
        {
            StatusCode = (int)response.StatusCode,
            Data = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<StartSessionResponse>(Read(response)) : null
        };
    }

    public string GetTransactionId(Guid transactionId, Guid orderId)
    {
        using var response = Send(HttpMethod.Get, $"transactions/{transactionId}?orderId={orderId}", null);
        response.EnsureSuccessStatusCode();
        // Returns null when the reply has no orderId field.
        return JObject.Parse(Read(response))["orderId"]?.ToString();
    }

    private HttpResponseMessage Send(HttpMethod method, string path, object body)
    {
        var configuration = _configurationFactory();
        // The caller owns the returned response and disposes it.
        using var request = new HttpRequestMessage(method, configuration.ApiUrl.TrimEnd('/') + "/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Api-Key", configuration.ApiKey);
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        return _httpClient.SendAsync(request).GetAwaiter().GetResult();
    }

    private static string Read(HttpResponseMessage response) => response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

    public void Dispose() => _httpClient.Dispose();
}
