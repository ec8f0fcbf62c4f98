// Stand-in for the maker's configuration server: keeps each component's configuration (JSON) under its key,
// behind the component's token.
using System.Collections.Concurrent;
using System.Net;

namespace Servers;

public sealed class ConfigurationServer : JsonServer
{
    /// <summary>Token and configuration JSON by component key.</summary>
    public ConcurrentDictionary<string, (string Token, string Json)> Configurations { get; } = new();

    protected override (int Status, object Body) Handle(HttpListenerRequest request, string body)
    {
        var key = WebUtility.UrlDecode(request.Url.AbsolutePath.Substring("/configurations/".Length));
        if (!Configurations.TryGetValue(key, out var configuration))
        {
            return (404, new { error = "unknown component" });
        }

        if (request.Headers["Authorization"] != "Bearer " + configuration.Token)
        {
            return (401, new { error = "wrong token" });
        }

        if (request.HttpMethod == "PUT")
        {
            Configurations[key] = (configuration.Token, body);
            return (200, body);
        }

        return (200, configuration.Json);
    }
}
