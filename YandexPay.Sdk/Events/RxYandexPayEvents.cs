/*
 * A process-wide stream of failed Yandex Pay quick payments. Publish pushes an order id and
 * failure code through a Reactive Extensions Subject to every current subscriber; a subscriber
 * that joins later does not receive earlier events.
 */
using System;
using System.Reactive.Subjects;

namespace YandexPay.Sdk.Events;

public static class RxYandexPayEvents
{
    /// <summary>Quick payments that failed: the order and the failure's code.</summary>
    public static QuickPayFailedPaymentEvent QuickPayFailedPaymentEvents { get; } = new();
}

public sealed class QuickPayFailedPaymentEvent : IObservable<(Guid OrderId, string Code)>
{
    private readonly Subject<(Guid OrderId, string Code)> _events = new();

    public void Publish(Guid orderId, string code) => _events.OnNext((orderId, code));

    public IDisposable Subscribe(IObserver<(Guid OrderId, string Code)> observer) => _events.Subscribe(observer);
}
