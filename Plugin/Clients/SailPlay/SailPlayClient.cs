/*
 * Calls the SailPlay v2 HTTP API synchronously and maps its JSON answers onto the SailPlay models.
 * Each public method names a path, an HTTP method, a time-out and its query values, then hands
 * them to Send. Send reads the remote configuration on every call, so a changed URL, token or
 * department applies to the next request. It appends the token and store department to the query,
 * sends any body as JSON, fails on a non-success status and deserializes the reply. The one
 * HttpClient belongs to this class and is released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;

namespace Clients.SailPlay;

/// <summary>The SailPlay API (v2) at the address, with the token and the store department of the plug-in's configuration.</summary>
public sealed class SailPlayClient : IDisposable
{
    /// <summary>
    /// This client-wide limit also applies, so a per-call timeoutSeconds longer than two minutes is
    /// in effect cut to two minutes.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(2) };
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    public SailPlayClient(RemoteConfigurationService<SailPlayPluginConfig> configurationService)
    {
        _configurationService = configurationService;
    }

    /// <summary>
    /// A null phone or card is left out of the query, so a guest can be looked up by either one.
    /// </summary>
    public UserData GetUserInfo(string phone, string card, int timeoutSeconds) =>
        Send<UserData>(HttpMethod.Get, "users/info/", timeoutSeconds, null, ("phone", phone), ("card", card));

    /// <summary>
    /// registration_type is sent as the enum member's name.
    /// </summary>
    public UserData AddUser(string phone, string card, RegistrationType registrationType) =>
        Send<UserData>(HttpMethod.Post, "users/add/", 30, null, ("phone", phone), ("card", card), ("registration_type", registrationType.ToString()));

    public TagList GetTags(TagCategoryName categoryName) =>
        Send<TagList>(HttpMethod.Get, "tags/list/", 30, null, ("category", categoryName.ToString()));

    public PurchaseResponceContent NewPurchase(Dictionary<CalcParam, object> purchase) =>
        Send<PurchaseResponceContent>(HttpMethod.Post, "purchases/new/", 30, purchase);

    private T Send<T>(HttpMethod method, string path, int timeoutSeconds, object body, params (string Name, string Value)[] query)
    {
        var configuration = _configurationService.Get();
        // Null caller values are dropped, but the token and department are always appended; if
        // either is null it is sent empty. For example, phone "+7 900" with card null gives
        // phone=%2B7%20900&token=…&store_department_id=….
        var parameters = query.Where(x => x.Value != null)
            .Append(("token", configuration.SailPlayToken))
            .Append(("store_department_id", configuration.StoreDepartmentId))
            .Select(x => x.Item1 + "=" + Uri.EscapeDataString(x.Item2 ?? ""));
        // TrimEnd keeps a trailing slash in the configured URL from doubling before /api/v2/.
        using var request = new HttpRequestMessage(method, $"{configuration.SailPlayUrl?.TrimEnd('/')}/api/v2/{path}?{string.Join("&", parameters)}");
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        // The per-call token cancels the request after timeoutSeconds, while the calling thread
        // blocks on the result.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        using var response = _httpClient.SendAsync(request, timeout.Token).GetAwaiter().GetResult();
        // A non-success HTTP status throws HttpRequestException. An error SailPlay reports with a
        // 2xx status reaches the caller in the model's Status and StatusCode.
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public void Dispose() => _httpClient.Dispose();
}
