/*
 * Handles codes read from a COM scanner so that an order can be paid through Yandex Pay without a
 * cashier. Each scan goes to CashierlessPaymentScanned, which uses ValidateScan to accept only
 * prefixed JSON codes, finds the matching open order, removes payments that may not be combined
 * with Yandex Pay, then starts a Yandex Pay session, adds its payment item and pays the order.
 * Failures at the order lookup, payment removal, payment item and general payment steps are
 * published to QuickPayFailedPaymentEvents with a reason code. The scanner subscription made in
 * the constructor lasts until Dispose.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Serilog;
using YandexPay.Sdk.Events;
using YandexPay.Sdk.Interfaces;

namespace Plugin.App.EventsHandlers;

[Precreation]
public class CashierlessPaymentHandler : Plugin.Sdk.Interfaces.IEventsHandler, IDisposable
{
    private readonly ILogger _logger;
    private readonly RemoteConfigurationService<App.Models.Configs.SailPlayPluginConfig> _configurationService;
    private readonly IComScannerService _deviceService;
    private readonly ISoundService _soundService;
    private readonly IYPayService _yPayService;
    private readonly IOperationService _operationService;
    private readonly IOrderPaymentService _orderPaymentService;
    private readonly IDialogService _dialogService;
    private readonly Resto.Front.Api.Data.Security.ICredentials _credentials;

    /// <summary>
    /// The handler's only subscription, to the scanner stream; Dispose releases it, and until then
    /// every throttled scan runs the payment flow.
    /// </summary>
    private IDisposable _scanSubscription;
    
    public CashierlessPaymentHandler(
        ILogger logger,
        IComScannerService deviceService,
        IDialogService dialogService,
        IYPayService yPayService,
        IOperationService operationService,
        IOrderPaymentService orderPaymentService,
        Resto.Front.Api.Data.Security.ICredentials credentials,
        ISoundService soundService,
        RemoteConfigurationService<App.Models.Configs.SailPlayPluginConfig> configurationService)
    {
        _logger = logger;
        _deviceService = deviceService;
        _yPayService = yPayService;
        _operationService = operationService;
        _configurationService = configurationService;
        _orderPaymentService = orderPaymentService;
        _dialogService = dialogService;
        _credentials = credentials;
        _soundService = soundService;

        // Throttle passes a scan on only after 500 ms with no newer one, so of several scans read
        // in quick succession only the last is handled; an error from the scanner stream goes to
        // OnError and ends the subscription.
        _scanSubscription =
            _deviceService.ScanReceived
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(CashierlessPaymentScanned, OnError);
    }

    public void CashierlessPaymentScanned(string scan)
    {
        _logger.Information("[Оплата без кассира] Отсканирован код: {Scan}", scan);
        // A null result means the code belongs to some other use, so it is dropped with only a
        // verbose log and no failure event.
        var qrData = ValidateScan(scan);
        if (qrData is null)
        {
            //Не наш код.
            _logger.Verbose("[Оплата без кассира] Код не прошел валидацию");
            return;
        }

        // The id from the code matches either an order's own Id or, for delivery orders, its
        // DeliveryId; the first match in GetOrders wins.
        var order = _operationService.GetOrders()
            .FirstOrDefault(x => x.Id == qrData.OrderId
                                 || x is Resto.Front.Api.Data.Orders.IDeliveryOrder delivery &&
                                 delivery.DeliveryId == qrData.OrderId);
        if (order is null)
        {
            RxYandexPayEvents.QuickPayFailedPaymentEvents.Publish(qrData.OrderId, "PLUGIN.ORDER_NOT_FOUND");
            _logger.Error("[Оплата без кассира] Не найден заказ для оплаты без кассира {Num}:{Id}", qrData.OrderId);
            return;
        }

        _logger.Information("[Оплата без кассира] Найден заказ для оплаты без кассира {Num}:{Id}. {Delivery}",
            order.Number, order.Id, order is Resto.Front.Api.Data.Orders.IDeliveryOrder deliveryOrder
                ? $"DeliveryId: {deliveryOrder.DeliveryId}"
                : "Заказ зала");

        //Проходим по типам оплаты, чтобы удалить все лишнее.
        foreach (var item in order.Payments)
        {
            //Если это тип оплаты, который разрешен при оплате - пропускаем.
            if (_configurationService.Get().CashierlessPaymentConfiguration.CombineAllowedPaymentTypeIds
                .Contains(item.Type.Id))
            { 
                _logger.Information("[Оплата без кассира] В заказе остается тип оплаты {Item} на сумму {Sum}",
                    item.Type?.Name, item.Sum);
                continue;
            }

            //Если это бонусная оплата, то её так же нужно оставить.
            if (item.Type.Id == _orderPaymentService.GetPointPaymentType().Id)
            { 
                _logger.Information("[Оплата без кассира] В заказе остается бонусный тип оплаты {Item} на сумму {Sum}",
                    item.Type?.Name, item.Sum);
                continue;
            }

            //Удаляем лишний тип оплаты
            try
            {
                // The order is read again by Id before each deletion so the delete call gets its
                // current state after earlier deletions, while the loop still walks the payment
                // list of the order found above.
                order = _operationService.TryGetOrderById(order.Id);

                // External payment items are deleted through a separate call from ordinary ones.
                if (item.IsExternal)
                {
                    _logger.Information("[Оплата без кассира] Удаляем внешний тип оплаты: {Item}", item.Type?.Name);
                    _operationService.DeleteExternalPaymentItem(item, order, _credentials);
                }
                else
                {
                    _logger.Information("[Оплата без кассира] Удаляем тип оплаты: {Item}", item.Type?.Name);
                    _operationService.DeletePaymentItem(item, order, _credentials);
                }
            }
            catch (Exception e)
            {
                // One failed deletion stops the whole payment: no Yandex Pay session starts, and
                // payments already deleted stay deleted.
                RxYandexPayEvents.QuickPayFailedPaymentEvents.Publish(order.Id, "PLUGIN.DELETE_PAYMENTS_FAILED");
                _logger.Error(e, "[Оплата без кассира] Не удалось удалить тип оплаты из заказа: {Item} {Sum} {Status} {IsExternal}",
                    item.Type?.Name, item.Sum, item.Status, item.IsExternal);
                return;
            }
        }

        //Оплачиваем яндекс пэй
        _yPayService.StartSession(order, qrData.CpqrPayload, _operationService, false, false);
        // If the Yandex Pay item cannot be added, the failure is published and the order is not
        // paid.
        if (!_yPayService.AddYPaymentItem(order, _operationService))
        {
            _logger.Warning("[Оплата без кассира] Не удалось добавить тип оплаты");
            RxYandexPayEvents.QuickPayFailedPaymentEvents.Publish(order.Id, "PLUGIN.ADD_YAPAY_PAYMENT_FAILED");
            return;
        }

        try
        {
            // Read again so that PayOrder sees the order together with the Yandex Pay item just
            // added.
            order = _operationService.TryGetOrderById(order.Id);
            _operationService.PayOrder(order, true, _credentials);
            // The sound plays only after PayOrder returns without an exception; any message from
            // the sound service is shown as a warning for 3 seconds.
            _soundService.PlaySound(_configurationService.Get().YaPayConfig.SoundUrl, message =>
            {
                _operationService.AddWarningMessage(message, TimeSpan.FromSeconds(3));
            }, false);
            
            _dialogService.ShowNotification("Заказ оплачен", $"Заказ {order.Number} оплачен в зоне Я.Пэй\r\nВыдайте заказ", "OK");
        }
        catch (PaymentActionCancelledException e)
        {
            // Cancelled and failed payment actions are only logged; unlike the general catch
            // below, they publish no failure event.
            _logger.Error(e, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}", e.InnerException?.Message);
        }
        catch (PaymentActionFailedException e)
        {
            _logger.Error(e, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}", e.InnerException?.Message);
        }
        catch (Exception e)
        {
            RxYandexPayEvents.QuickPayFailedPaymentEvents.Publish(order.Id, "PLUGIN.PAYMENT_FAILED");
            _logger.Error(e, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}", e.InnerException?.Message);
        }
    }

    /// <summary>
    /// Проверило, что код принадлежит нам.
    /// Сниманает префикс
    /// Проверяет наличее данных для оплаты.
    /// </summary>
    /// <param name="scan">scan строка</param>
    private CashierlessQr? ValidateScan(string scan)
    {
        try
        {
            // For example, cpqr:{"order_id":"…","cpqr_payload":"…"} is accepted, while any scan
            // without the prefix is rejected as not ours.
            if (scan.StartsWith("cpqr:"))
                scan = scan.Substring("cpqr:".Length);
            else
                return null;

            // A body that is not valid JSON throws into the catch below and also yields null.
            var data = scan.GetObjectFromJson<CashierlessQr>();

            if (data is null)
                return null;

            // A code whose cpqr_payload is missing, empty or whitespace is rejected, since that
            // payload is what StartSession needs.
            if (string.IsNullOrWhiteSpace(data?.CpqrPayload))
                return null;
            
            return data;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to validate scan: {Scan}", scan);
            return null;
        }
        
    }

    private void OnError(Exception ex)
    {
        // The serial port name is read from the current configuration for the log; after this
        // error the stream has ended and no more scans reach the handler.
        _logger.WithoutSentry().Error(ex, "Failed to connect to the scanner for port {0}",
            _configurationService.Get().YaPayConfig.SerialPortName);
    }

    public void Dispose()
    {
        _scanSubscription?.Dispose();
    }

    
    /// <summary>
    /// The JSON body of the code after the prefix: order_id is matched against an order Id or
    /// DeliveryId, and cpqr_payload is passed to StartSession.
    /// </summary>
    private class CashierlessQr
    {
        [JsonProperty("order_id")] public Guid OrderId { get; set; }

        [JsonProperty("cpqr_payload")] public string CpqrPayload { get; set; }
    }
}
