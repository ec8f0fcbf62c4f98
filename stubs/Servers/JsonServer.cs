// Base of the server stand-ins (configuration server, SailPlay, Yandex Pay): a JSON HTTP server on 127.0.0.1
// that tests start in-process. Files put in Files are served as they are (a sound for the cashierless payment).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Servers;

public abstract class JsonServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected JsonServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(Listen);
    }

    public string Url { get; }

    public ConcurrentDictionary<string, byte[]> Files { get; } = new();

    /// <summary>Answers a request: the status and the body that is sent as JSON.</summary>
    protected abstract (int Status, object Body) Handle(HttpListenerRequest request, string body);

    private async Task Listen()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            if (Files.TryGetValue(context.Request.Url.AbsolutePath, out var file))
            {
                response.OutputStream.Write(file, 0, file.Length);
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var (status, body) = Handle(context.Request, reader.ReadToEnd());
            var json = Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(json, 0, json.Length);
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            var error = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { error = e.Message }));
            response.OutputStream.Write(error, 0, error.Length);
        }
    }

    public void Dispose() => _listener.Close();
}
