using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YandexPay.Sdk.Models;

/// <summary>The quick-payment data of an order, kept in its external data as this JSON.</summary>
public class YPayData
{
    public Guid OrderId { get; set; }
    public string CpqrPayload { get; set; }
    /// <summary>
    /// A non-empty id binds the token to that client and skips check-in.
    /// </summary>
    public Guid? ClientId { get; set; }
    public bool IsAddPaymentAutomatically { get; set; }
    public bool IsShowNotificationBeforeAddPayment { get; set; }

    /// <summary>
    /// This JSON is what is stored under YPayDataKey and read back by GetYPayData.
    /// </summary>
    public override string ToString() => JsonConvert.SerializeObject(this);
}

/// <summary>What another plug-in tells of the order's client (delivery address and the like), kept as it came.</summary>
public class ClientInformation
{
    public Guid OrderId { get; set; }

    /// <summary>
    /// Every JSON field other than OrderId lands here and is written back at the same level.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Details { get; set; }

    public override string ToString() => JsonConvert.SerializeObject(this);
}

public class ResultExternalCommand
{
    /// <summary>
    /// Starts as success; callbacks set false only on failure.
    /// </summary>
    public bool IsSuccess { get; set; } = true;
    public string ErrorMessage { get; set; }
}

public class YPayResponse<T>
{
    /// <summary>
    /// The HTTP status code. Data is null unless it is 2xx.
    /// </summary>
    public int StatusCode { get; set; }
    public T Data { get; set; }
}

public class StartSessionResponse
{
    /// <summary>The guest's loyalty value (phone or card) the merchant gave with the QR code.</summary>
    public string MerchantPayload { get; set; }
    public List<LoyaltyInfo> Loyalty { get; set; }
}

public class LoyaltyInfo
{
    public List<string> LoyaltyIds { get; set; }
}

public class YPayConfiguration
{
    /// <summary>The COM port of the cashierless payment scanner.</summary>
    public string SerialPortName { get; set; }

    /// <summary>The sound played when an order is paid without a cashier.</summary>
    public string SoundUrl { get; set; }

    public string ApiUrl { get; set; }
    public string ApiKey { get; set; }
}
