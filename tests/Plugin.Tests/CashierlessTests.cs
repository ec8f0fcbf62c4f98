/*
 * Feeds scanned strings to the cashierless payment handler and checks the order it pays and the
 * failures it publishes. It then checks the serial scanner service on a pair of pseudo-terminals,
 * and the sound download service against the Yandex Pay server's file table. Each test builds and
 * disposes its own Harness. Each failure subscription is disposed with its test, so later tests do
 * not add to its list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Plugin.App.EventsHandlers;
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;
using YandexPay.Sdk.Events;
using YandexPay.Sdk.Services;

namespace Plugin.Tests;

public class CashierlessTests
{
    /// <summary>
    /// Doubled braces are literal, so Scan(id, "YAQR-J9") yields
    /// cpqr:{"order_id":"&lt;id&gt;","cpqr_payload":"YAQR-J9"} with the Guid in its default
    /// hyphenated form.
    /// </summary>
    private static string Scan(Guid orderId, string payload) => $"cpqr:{{\"order_id\":\"{orderId}\",\"cpqr_payload\":\"{payload}\"}}";

    [Fact]
    public void ScannedCodePaysTheDeliveryKeepingAllowedAndPointPayments()
    {
        using var harness = new Harness();
        var order = (DeliveryOrder)harness.AddOrder(500, order: new DeliveryOrder());
        // Points is the configured point payment type and Card the combine-allowed type (see
        // Harness), while Cash is neither. So the cash item is dropped and 500 − 50 − 50 leaves
        // 400 for the Yandex Pay item.
        order.PaymentItems.AddRange(new[]
        {
            new PaymentItem { Type = harness.Cash, Sum = 100 },
            new PaymentItem { Type = harness.Points, Sum = 50 },
            new PaymentItem { Type = harness.Card, Sum = 50 }
        });
        Harness.YandexPay.QrCodes["YAQR-J9"] = "79990000009";
        var failures = new List<(Guid OrderId, string Code)>();
        using var subscription = RxYandexPayEvents.QuickPayFailedPaymentEvents.Subscribe(failures.Add);

        // The scan carries the delivery's DeliveryId, not its Id, and the handler still finds and
        // pays the order.
        harness.Resolve<CashierlessPaymentHandler>().CashierlessPaymentScanned(Scan(order.DeliveryId, "YAQR-J9"));

        var paid = harness.Order(order.Id);
        Assert.Equal(OrderStatus.Closed, paid.Status);
        Assert.Equal(new[] { harness.Points, harness.Card, harness.YandexPayType }, paid.PaymentItems.Select(x => x.Type));
        Assert.Equal(400, paid.PaymentItems.Last().Sum);
        // Only because Mono has no WPF: the paid-order notification throws inside the handler's try, which publishes
        // PLUGIN.PAYMENT_FAILED; in iikoFront it shows on the plug-in's UI thread and nothing is published.
        Assert.All(failures, x => Assert.Equal("PLUGIN.PAYMENT_FAILED", x.Code));
    }

    [Fact]
    public void ForeignScansAreIgnoredAndFailuresArePublished()
    {
        using var harness = new Harness();
        var order = harness.AddOrder(500);
        var failures = new List<(Guid OrderId, string Code)>();
        using var subscription = RxYandexPayEvents.QuickPayFailedPaymentEvents.Subscribe(failures.Add);
        var handler = harness.Resolve<CashierlessPaymentHandler>();

        // A scan without the cpqr: prefix and one without cpqr_payload are both ignored: no
        // failure is published and no YPay data lands on the order.
        handler.CashierlessPaymentScanned(Scan(order.Id, "YAQR-J9").Substring("cpqr:".Length));
        handler.CashierlessPaymentScanned($"cpqr:{{\"order_id\":\"{order.Id}\"}}");

        Assert.Empty(failures);
        Assert.Null(harness.Data(order, YPayService.YPayDataKey));

        var unknown = Guid.NewGuid();
        handler.CashierlessPaymentScanned(Scan(unknown, "YAQR-J9"));
        handler.CashierlessPaymentScanned(Scan(order.Id, "YAQR-UNKNOWN"));

        // Failures come in call order. An unknown order id gives ORDER_NOT_FOUND with that id, and
        // a payload missing from QrCodes gives ADD_YAPAY_PAYMENT_FAILED while the order stays New.
        Assert.Equal(new[] { (unknown, "PLUGIN.ORDER_NOT_FOUND"), (order.Id, "PLUGIN.ADD_YAPAY_PAYMENT_FAILED") }, failures);
        Assert.Equal(OrderStatus.New, harness.Order(order.Id).Status);
    }

    [Fact]
    public void ConfiguredScannerPortIsOpenedListedAndReopened()
    {
        // socat links two raw pseudo-terminals to these two paths, which needs socat installed and
        // the right to create links in /dev.
        using var socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=/dev/ttyUSB70 pty,raw,echo=0,link=/dev/ttyUSB71") { UseShellExecute = false });
        try
        {
            // WaitFor gives up silently after about five seconds, so a missing socat shows up as
            // failed asserts below.
            Harness.WaitFor(() => File.Exists("/dev/ttyUSB70") && File.Exists("/dev/ttyUSB71"));
            using var harness = new Harness(x => x.YaPayConfig.SerialPortName = "/dev/ttyUSB70");
            var scanner = harness.Resolve<IComScannerService>();

            Assert.Equal("/dev/ttyUSB70", scanner.ConnectedScannerPort);
            Assert.Contains("/dev/ttyUSB70", scanner.GetAccessComPorts());
            Assert.True(scanner.IsPortAvailable("/dev/ttyUSB70"));
            Assert.True(scanner.IsPortAvailable("/dev/ttyUSB71"));
            Assert.False(scanner.IsPortAvailable("/dev/ttyUSB79"));

            scanner.UpdateScannerSubscription("/dev/ttyUSB71");
            Assert.Equal("/dev/ttyUSB71", scanner.ConnectedScannerPort);
        }
        finally
        {
            // File.Delete does not throw when a path is already gone, so this cleanup runs whether
            // or not the links outlive socat.
            socat.Kill();
            File.Delete("/dev/ttyUSB70");
            File.Delete("/dev/ttyUSB71");
        }
    }

    [Fact]
    public async Task DownloadedSoundIsKeptUnderTheDataFolderAndABadAddressIsReported()
    {
        using var harness = new Harness();
        Harness.YandexPay.Files["/sounds/paid.wav"] = new byte[] { 1, 2, 3 };
        var url = Harness.YandexPay.Url + "sounds/paid.wav";
        var sound = harness.Resolve<ISoundService>();
        var errors = new List<string>();

        Assert.True(await sound.DownloadSound(url, errors.Add));
        Assert.False(await sound.DownloadSound("ftp://127.0.0.1/paid.wav", errors.Add));

        using var sha = SHA256.Create();
        // The folder is named by the SHA-256 of the URL's UTF-8 bytes in uppercase hex;
        // BitConverter.ToString joins the byte pairs with dashes, which are removed.
        var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "");
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(harness.Front.GetDataStorageDirectoryPath(), "Sounds", hash, "paid.wav")));
        // Only the ftp address is refused, giving exactly one error, and it mentions HTTP.
        Assert.Contains("HTTP", Assert.Single(errors));
    }
}
