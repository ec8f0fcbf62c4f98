/*
 * Exercises the SailPlay side: barcode scans that put a guest on an order or register one, and the
 * card, phone and check-in validators. It also runs the check-in, tag and order-sending workers by
 * calling Elapsed directly, and the product and group naming helpers on host data. Guests,
 * purchases and tag requests live in the static SailPlay server, so tests use their own phones and
 * read only what was added past earlier tests.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Newtonsoft.Json.Linq;
using Plugin.App.Enums;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Workers;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Servers;
using Xunit;

namespace Plugin.Tests;

public class SailPlayTests
{
    [Fact]
    public void ScannedPhoneOrCardPutsTheSailPlayGuestOnTheOrder()
    {
        // With this scan rule, card:5500110 finds the guest by card 5500110, and the formatted
        // phone with a leading 8 finds the guest stored as 79161110010.
        using var harness = new Harness(x => x.ScanRule = @"^card:(\d+)$");
        Harness.SailPlay.Guests.Add(new SailPlayServer.Guest { Id = 1001, Phone = "79161110010", Card = "5500110" });
        var byPhone = harness.AddOrder(100);
        var byCard = harness.AddOrder(100);

        Assert.True(harness.Front.ScanBarcode("8 (916) 111-00-10", byPhone));
        Assert.True(harness.Front.ScanBarcode("card:5500110", byCard));

        Assert.Equal(1001, harness.Resolve<IOrderUserService>().GetUserData(byPhone).Id);
        Assert.Equal(1001, harness.Resolve<IOrderUserService>().GetUserData(byCard).Id);
    }

    [Fact]
    public void UnknownGuestIsRegisteredOnlyWhenAutoRegistrationIsOn()
    {
        // With auto-registration on, an unknown phone is registered with type Auto and the scan
        // succeeds. With the default off, the scan fails, the cashier gets one message and no
        // guest is added.
        using (var harness = new Harness(x => x.AutoRegistrationEnabled = true))
        {
            Assert.True(harness.Front.ScanBarcode("79161110011", harness.AddOrder(100)));
            Assert.Contains(Harness.SailPlay.Guests, x => x.Phone == "79161110011" && x.RegistrationType == "Auto");
        }

        using (var harness = new Harness())
        {
            Assert.False(harness.Front.ScanBarcode("79161110012", harness.AddOrder(100)));
            Assert.Equal(new[] { "Гость не найден в SailPlay." }, harness.Front.Messages);
            Assert.DoesNotContain(Harness.SailPlay.Guests, x => x.Phone == "79161110012");
        }
    }

    [Fact]
    public void ValueThatIsNeitherPhoneNorCardIsReportedAndCheckinCodesAreLeftAlone()
    {
        using var harness = new Harness();
        var order = harness.AddOrder(100);

        Assert.False(harness.Front.ScanBarcode("hello", order));
        // A TOPPEN check-in code also returns false but adds no message, so Messages holds only
        // the one about hello.
        Assert.False(harness.Front.ScanBarcode("TOPPEN-42", order));

        Assert.Equal(new[] { "Значение 'hello' не было определено как телефон или карта." }, harness.Front.Messages);
    }

    [Fact]
    public void CheckInWorkerAddsTheGuestAndThenTheCheckInProduct()
    {
        using var harness = new Harness();
        Harness.SailPlay.Guests.Add(new SailPlayServer.Guest { Id = 1011, Phone = "79161110020", FirstName = "Олег" });
        var order = harness.AddOrder(100);
        // The scanned value waits on the order under the check-in key; the first run finds the
        // guest, puts them on the order and clears the key.
        order.ExternalData[OrderSendingExtensions.CheckInScannedValueKey] = ("79161110020", false);
        var worker = harness.Resolve<CheckInWorker>();

        worker.Elapsed();

        Assert.Equal(1011, harness.Resolve<IOrderUserService>().GetUserData(order).Id);
        Assert.Null(harness.Data(order, OrderSendingExtensions.CheckInScannedValueKey));

        // With the key set again and the guest already on the order, the second run adds exactly
        // one check-in product, commented with the guest's first name and phone.
        order.ExternalData[OrderSendingExtensions.CheckInScannedValueKey] = ("79161110020", false);
        worker.Elapsed();

        var checkIn = Assert.Single(harness.Order(order.Id).ProductItems, x => x.Product == harness.CheckInProduct);
        Assert.Equal("Check-in: Олег 79161110020", checkIn.Comment);
    }

    [Fact]
    public void TagsWorkerReadsBothCategoriesAnew()
    {
        using var harness = new Harness();
        // Empties the static queue of whatever earlier starts or tests requested, so only the two
        // runs below are counted.
        while (Harness.SailPlay.TagRequests.TryDequeue(out _))
        {
        }

        harness.Resolve<TagsWorker>().Elapsed();
        harness.Resolve<TagsWorker>().Elapsed();

        // Each run asks for Visible then Manual, with nothing cached from the run before.
        Assert.Equal(new[] { "Visible", "Manual", "Visible", "Manual" }, Harness.SailPlay.TagRequests);
    }

    [Fact]
    public void ClosedOrdersAreSentOnceAndASplitOrderOnceForItsGroup()
    {
        using var harness = new Harness();
        var orderUserService = harness.Resolve<IOrderUserService>();
        var guest = new UserData { Id = 1021, Phone = "79161110030" };
        // Adds a closed order of one Coffee line with the guest and, when parentId is given, marks
        // it as part of that split.
        Order Closed(decimal price, string parentId = null)
        {
            var order = harness.AddOrder(price, OrderStatus.Closed);
            orderUserService.AddUser(order, guest, CheckInType.Phone, notifyCashier: false);
            if (parentId != null)
            {
                order.ExternalData[OrderSendingExtensions.SplitParentIdKey] = (parentId, false);
            }

            return order;
        }

        var whole = Closed(150);
        var split = new[] { Closed(100, "parent-1"), Closed(200, "parent-1") };
        // An open order with the same guest, which must never be sent.
        orderUserService.AddUser(harness.AddOrder(90), guest, CheckInType.Phone, notifyCashier: false);
        var before = Harness.SailPlay.Purchases.Count;
        var worker = harness.Resolve<SendOrdersWorker>();

        worker.Elapsed();
        // The second run sends nothing new, since every closed order is already marked sent.
        worker.Elapsed();

        var purchases = Harness.SailPlay.Purchases.Skip(before).ToList();
        // The whole order is sent under its own Id, and the two split orders once under parent-1.
        // That purchase has one cart line per child order, priced 100 and 200.
        Assert.Equal(new[] { whole.Id.ToString(), "parent-1" }, purchases.Select(x => (string)x["OrderNum"]));
        Assert.Equal(new[] { 100m, 200m }, ((JArray)purchases[1]["Cart"]).Select(x => (decimal)x["price"]));
        // Every closed order, split or not, ends with the sent key read as True.
        Assert.All(split.Append(whole), x => Assert.Equal("True", harness.Data(x, OrderSendingExtensions.SentKey)));
    }

    [Fact]
    public void CardLengthFollowsTheConfiguredRange()
    {
        using (var harness = new Harness())
        {
            var validate = harness.Resolve<IValidateService>();
            // By default ten digits pass, while eleven digits or any letters fail.
            Assert.True(validate.Card("1234567890"));
            Assert.False(validate.Card("12345678901"));
            Assert.False(validate.Card("12ab"));
        }

        // The range 8-12 is inclusive at both ends: lengths 8 and 12 pass, 7 and 13 fail.
        using (var harness = new Harness(x => x.RangeCountCharCardNumber = "8-12"))
        {
            var validate = harness.Resolve<IValidateService>();
            Assert.True(validate.Card("12345678"));
            Assert.True(validate.Card("123456789012"));
            Assert.False(validate.Card("1234567"));
            Assert.False(validate.Card("1234567890123"));
        }
    }

    [Fact]
    public void PhonesAndCheckinCodesAreTold()
    {
        using var harness = new Harness();
        var validate = harness.Resolve<IValidateService>();

        // A formatted +7 number and a plain 8 number pass; ten digits, or eleven starting with 6,
        // fail.
        Assert.True(validate.Phone("+7 (916) 111-00-10"));
        Assert.True(validate.Phone("89161110010"));
        Assert.False(validate.Phone("9161110010"));
        Assert.False(validate.Phone("69161110010"));
        Assert.True(validate.QuickCheckin("YAQR1"));
        Assert.False(validate.QuickCheckin("QR1"));
        Assert.True(validate.ToppenCheckin("TOPPEN-1"));
        Assert.False(validate.ToppenCheckin("YAQR1"));
    }

    [Fact]
    public void ProductsAndGroupsAreNamedAndFilteredByTheHostRestaurantSections()
    {
        // A bare Front with no data folder and no plug-in, so the extension methods are checked on
        // host data alone.
        var front = new Front(null);
        var hall = new RestaurantSection { Name = "Зал" };
        front.TerminalsGroupSections.Add(hall);
        var soup = new Product { Name = "Суп", Number = "201", Sections = { hall } };
        var beer = new Product { Name = "Пиво", Number = "301", Sections = { new RestaurantSection { Name = "Бар" } } };
        var kitchen = new ProductGroup { Name = "Кухня", Number = "2", Products = { soup } };
        var menu = new ProductGroup { Name = "Меню", Number = "1", Groups = { kitchen } };
        front.Products.AddRange(new[] { soup, beer });
        front.Groups.AddRange(new[] { menu, kitchen, new ProductGroup { Name = "Напитки", Number = "3", Products = { beer } } });

        // Only soup is in a section of the terminal group. Menu is kept because its nested kitchen
        // group holds soup, and the third group, holding only the bar's beer, is dropped.
        Assert.Equal(new[] { soup }, front.GetProductsByHostRestaurant());
        Assert.Equal(new[] { menu, kitchen }, front.GetProductGroupsByHostRestaurant());

        var byId = new ProductSendSettings { SendingById = true, Brand = "Кофейня" };
        // With SendingById the name prefix is the brand and the SKU is the Id. Otherwise both use
        // the product or group Number, as [201] and 201 show.
        Assert.Equal("[Кофейня] Суп", soup.GetSailPlayProductName(byId));
        Assert.Equal(soup.Id.ToString(), soup.GetSailPlayProductSku(true));
        Assert.Equal("[201] Суп", soup.GetSailPlayProductName(new ProductSendSettings()));
        Assert.Equal("201", soup.GetSailPlayProductSku(false));
        Assert.Equal("[2] Кухня", kitchen.GetSailPlayProductGroupName(new ProductSendSettings()));
        Assert.Equal(kitchen.Id.ToString(), kitchen.GetSailPlayProductGroupSku(true));
    }
}
