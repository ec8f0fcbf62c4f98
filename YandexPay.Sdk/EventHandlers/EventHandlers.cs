using System;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using YandexPay.Sdk.Interfaces;

namespace YandexPay.Sdk.EventHandlers;

/// <summary>Quick check-in: a Yandex Pay code (YAQR…) scanned in the order window starts the session and checks the guest in.</summary>
[Precreation]
public sealed class QuickCheckinBarcodeHandler : IEventsHandler, IDisposable
{
    private readonly IYPayService _yPayService;
    private readonly IDisposable _subscription;

    public QuickCheckinBarcodeHandler(INotificationService notificationService, IYPayService yPayService)
    {
        _yPayService = yPayService;
        _subscription = notificationService.OrderEditBarcodeScanned.Subscribe(OnBarcodeScanned);
    }

    /// <summary>
    /// Only scans starting with "YAQR" are taken; null and other values return false untouched.
    /// </summary>
    private bool OnBarcodeScanned((string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager) args)
    {
        if (args.ScanValue?.StartsWith("YAQR") != true)
        {
            return false;
        }

        // Shown before StartSession, which blocks on the HTTP call.
        args.ViewManager.ChangeProgressBarMessage("Открытие сессии быстрой оплаты Yandex Pay.");
        // tryCheckin adds the session's guest to the order. The result is whether the session
        // started.
        return _yPayService.StartSession(args.Order, args.ScanValue, args.OperationService, tryCheckin: true);
    }

    /// <summary>
    /// Ends the barcode subscription.
    /// </summary>
    public void Dispose() => _subscription.Dispose();
}

/// <summary>Handler of the host's screen changes; a plug-in that does not need it leaves it out of its handlers.</summary>
public sealed class ScreenChangeHandler : IEventsHandler, IDisposable
{
    /// <summary>
    /// Holds nothing, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
