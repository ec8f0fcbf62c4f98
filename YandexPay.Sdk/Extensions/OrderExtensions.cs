/*
 * Writes the Yandex Pay token's client id and the quick-pay id into an order's external data under
 * fixed keys, through the external data service the caller passes.
 */
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;

namespace YandexPay.Sdk.Extensions;

public static class OrderExtensions
{
    /// <summary>The iiko client bound to the order's payment token.</summary>
    public const string TokenClientIdKey = "sdk.YPayTokenClientId";

    /// <summary>The payment token of the order's quick-pay session.</summary>
    public const string QuickPayIdKey = "sdk.QuickPayId";

    /// <summary>
    /// Writing an empty string removes the key, because the external data service deletes on an
    /// empty value.
    /// </summary>
    public static void ClearTokenClientId(this IOrder order, IExternalDataService externalDataService) =>
        externalDataService.SetOrderExternalData(TokenClientIdKey, "", order);

    /// <summary>
    /// A null or empty clientId also removes the key, as ClearTokenClientId does. Values are
    /// written private and without cache options.
    /// </summary>
    public static void SetTokenClientId(this IOrder order, string clientId, IExternalDataService externalDataService) =>
        externalDataService.SetOrderExternalData(TokenClientIdKey, clientId, order);

    public static void SetQuickPayId(this IOrder order, string quickPayId, IExternalDataService externalDataService) =>
        externalDataService.SetOrderExternalData(QuickPayIdKey, quickPayId, order);
}
