using System;

namespace YandexPay.Sdk.Exceptions;

/// <summary>The operation was cancelled (by the user, or for want of its data).</summary>
public class CancellationOperationException : Exception
{
    /// <summary>
    /// AddYPaymentItem catches this and removes any Yandex Pay payment already on the order.
    /// </summary>
    public CancellationOperationException(string message) : base(message)
    {
    }
}
