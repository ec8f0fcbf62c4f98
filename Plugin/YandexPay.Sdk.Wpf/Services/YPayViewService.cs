/*
 * Tells the cashier, through a dialog service notification, that the guest is paying the order
 * with Yandex Pay and that the payment will be added to it.
 */
using Plugin.Sdk.Wpf.Interfaces;
using YandexPay.Sdk.Interfaces;

namespace YandexPay.Sdk.Wpf.Services;

public sealed class YPayViewService : IYPayViewService
{
    private readonly IDialogService _dialogService;

    public YPayViewService(IDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    public void ShowPaymentConfirmView() =>
        _dialogService.ShowNotification("Yandex Pay", "Гость оплачивает заказ через Yandex Pay: оплата будет добавлена в заказ.", "OK");
}
