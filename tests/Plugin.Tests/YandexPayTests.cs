/*
 * Checks the plug-in's Yandex Pay flow. This covers tokens added and removed through the
 * YandexQuickPay operations, the payment item that covers what is left to pay, the Yandex order id
 * kept after paying, client information, check-in codes that put a host client on the order, and
 * sessions that must not start. Each payload is first put in the static Yandex Pay server's
 * QrCodes table under a code unique to its test.
 */
using System.Linq;
using Newtonsoft.Json;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;
using YandexPay.Sdk.Extensions;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Models;
using YandexPay.Sdk.Services;

namespace Plugin.Tests;

public class YandexPayTests
{
    /// <summary>
    /// Every token these tests send asks for the payment to be added automatically.
    /// </summary>
    private static YPayData Token(Order order, string payload) =>
        new() { OrderId = order.Id, CpqrPayload = payload, IsAddPaymentAutomatically = true };

    [Fact]
    public void AddTokenToOrderStartsTheSessionAndKeepsTheDataOnTheOrder()
    {
        using var harness = new Harness();
        var order = harness.AddOrder(300);
        Harness.YandexPay.QrCodes["YAQR-J3"] = "79990000003";

        // A successful token stores three things: the QuickPay id, whose server session holds the
        // payload; the YPayData JSON; and a UseYPay flag of True.
        Assert.True(harness.Call<ResultExternalCommand>("AddTokenToOrder", Token(order, "YAQR-J3")).IsSuccess);

        Assert.Equal("YAQR-J3", Harness.YandexPay.Sessions[harness.Data(order, OrderExtensions.QuickPayIdKey)]);
        Assert.Equal("YAQR-J3", JsonConvert.DeserializeObject<YPayData>(harness.Data(order, YPayService.YPayDataKey)).CpqrPayload);
        Assert.Equal("True", harness.Data(order, YPayService.UseYPayAttributeKey));
        // A second token with a foreign payload is refused.
        Assert.False(harness.Call<ResultExternalCommand>("AddTokenToOrder", Token(order, "QR-0001")).IsSuccess);
    }

    [Fact]
    public void YandexPaymentCoversTheRemainderOnceAndPayingRecordsTheYandexOrder()
    {
        using var harness = new Harness();
        var order = harness.AddOrder(300);
        order.PaymentItems.Add(new PaymentItem { Type = harness.Cash, Sum = 100 });
        Harness.YandexPay.QrCodes["YAQR-J7"] = "79990000007";
        harness.Call<ResultExternalCommand>("AddTokenToOrder", Token(order, "YAQR-J7"));
        var yPayService = harness.Resolve<IYPayService>();

        // The remainder is 300 − 100 = 200. A second call still leaves a single Yandex Pay item of
        // 200, as Single would throw on two.
        Assert.True(yPayService.AddYPaymentItem(order, harness.Front));
        Assert.True(yPayService.AddYPaymentItem(order, harness.Front));
        Assert.Equal(200, harness.Order(order.Id).PaymentItems.Single(x => x.Type == harness.YandexPayType).Sum);

        harness.Front.PayOrder(order, true, null);

        Assert.Equal(OrderStatus.Closed, harness.Order(order.Id).Status);
        // Right after paying, the Yandex order id entry is public. GetOrderId returns the server
        // transaction's id and leaves the entry non-public.
        Assert.True(harness.Order(order.Id).ExternalData[YPayService.YPayOrderIdKey].IsPublic);
        var yandexOrderId = yPayService.GetOrderId(order, harness.Front);
        Assert.Equal(Harness.YandexPay.Transactions.Values.Single(x => x.OrderId == order.Id).YandexOrderId, yandexOrderId);
        Assert.False(harness.Order(order.Id).ExternalData[YPayService.YPayOrderIdKey].IsPublic);
        Assert.Equal("YAQR-J7", yPayService.GetToken(order, harness.Front));

        // An empty stored id reads back as null.
        harness.Resolve<IExternalDataService>().SetOrderExternalData(YPayService.YPayOrderIdKey, "", order);
        Assert.Null(yPayService.GetOrderId(order, harness.Front));
    }

    [Fact]
    public void RemoveTokenToOrderClearsTheDataAndTheYandexPayment()
    {
        using var harness = new Harness();
        var order = harness.AddOrder(300);
        Harness.YandexPay.QrCodes["YAQR-J4"] = "79990000004";
        harness.Call<ResultExternalCommand>("AddTokenToOrder", Token(order, "YAQR-J4"));
        harness.Resolve<IYPayService>().AddYPaymentItem(order, harness.Front);

        // Removal clears YPayData, sets the flag to False and takes away the Yandex Pay item, the
        // only payment on this order.
        Assert.True(harness.Call<ResultExternalCommand>("RemoveTokenToOrder", Token(order, "YAQR-J4")).IsSuccess);

        Assert.Null(harness.Data(order, YPayService.YPayDataKey));
        Assert.Equal("False", harness.Data(order, YPayService.UseYPayAttributeKey));
        Assert.Empty(harness.Order(order.Id).PaymentItems);
    }

    [Fact]
    public void PaymentTypeIdIsTheKeyedTypeAndWithoutItNoPaymentIsAdded()
    {
        using (var harness = new Harness())
        {
            // The id returned is that of the type keyed for Yandex Pay. Without such a type, null
            // comes back and no payment item can be added, though the token call is still made.
            Assert.Equal(harness.YandexPayType.Id, harness.Call<System.Guid?>("GetPaymentTypeId", null));
        }

        using (var harness = new Harness(withYandexPayType: false))
        {
            var order = harness.AddOrder(300);
            Harness.YandexPay.QrCodes["YAQR-J5"] = "79990000005";
            harness.Call<ResultExternalCommand>("AddTokenToOrder", Token(order, "YAQR-J5"));

            Assert.Null(harness.Call<System.Guid?>("GetPaymentTypeId", null));
            Assert.False(harness.Resolve<IYPayService>().AddYPaymentItem(order, harness.Front));
            Assert.Empty(harness.Order(order.Id).PaymentItems);
        }
    }

    [Fact]
    public void SendClientInfoKeepsTheInformationOrAnswersTheUnknownOrder()
    {
        using var harness = new Harness();
        var order = harness.AddOrder(300);

        // For a known order the sent information, address included, is stored. An unknown order
        // gets IsSuccess false and a not-found message.
        Assert.True(harness.Call<ResultExternalCommand>("SendClientInfo", new { OrderId = order.Id, Address = "Ленина, 1" }).IsSuccess);
        Assert.Contains("Ленина, 1", harness.Data(order, YPayService.ClientInformationKey));

        var unknown = harness.Call<ResultExternalCommand>("SendClientInfo", new { OrderId = System.Guid.NewGuid() });
        Assert.False(unknown.IsSuccess);
        Assert.Contains("not found", unknown.ErrorMessage);
    }

    [Fact]
    public void QuickCheckinCodeScannedInTheOrderAddsTheIikoClientOfTheSession()
    {
        using var harness = new Harness();
        var client = new Client { Name = "Анна", PhoneList = { new ClientPhone { Value = "+7 999 000-00-08", IsMain = true } } };
        harness.Front.Clients.Add(client);
        Harness.YandexPay.QrCodes["YAQR-J8"] = "79990000008";
        var order = harness.AddOrder(300);

        // The code's server value matches the host client's main phone despite different
        // formatting. So the client joins the order, its id is stored as the token client, and no
        // message appears.
        Assert.True(harness.Front.ScanBarcode("YAQR-J8", order));

        Assert.Contains(client.Id, harness.Order(order.Id).Customers);
        Assert.Equal(client.Id.ToString(), harness.Data(order, OrderExtensions.TokenClientIdKey));
        Assert.Empty(harness.Front.Messages);

        var byCard = new Client { Name = "Иван", CardNumber = "7700108" };
        harness.Front.Clients.Add(byCard);
        Harness.YandexPay.QrCodes["YAQR-J8-CARD"] = "7700108";
        var other = harness.AddOrder(300);
        // When the value matches a client's card number instead, that client becomes the order's
        // only customer.
        Assert.True(harness.Front.ScanBarcode("YAQR-J8-CARD", other));
        Assert.Equal(new[] { byCard.Id }, harness.Order(other.Id).Customers);
    }

    [Fact]
    public void SessionIsNotStartedForAForeignCodeOrWhenYandexPayRefuses()
    {
        using var harness = new Harness();
        var order = harness.AddOrder(300);
        var yPayService = harness.Resolve<IYPayService>();

        // A payload that is not a YAQR code and one missing from QrCodes both fail, and neither
        // leaves YPay data or a QuickPay id behind.
        Assert.False(yPayService.StartSession(order, "QR-0001", harness.Front));
        Assert.False(yPayService.StartSession(order, "YAQR-UNKNOWN", harness.Front));

        Assert.Null(harness.Data(order, YPayService.YPayDataKey));
        Assert.Null(harness.Data(order, OrderExtensions.QuickPayIdKey));
    }
}
