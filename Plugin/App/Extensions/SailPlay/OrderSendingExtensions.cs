using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Params;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.Globals;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions.SailPlay;

/// <summary>What the plug-in keeps on an order about sending it to SailPlay.</summary>
public static class OrderSendingExtensions
{
    /// <summary>The order was sent to SailPlay.</summary>
    public const string SentKey = "sailplay.OrderSent";

    /// <summary>The order split from another one: the id of the order it was split from.</summary>
    public const string SplitParentIdKey = "sailplay.SplitParentId";

    /// <summary>The value the waiter's app scanned for a check-in.</summary>
    public const string CheckInScannedValueKey = "lorneno.iikowaiter.checkinscannedvalue";

    /// <summary>The order is one for SailPlay: the plug-in is on and a SailPlay guest is on the order.</summary>
    public static bool IsUseOrder(this IOrder order, SailPlayPluginConfig config) =>
        !config.PluginDisabled && !string.IsNullOrEmpty(PluginGlobals.ExternalDataService.TryGetOrderExternalData(OrderUserService.UserDataKey, order));

    /// <summary>Sent, or a part of a split order, which goes with its group (<see cref="ShouldSendSplitOrder"/>).</summary>
    public static bool IsSent(this IOrder order, IExternalDataService externalDataService, ILogger logger)
    {
        // A split part counts as sent here even when it is not marked, because it goes out with
        // its group. ShouldSendSplitOrder is the check that still picks it up.
        if (order.GetParentId(externalDataService) != null)
        {
            logger.Verbose("Заказ {Num}:{Id} отправляется вместе с разделенными заказами", order.Number, order.Id);
            return true;
        }

        return IsMarkedSent(order, externalDataService);
    }

    /// <summary>
    /// True only for a split part that is not yet marked. IsSent reports such a part as sent, so
    /// this check keeps it from being skipped.
    /// </summary>
    public static bool ShouldSendSplitOrder(this IOrder order, IExternalDataService externalDataService) =>
        order.GetParentId(externalDataService) != null && !IsMarkedSent(order, externalDataService);

    /// <summary>
    /// A null value and an empty value both read as no parent.
    /// </summary>
    public static string GetParentId(this IOrder order, IExternalDataService externalDataService) =>
        externalDataService.TryGetOrderExternalData(SplitParentIdKey, order) is { Length: > 0 } parentId ? parentId : null;

    /// <summary>Marks the order as sent; with <paramref name="isSplit"/>, every order of its split group.</summary>
    public static void MarkAsSentWithSplit(this IOrder order, IExternalDataService externalDataService, ILogger logger,
        IOrderSplitService orderSplitService, IOperationService operationService, bool isSplit)
    {
        // Without isSplit only this order is marked. GetSplitOrders also returns the order alone
        // when it was not split, so an order that was never split gets exactly one mark either
        // way.
        foreach (var sent in isSplit ? orderSplitService.GetSplitOrders(order) : new[] { order })
        {
            // The value is stored as bool's text ("True"), the same string IsMarkedSent compares
            // against. Any other text reads back as not sent.
            externalDataService.SetOrderExternalData(SentKey, true.ToString(), sent, new ExternalDataCacheOptions { OperationService = operationService });
            logger.Information("Заказ {Num}:{Id} отмечен отправленным в SailPlay", sent.Number, sent.Id);
        }
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "true" written elsewhere does not count as
    /// sent.
    /// </summary>
    private static bool IsMarkedSent(IOrder order, IExternalDataService externalDataService) =>
        externalDataService.TryGetOrderExternalData(SentKey, order) == true.ToString();

    /// <summary>The order's products as SailPlay's cart, by the SKUs and names of the sending settings.</summary>
    public static IReadOnlyList<CartItem> GetProducts(this IEnumerable<IOrderItem> items, ProductSendSettings settings) =>
        items.OfType<IOrderProductItem>().Where(x => !x.Deleted).Select(x => new CartItem
        {
            Sku = x.Product.GetSailPlayProductSku(settings.SendingById),
            Name = x.Product.GetSailPlayProductName(settings),
            Quantity = x.Amount,
            Price = x.Price
        }).ToList();

    /// <summary>Removes the check-in value the waiter's app left on the order.</summary>
    public static void DeleteClientExternalData(this IOrder order) =>
        PluginGlobals.OperationService.DeleteOrderExternalData(CheckInScannedValueKey, order, PluginGlobals.Credentials);
}
