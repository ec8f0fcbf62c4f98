/*
 * Builds a host Front in a fresh temp folder with a cashier user, payment types and products. It
 * writes a plug-in configuration that points at the three static servers, publishes it, and only
 * then constructs EntryPoint. Tests reach plug-in services through Resolve and host data through
 * Front. The servers and the server-url environment variable are process-wide, so the assembly
 * turns off test parallelization, and data added by one test stays visible to later ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Newtonsoft.Json;
using Plugin;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Servers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests;

/// <summary>The host stand-in with the plug-in started on it (as iikoFront does after its licence check) and the server stand-ins.</summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// Static, so one instance serves every Harness and test: guests, QR codes, sessions, purchases
    /// and tag requests added by one test remain for the next.
    /// </summary>
    public static readonly ConfigurationServer ConfigurationServer = new();
    public static readonly SailPlayServer SailPlay = new();
    public static readonly YandexPayServer YandexPay = new();

    /// <summary>
    /// configure edits the defaults after they are set and before the configuration is published.
    /// withYandexPayType false leaves out the one type that carries a PaymentSystemKey.
    /// </summary>
    public Harness(Action<SailPlayPluginConfig> configure = null, bool withYandexPayType = true)
    {
        // A new Guid folder keeps each harness's data storage apart from the others.
        Front = new Front(Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString()));
        Front.UsersByPin[new GeneralConstantsService().IikoUserPin] = "Кассир";
        Front.PaymentTypes.AddRange(new[] { Cash, Points, Card });
        if (withYandexPayType)
        {
            Front.PaymentTypes.Add(YandexPayType);
        }

        Front.Products.AddRange(new[] { Coffee, CheckInProduct });
        Front.Install();

        // Points becomes the point payment type, which is why point payments survive a cashierless
        // payment in CashierlessTests.
        Config = new SailPlayPluginConfig
        {
            SailPlayUrl = SailPlay.Url,
            SailPlayToken = SailPlay.Token,
            PointPaymentTypeId = Points.Id,
            YaPayConfig = { ApiUrl = YandexPay.Url, ApiKey = YandexPay.ApiKey }
        };
        // Card joins the combine-allowed types, so a card item is kept beside the Yandex Pay item
        // while Cash is removed.
        Config.CashierlessPaymentConfiguration.CombineAllowedPaymentTypeIds.Add(Card.Id);
        configure?.Invoke(Config);
        SetConfiguration(Config);
        Environment.SetEnvironmentVariable(RemoteConfigurationService<SailPlayPluginConfig>.ServerUrlSetting, ConfigurationServer.Url);
        // EntryPoint is created last, after its configuration is published and the configuration
        // server address is in the environment.
        Plugin = new EntryPoint();
    }

    public Front Front { get; }
    public EntryPoint Plugin { get; }
    public SailPlayPluginConfig Config { get; }
    /// <summary>
    /// Property initializers run before the constructor body, so these objects already exist when
    /// the constructor adds them to Front.
    /// </summary>
    public PaymentType Cash { get; } = new() { Name = "Наличные" };
    public PaymentType Points { get; } = new() { Name = "Баллы SailPlay" };
    public PaymentType Card { get; } = new() { Name = "Банковская карта" };
    public PaymentType YandexPayType { get; } = new() { Name = "Yandex Pay", PaymentSystemKey = "YandexPay_QuickPayment" };
    public Product Coffee { get; } = new() { Name = "Кофе", Number = "101" };
    public Product CheckInProduct { get; } = new() { Name = "Check-in", Number = "13579024680135790123" };

    /// <summary>
    /// Each call replaces the JSON stored under the component key, paired with the component token;
    /// StartTests uses it to change a running plug-in's configuration.
    /// </summary>
    public static void SetConfiguration(SailPlayPluginConfig config) =>
        ConfigurationServer.Configurations[new GeneralConstantsService().ComponentKey] = (new GeneralConstantsService().ComponentToken, JsonConvert.SerializeObject(config));

    public T Resolve<T>() => Plugin.Container.Resolve<T>();

    /// <summary>
    /// Numbers orders 1, 2, 3… from the current count, gives each one Coffee line at the given
    /// price, and marks it as last changed on this terminal. Passing order lets a subtype such as
    /// DeliveryOrder be added.
    /// </summary>
    public Order AddOrder(decimal price, OrderStatus status = OrderStatus.New, Order order = null)
    {
        order ??= new Order();
        order.Number = Front.Orders.Count + 1;
        order.Status = status;
        order.LastChangedTerminalId = Front.Terminal.Id;
        order.ProductItems.Add(new OrderProductItem { Product = Coffee, Price = price });
        Front.Orders.Add(order);
        return order;
    }

    /// <summary>Calls the plug-in's YandexQuickPay operation through the host, as another plug-in does.</summary>
    public T Call<T>(string operation, object content) =>
        JsonConvert.DeserializeObject<T>(Front.CallExternalOperation("YandexQuickPay", operation, JsonConvert.SerializeObject(content), "test"));

    /// <summary>
    /// Single throws unless exactly one order has this id.
    /// </summary>
    public Order Order(Guid id) => Front.Orders.Single(x => x.Id == id);

    public string Data(Order order, string key) => Front.TryGetOrderExternalDataByKey(order, key);

    /// <summary>Waits for what the plug-in does on another thread.</summary>
    public static void WaitFor(Func<bool> condition)
    {
        // At most 100 checks 50 ms apart, about five seconds; on timeout it returns without
        // failing.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
    }

    public void Dispose() => Plugin.Dispose();
}
