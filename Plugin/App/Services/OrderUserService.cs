/*
 * Keeps an order's SailPlay guest in the order's external data: the guest as JSON under
 * UserDataKey and the check-in type as its enum name, such as "Phone", under CheckInTypeKey.
 * GetUserData reads the guest back, and IsUseOrder in OrderSendingExtensions tests the same key to
 * decide whether an order is a SailPlay one.
 */
using System;
using Clients.SailPlay.Models;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Services;

/// <summary>The SailPlay guest of an order, kept in the order's external data.</summary>
public sealed class OrderUserService : IOrderUserService
{
    public const string UserDataKey = "sailplay.UserData";
    public const string CheckInTypeKey = "sailplay.CheckInType";

    private readonly IExternalDataService _externalDataService;
    private readonly IOperationService _operationService;
    private readonly ILogger _logger;

    public OrderUserService(IExternalDataService externalDataService, IOperationService operationService, ILogger logger)
    {
        _externalDataService = externalDataService;
        _operationService = operationService;
        _logger = logger;
    }

    public UserData GetUserData(IOrder order)
    {
        var json = _externalDataService.TryGetOrderExternalData(UserDataKey, order);
        // Empty or whitespace data reads as no guest, so null is returned.
        return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<UserData>(json);
    }

    public void AddUser(IOrder order, UserData userData, CheckInType checkInType, IOperationService operationService = null, bool notifyCashier = true)
    {
        // Both writes share these options, which carry the caller's operation service, null when
        // none was handed.
        var options = new ExternalDataCacheOptions { OperationService = operationService };
        _externalDataService.SetOrderExternalData(UserDataKey, JsonConvert.SerializeObject(userData), order, options);
        _externalDataService.SetOrderExternalData(CheckInTypeKey, checkInType.ToString(), order, options);
        _logger.Information("В заказ {Num}:{Id} добавлен гость SailPlay {UserId} ({CheckInType})", order.Number, order.Id, userData.Id, checkInType);

        // The warning goes through the caller's operation service when one was handed, the
        // injected one otherwise, and is shown for five seconds.
        if (notifyCashier)
        {
            (operationService ?? _operationService).AddWarningMessage($"В заказ {order.Number} добавлен гость {userData.FirstName} {userData.Phone}", TimeSpan.FromSeconds(5));
        }
    }
}
