// Stand-in for the Yandex Pay API: the QR codes it knows with the loyalty data given with them, the quick-pay
// sessions started for them, and the transactions of paid orders with their Yandex order ids, behind the API key.
using System;
using System.Collections.Concurrent;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Servers;

public sealed class YandexPayServer : JsonServer
{
    public string ApiKey { get; set; } = "yandex-pay-key";

    /// <summary>Known QR payloads and the guest's loyalty value (phone or card) given with each.</summary>
    public ConcurrentDictionary<string, string> QrCodes { get; } = new();

    /// <summary>Sessions: the cpqr payload by payment token.</summary>
    public ConcurrentDictionary<string, string> Sessions { get; } = new();

    /// <summary>Transactions: the iiko order and the Yandex order id by transaction id.</summary>
    public ConcurrentDictionary<Guid, (Guid OrderId, string YandexOrderId)> Transactions { get; } = new();

    protected override (int Status, object Body) Handle(HttpListenerRequest request, string body)
    {
        if (request.Headers["Authorization"] != "Api-Key " + ApiKey)
        {
            return (401, new { error = "wrong api key" });
        }

        var path = request.Url.AbsolutePath;
        if (request.HttpMethod == "POST" && path == "/sessions")
        {
            var session = JObject.Parse(body);
            var payload = (string)session["cpqrPayload"];
            if (payload == null || !QrCodes.TryGetValue(payload, out var loyalty))
            {
                return (404, new { error = "unknown QR code" });
            }

            Sessions[(string)session["paymentToken"]] = payload;
            return (200, new { merchantPayload = (string)null, loyalty = new[] { new { loyaltyIds = new[] { loyalty } } } });
        }

        if (request.HttpMethod == "GET" && path.StartsWith("/transactions/") && Guid.TryParse(path.Substring("/transactions/".Length), out var transactionId))
        {
            var orderId = Guid.Parse(request.QueryString["orderId"]);
            var transaction = Transactions.GetOrAdd(transactionId, _ => (orderId, "YP-" + (Transactions.Count + 1)));
            return transaction.OrderId == orderId ? (200, new { orderId = transaction.YandexOrderId }) : (404, new { error = "transaction of another order" });
        }

        return (404, new { error = "unknown method" });
    }
}
