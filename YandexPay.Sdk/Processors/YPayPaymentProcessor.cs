/*
 * Host payment processor for the YandexPay_QuickPayment payment system. When the host pays with
 * it, Pay asks the Yandex Pay service to record the Yandex order id of the transaction on the
 * order. If no id comes back, the payment fails.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using YandexPay.Sdk.Interfaces;

namespace YandexPay.Sdk.Processors;

/// <summary>The payment system of Yandex Pay quick payments: paying records the Yandex order id on the order.</summary>
public sealed class YPayPaymentProcessor : IExternalPaymentProcessor
{
    private readonly IYPayService _yPayService;

    public YPayPaymentProcessor(IYPayService yPayService)
    {
        _yPayService = yPayService;
    }

    public string PaymentSystemKey => "YandexPay_QuickPayment";

    public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IOperationService operationService, IViewManager viewManager)
    {
        // Only a null id fails the payment; an empty string passes. The exception's message names
        // the order number.
        if (_yPayService.AddYOrderId(order, transactionId, operationService) == null)
        {
            throw new PaymentActionFailedException($"Yandex Pay did not confirm the payment of order {order.Number}.");
        }
    }
}
