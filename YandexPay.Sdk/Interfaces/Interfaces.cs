using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using YandexPay.Sdk.Models;

namespace YandexPay.Sdk.Interfaces;

/// <summary>Yandex Pay quick payment of iiko orders.</summary>
public interface IYPayService
{
    /// <summary>Registers the YandexQuickPay external operations.</summary>
    void Start();

    /// <summary>
    /// True only when Yandex Pay accepted the session and the data was saved on the order; false on
    /// any failure.
    /// </summary>
    bool StartSession(IOrder order, string cpqrPayload, IOperationService operationService, bool showNotificationBeforeAddPayment = true, bool tryCheckin = false);

    bool AddYPaymentItem(IOrder order, IOperationService operationService, IViewManager viewManager = null);

    /// <summary>
    /// Null on any failure, and the payment processor then refuses the payment.
    /// </summary>
    string AddYOrderId(IOrder order, Guid transactionId, IOperationService operationService);

    /// <summary>
    /// The order's CpqrPayload, or null when none is stored or it cannot be read.
    /// </summary>
    string GetToken(IOrder order, IOperationService operationService);

    string GetOrderId(IOrder order, IOperationService operationService);
}

/// <summary>The Yandex Pay API.</summary>
public interface IYPayClient
{
    /// <summary>
    /// Never throws for a non-2xx status; check StatusCode.
    /// </summary>
    YPayResponse<StartSessionResponse> StartSession(string paymentToken, string cpqrPayload);

    /// <summary>The Yandex order id of the payment transaction.</summary>
    string GetTransactionId(Guid transactionId, Guid orderId);
}

public interface IYPayViewService
{
    void ShowPaymentConfirmView();
}
