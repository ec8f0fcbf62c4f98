using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Enums;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using YandexPay.Sdk.Models;

namespace Plugin.App.Interfaces;

/// <summary>The scanner of cashierless payment on a COM port.</summary>
public interface IComScannerService
{
    /// <summary>Each scan, a line the scanner sent.</summary>
    IObservable<string> ScanReceived { get; }

    /// <summary>The open port, or null.</summary>
    string ConnectedScannerPort { get; }

    /// <summary>
    /// The port names the OS reports. The list is empty when they cannot be read, never null.
    /// </summary>
    IReadOnlyList<string> GetAccessComPorts();

    /// <summary>Waits for one scan on the port; null when none came.</summary>
    string TestScanner(string portName, TimeSpan scanWaitingDuration, int bps = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One);

    /// <summary>Reads scans from this port from now on.</summary>
    void UpdateScannerSubscription(string portName, int bps = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One);

    /// <summary>
    /// True when this service already holds the port open, or when the port can be opened and
    /// closed again right now.
    /// </summary>
    bool IsPortAvailable(string portName, int bps = 115200);
}

public interface ISoundService
{
    Task<bool> PlaySound(string url, Action<string> onError, bool shouldThrow = false);

    Task<bool> DownloadSound(string url, Action<string> onError);
}

public interface IValidateService
{
    bool ToppenCheckin(string scannedCode);
    bool QuickCheckin(string scannedCode);
    bool Phone(string phoneNumber);
    bool Card(string cardNumber);
}

/// <summary>SailPlay guests.</summary>
public interface ISailPlayUserService
{
    /// <summary>
    /// By default each request waits 30 seconds and is retried twice.
    /// </summary>
    UserData GetUserData(string card, int timeoutSeconds = 30, int retryCount = 2);
    UserData GetUserDataByPhone(string phone, int timeoutSeconds = 30, int retryCount = 2);
    /// <summary>
    /// RegistrationType has only Auto, which is used for guests registered after a scan finds
    /// nobody.
    /// </summary>
    UserData CreateGuest(string phone, string card, RegistrationType registrationType);

    /// <summary>The tags of the category, cached unless <paramref name="forceUpdate"/>.</summary>
    IReadOnlyList<TagItem> GetCategoryTags(TagCategoryName categoryName, bool forceUpdate = false);
}

/// <summary>The SailPlay guest kept on an order.</summary>
public interface IOrderUserService
{
    UserData GetUserData(IOrder order);
    void AddUser(IOrder order, UserData userData, CheckInType checkInType, IOperationService operationService = null, bool notifyCashier = true);
}

public interface ISailPlayBasketService
{
    /// <summary>
    /// The brand and the id-or-code switch that GetProducts and the SailPlay naming extensions
    /// read.
    /// </summary>
    ProductSendSettings GetSendingSettings();
}

public interface IOrderProductCommentService
{
    /// <summary>Adds the check-in product with the guest in its comment.</summary>
    void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData);
}

public interface ILoyaltySailPlayService
{
    /// <summary>Sends the order (with the rest of its split group) to SailPlay as the guest's purchase.</summary>
    PurchaseResponceContent SendOrder(IOrder order);
}

public interface IOrderSplitService
{
    /// <summary>The orders split from the same order as this one; the order alone when it was not split.</summary>
    IReadOnlyList<IOrder> GetSplitOrders(IOrder order);
}

public interface IOrderPaymentService
{
    /// <summary>The payment type of SailPlay points.</summary>
    IPaymentType GetPointPaymentType();
}
