using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Serilog;

namespace Plugin.Sdk.Services;

/// <summary>
/// The plug-in's configuration, kept on the configuration server under the component key: read at start and
/// every <see cref="IGeneralConstantsService.ConectionInterval"/> seconds; each change is published on <see cref="Changed"/>.
/// </summary>
public sealed class RemoteConfigurationService<T> : IDisposable where T : class, new()
{
    /// <summary>The setting (an environment variable) that holds the configuration server's address.</summary>
    public const string ServerUrlSetting = "PLUGIN_CONFIGURATION_URL";

    private readonly ILogger _logger;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Uri _uri;
    private readonly Subject<T> _changed = new();
    private readonly IDisposable _refreshing;
    private readonly object _lock = new();
    private string _json;
    private T _configuration = new();

    public RemoteConfigurationService(IGeneralConstantsService constants, ILogger logger)
    {
        _logger = logger;
        var server = Environment.GetEnvironmentVariable(ServerUrlSetting) ?? "http://localhost:5300/";
        _uri = new Uri(new Uri(server), "configurations/" + Uri.EscapeDataString(constants.ComponentKey));
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", constants.ComponentToken);
        Refresh();
        _refreshing = Observable.Interval(constants.ConectionInterval.Seconds()).Subscribe(_ => Refresh());
    }

    public IObservable<T> Changed => _changed.AsObservable();

    public T Get() => _configuration;

    /// <summary>Reads the configuration from the server; publishes it when it differs from the one held.</summary>
    public void Refresh()
    {
        try
        {
            var json = _httpClient.GetStringAsync(_uri).GetAwaiter().GetResult();
            Apply(json);
        }
        catch (Exception e)
        {
            _logger.WithoutSentry().Warning(e, "Configuration {Type} was not read from {Uri}", typeof(T).Name, _uri);
        }
    }

    /// <summary>Keeps the configuration on the server, then publishes it.</summary>
    public void Save(T configuration)
    {
        var json = JsonConvert.SerializeObject(configuration);
        using var response = _httpClient.PutAsync(_uri, new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        Apply(json);
    }

    private void Apply(string json)
    {
        T configuration;
        lock (_lock)
        {
            if (json == _json)
            {
                return;
            }

            _json = json;
            configuration = _configuration = JsonConvert.DeserializeObject<T>(json) ?? new T();
        }

        _logger.Information("Configuration {Type} changed", typeof(T).Name);
        _changed.OnNext(configuration);
    }

    public void Dispose()
    {
        _refreshing.Dispose();
        _changed.Dispose();
        _httpClient.Dispose();
    }
}
