// Stand-in for the SailPlay API (v2): keeps guests by phone and card, registers new ones, lists tags by category
// and records purchases, behind the partner's token.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Servers;

public sealed class SailPlayServer : JsonServer
{
    public class Guest
    {
        public long Id { get; set; }
        public string Phone { get; set; }
        public string Card { get; set; }
        public string FirstName { get; set; }
        public string RegistrationType { get; set; }
    }

    public string Token { get; set; } = "sailplay-token";
    public ConcurrentBag<Guest> Guests { get; } = new();
    public ConcurrentDictionary<string, List<string>> Tags { get; } = new();
    public ConcurrentQueue<string> TagRequests { get; } = new();
    public ConcurrentQueue<JObject> Purchases { get; } = new();

    protected override (int Status, object Body) Handle(HttpListenerRequest request, string body)
    {
        var query = request.QueryString;
        if (query["token"] != Token)
        {
            return (200, new { status = "error", status_code = -1000, message = "wrong token" });
        }

        switch (request.Url.AbsolutePath)
        {
            case "/api/v2/users/info/":
                var guest = Guests.FirstOrDefault(x => query["phone"] != null ? x.Phone == query["phone"] : x.Card == query["card"]);
                return (200, guest == null ? new { status = "error", status_code = -3001, message = "User not found" } : Answer(guest));
            case "/api/v2/users/add/":
                var added = new Guest { Id = Guests.Count + 1, Phone = query["phone"], Card = query["card"], RegistrationType = query["registration_type"] };
                Guests.Add(added);
                return (200, Answer(added));
            case "/api/v2/tags/list/":
                TagRequests.Enqueue(query["category"]);
                var tags = Tags.TryGetValue(query["category"] ?? "", out var names) ? names : new List<string>();
                return (200, new { status = "ok", tags = tags.Select(x => new { name = x }) });
            case "/api/v2/purchases/new/":
                Purchases.Enqueue(JObject.Parse(body));
                return (200, new { status = "ok", purchase_id = Purchases.Count });
            default:
                return (404, new { status = "error", message = "unknown method" });
        }
    }

    private static object Answer(Guest guest) =>
        new { status = "ok", id = guest.Id, phone = guest.Phone, card = guest.Card, first_name = guest.FirstName };
}
