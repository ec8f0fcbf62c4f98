using System;
using System.Collections.Generic;
using YandexPay.Sdk.Models;

namespace Plugin.App.Models.Configs;

/// <summary>The plug-in's configuration, kept on the configuration server.</summary>
public class SailPlayPluginConfig
{
    /// <summary>
    /// When set, IsUseOrder is false for every order, whatever guest is on it.
    /// </summary>
    public bool PluginDisabled { get; set; }

    /// <summary>A scanned guest that SailPlay does not know is registered there.</summary>
    public bool AutoRegistrationEnabled { get; set; }

    /// <summary>After the check-in product is added, the check-in value the waiter scanned is removed from the order.</summary>
    public bool ClearLastCheckInOnOrderForCheckInData { get; set; }

    /// <summary>Length of a card number: "10" (up to 10 digits) or a range such as "8-12".</summary>
    public string RangeCountCharCardNumber { get; set; }

    public bool DarkMode { get; set; }

    /// <summary>A regular expression that picks the phone or card out of a scan (its first group, if it has one).</summary>
    public string ScanRule { get; set; }

    public string SailPlayUrl { get; set; }
    public string SailPlayToken { get; set; }
    public string StoreDepartmentId { get; set; }

    /// <summary>The payment type of SailPlay points.</summary>
    public Guid PointPaymentTypeId { get; set; }

    /// <summary>
    /// These sub-objects start non-null, so a configuration stored without these sections still
    /// reads. A stored null replaces them.
    /// </summary>
    public ProductSendSettings SendSettings { get; set; } = new();
    public CashierlessPaymentConfiguration CashierlessPaymentConfiguration { get; set; } = new();
    /// <summary>
    /// PluginModule registers this object for Yandex Pay's services, and FrontPlugin's scanner
    /// dialog overwrites it.
    /// </summary>
    public YPayConfiguration YaPayConfig { get; set; } = new();
}

public class CashierlessPaymentConfiguration
{
    /// <summary>Payment types that may stay in an order paid without a cashier.</summary>
    public List<Guid> CombineAllowedPaymentTypeIds { get; set; } = new();
}
