/*
 * Backs SailPlay sending: the send settings come from the remote configuration, the check-in
 * product is added to an order with the guest in its comment, split orders are grouped by the
 * parent id in their external data, and the points payment type is found by its configured id.
 * LoyaltySailPlayService joins these: it reads the order's guest, the settings and the split
 * group, then sends one purchase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Services;

public sealed class SailPlayBasketService : ISailPlayBasketService
{
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    public SailPlayBasketService(RemoteConfigurationService<SailPlayPluginConfig> configurationService)
    {
        _configurationService = configurationService;
    }

    /// <summary>
    /// The configuration is read on each call, so a saved change applies to the next order sent.
    /// </summary>
    public ProductSendSettings GetSendingSettings() => _configurationService.Get().SendSettings;
}

public sealed class OrderProductCommentService : IOrderProductCommentService
{
    /// <summary>The article of the check-in product.</summary>
    public const string CheckInProductNumber = "13579024680135790123";

    private readonly ICredentials _credentials;

    public OrderProductCommentService(ICredentials credentials)
    {
        _credentials = credentials;
    }

    public void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData)
    {
        // Without a product of this article, an InvalidOperationException naming it is raised
        // before any edit session is opened, so the order stays unchanged.
        var product = operationService.GetAllProducts().FirstOrDefault(x => x.Number == CheckInProductNumber)
                      ?? throw new InvalidOperationException($"Нет блюда Check-in с артикулом {CheckInProductNumber}");
        // The item and its comment go into one edit session and are submitted together.
        var editSession = operationService.CreateEditSession();
        var item = editSession.AddOrderProductItem(1, product, order);
        // For a guest named Anna with phone 79001234567 the comment is "Check-in: Anna
        // 79001234567"; with no phone, Trim drops the trailing space, giving "Check-in: Anna".
        editSession.ChangeOrderItemComment($"Check-in: {userData.FirstName} {userData.Phone}".Trim(), item, order);
        operationService.SubmitChanges(editSession, _credentials);
    }
}

public sealed class LoyaltySailPlayService : ILoyaltySailPlayService
{
    private readonly SailPlayClient _client;
    private readonly IOrderUserService _orderUserService;
    private readonly IOrderSplitService _orderSplitService;
    private readonly ISailPlayBasketService _basketService;
    private readonly IExternalDataService _externalDataService;

    public LoyaltySailPlayService(SailPlayClient client, IOrderUserService orderUserService, IOrderSplitService orderSplitService,
        ISailPlayBasketService basketService, IExternalDataService externalDataService)
    {
        _client = client;
        _orderUserService = orderUserService;
        _orderSplitService = orderSplitService;
        _basketService = basketService;
        _externalDataService = externalDataService;
    }

    public PurchaseResponceContent SendOrder(IOrder order)
    {
        // An order with no guest stops here instead of sending a purchase without a phone or card.
        var guest = _orderUserService.GetUserData(order) ?? throw new InvalidOperationException($"В заказе {order.Number} нет гостя SailPlay");
        var settings = _basketService.GetSendingSettings();
        // OrderNum is the split parent id for a part of a split order, so all parts report one
        // number; otherwise it is the order's own id. The cart joins the non-deleted products of
        // every order in the group: parts with 2 and 3 products give one cart of 5 lines.
        return _client.NewPurchase(new Dictionary<CalcParam, object>
        {
            [CalcParam.OrderNum] = order.GetParentId(_externalDataService) ?? order.Id.ToString(),
            [CalcParam.Phone] = guest.Phone,
            [CalcParam.Card] = guest.Card,
            [CalcParam.Cart] = _orderSplitService.GetSplitOrders(order).SelectMany(x => x.Items.GetProducts(settings)).ToList()
        });
    }
}

public sealed class OrderSplitService : IOrderSplitService
{
    private readonly IOperationService _operationService;
    private readonly IExternalDataService _externalDataService;

    public OrderSplitService(IOperationService operationService, IExternalDataService externalDataService)
    {
        _operationService = operationService;
        _externalDataService = externalDataService;
    }

    public IReadOnlyList<IOrder> GetSplitOrders(IOrder order)
    {
        var parentId = order.GetParentId(_externalDataService);
        // Without a parent id the order is a group of one; otherwise the group is every order the
        // operation service returns with the same parent id.
        return parentId == null
            ? new[] { order }
            : _operationService.GetOrders().Where(x => x.GetParentId(_externalDataService) == parentId).ToList();
    }
}

public sealed class OrderPaymentService : IOrderPaymentService
{
    private readonly IOperationService _operationService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    public OrderPaymentService(IOperationService operationService, RemoteConfigurationService<SailPlayPluginConfig> configurationService)
    {
        _operationService = operationService;
        _configurationService = configurationService;
    }

    /// <summary>
    /// Null when no payment type has the configured id; the configuration is read again for each
    /// payment type compared.
    /// </summary>
    public IPaymentType GetPointPaymentType() =>
        _operationService.GetPaymentTypes().FirstOrDefault(x => x.Id == _configurationService.Get().PointPaymentTypeId);
}
