/*
 * Runs quick-pay sessions for front orders. Session data is kept as JSON in each order's external
 * data. Sessions are opened through the YPay client, with an optional loyalty check-in. The
 * matching external payment item is added to or removed from the order. Start registers four
 * external operations whose callbacks lead into StartSession, RemoveYToken, the payment type
 * lookup and client-info storage, and Dispose releases those registrations. State shared between
 * calls lives in the order's external data under the key constants and in one app cache entry for
 * the payment type id. Many public methods log and swallow exceptions, returning null or false
 * instead.
 */
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.UI;
using Serilog;
using YandexPay.Sdk.Exceptions;
using YandexPay.Sdk.Extensions;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Models;
using System;
using System.Linq;
using System.Reactive.Disposables;

namespace YandexPay.Sdk.Services;

/// <summary>
/// Implements IYPayService. IDisposable is used to release the external operation registrations
/// that Start collects.
/// </summary>
public class YPayService : IYPayService, IDisposable
{
    #region Ключи

    /// <summary>
    /// Ключ для поиска YPayData в ExternalData
    /// </summary>
    public const string YPayDataKey = "sdk.YPayData";
    
    /// <summary>
    /// Ключ для поиска YOrderId в ExternalData
    /// </summary>
    public const string YPayOrderIdKey = "sdk.YPayOrderId";
    
    /// <summary>
    /// Флаг использования Ypay в заказе,  нужен для быстрого определения для смены способа оплаты при смене конфигурации в объединенной сети
    /// </summary>
    public const string UseYPayAttributeKey = "sdk.UseYPayAttribute";
    
    /// <summary>
    /// Ключ для поиска информации о клиенте в ExternalData
    /// </summary>
    public const string ClientInformationKey = "sdk.ClientInformation";
    
    /// <summary>
    /// Флаг отправки адресной информации при оплате заказа,  нужен для определения необходимости отправки доставки
    /// </summary>
    public const string IsSendClientInformationKey = "sdk.IsSendClientInformation";
    
    #endregion

    #region  Имена Внешних операций
    
    /// <summary>
    /// Start registers each operation name below under ServiceName, and external callers reach a
    /// handler by that pair of service and operation name.
    /// </summary>
    public const string GetPaymentTypeIdOperationName = "GetPaymentTypeId";

    public const string AddTokenOperationName = "AddTokenToOrder";
    
    public const string RemoveTokenOperationName = "RemoveTokenToOrder";
    
    public const string SendClientInformationOperationName = "SendClientInfo";
    
    /// <summary>
    /// Service name shared by all four registrations made in Start.
    /// </summary>
    public const string ServiceName = "YandexQuickPay";
    
    #endregion
    
    private readonly ILogger _logger;
    private readonly IExternalDataService _externalDataService;
    private readonly IOperationService _operationService;
    private readonly IYPayClient _yPayClient;
    private readonly IAppCache _appCache;
    /// <summary>
    /// Passed to every order edit, client search, guest addition and payment deletion as the acting
    /// credentials.
    /// </summary>
    private readonly ICredentials _credentials;
    private readonly IYPayViewService _viewService;
    private readonly Func<YPayConfiguration> _configurationFactory;
    /// <summary>
    /// Collects the registrations made in Start so that Dispose can release them together.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();

    /// <summary>
    /// Only stores the dependencies; nothing is registered until Start is called.
    /// </summary>
    public YPayService(ILogger logger,IExternalDataService externalDataService,IOperationService operationService, IAppCache appCache,IYPayClient yPayClient,IYPayViewService yPayViewService,Func<YPayConfiguration> configurationFactory,ICredentials credentials)
    {
        _logger = logger;
        _externalDataService = externalDataService;
        _operationService = operationService;
        _yPayClient = yPayClient;
        _appCache = appCache;
        _viewService = yPayViewService;
        _credentials = credentials;
        _configurationFactory = configurationFactory;
    }
    
    public void ShowPaymentConfirmView(IOrder order, IOperationService operationService = null) 
    {
        // Falls back to the injected operation service when the caller passes none.
        operationService ??= _operationService;
        
        var data = GetYPayData(order, operationService);
        if (data == null)
        {
            // AddYPaymentItem treats this exception type as a user cancellation and removes any
            // YPay payment already on the order.
            throw new CancellationOperationException("not fount payment data");
        }

        // The view is shown and the flag is written only when a payload exists and the
        // notification option is on; otherwise the method returns without any effect.
        if (!string.IsNullOrWhiteSpace(data.CpqrPayload) && data.IsShowNotificationBeforeAddPayment)
        {
            _viewService.ShowPaymentConfirmView();
            // The flag is stored as the string produced by bool.ToString, so it is "True" here and
            // "False" when RemoveYToken clears it.
            _externalDataService.SetOrderExternalData(UseYPayAttributeKey, true.ToString(), order);
        }
    }

    /// <summary>
    /// Получить данные для оплаты YPay
    /// </summary>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    /// <returns></returns>
    private YPayData GetYPayData(IOrder order, IOperationService operationService)
    {
        try
        {
            // An empty or whitespace value counts as no session and yields null; RemoveYToken
            // clears the key by writing an empty string.
            var jsonData = _externalDataService.TryGetOrderExternalData(YPayDataKey,order: order);
            if (string.IsNullOrWhiteSpace(jsonData))
            {
                _logger.Information("Getting YPayData is skipped. not fount payment data");
                return null;
            }
            
            return JsonConvert.DeserializeObject<YPayData>(jsonData);;
          
        }
        catch (Exception e)
        {
            // Deserialization errors are also logged and turned into null, so callers see corrupt
            // data the same way as missing data.
            _logger.WithoutSentry().Error(e, "Error while getting YPayData");
            return null;
        }
    }

    /// <summary>
    /// Получить токен для оплаты
    /// </summary>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    /// <returns></returns>
    public string GetToken(IOrder order,IOperationService operationService)
    {
        try
        {
            // The order is re-read through the given operation service, so the payload reflects
            // the latest saved state rather than the caller's snapshot.
            order = operationService.TryGetOrderById(order.Id);
            var jsonData = _externalDataService.TryGetOrderExternalData( YPayDataKey, order);
            if (jsonData == null)
            {
                return null;
            }
            
            // Only the payload string is returned. Any failure, including an order that cannot be
            // found, is logged below and returns null.
            return JsonConvert.DeserializeObject<YPayData>(jsonData).CpqrPayload;
        }
        catch (Exception e)
        {
            _logger.WithoutSentry().Error(e, "Error while getting YPayData");
            return null;
        }
    }
    
    /// <summary>
    /// Старт сессии
    /// </summary>
    /// <param name="order"></param>
    /// <param name="cpqrPayload"></param>
    /// <param name="operationService"></param>
    /// <param name="showNotificationBeforeAddPayment"></param>
    /// <param name="tryCheckin"></param>
    /// <returns></returns>
    public bool StartSession(IOrder order, string cpqrPayload,IOperationService operationService,bool showNotificationBeforeAddPayment = true,bool tryCheckin = false)
    {
        // Builds the session data with automatic payment addition always on and no ClientId, so
        // the tryCheckin flag alone decides whether a client is looked up.
        return StartSession(new YPayData
        {
            OrderId = order.Id,
            IsAddPaymentAutomatically = true,
            IsShowNotificationBeforeAddPayment = showNotificationBeforeAddPayment,
            CpqrPayload = cpqrPayload
        },operationService,tryCheckin);
    }

    /// <summary>
    /// Старт сессии
    /// </summary>
    /// <param name="data"></param>
    /// <param name="operationService"></param>
    /// <param name="tryCheckin"></param>
    /// <returns></returns>
    public bool StartSession(YPayData data, IOperationService operationService,bool tryCheckin = false)
    {
        // Payloads without the "YAQR" prefix are rejected here, before any network call, and
        // nothing is written to the order.
        if (data != null && data.CpqrPayload?.StartsWith("YAQR") != true)
        {
            _logger.WithoutSentry().Warning("Неверный формат cpqr: {cpqr}. Сессия оплаты не будет открыта.",data?.CpqrPayload);
            return false;
        }

        try
        {
            // A new GUID serves as this session's payment token. It is sent to the client and then
            // stored on the order through SetQuickPayId, which links the remote session to the
            // order.
            var paymentToken = Guid.NewGuid().ToString();
            var result = _yPayClient.StartSession(paymentToken, data.CpqrPayload);
            // A missing response or any status outside 200–299 counts as failure. For example, 204
            // passes while 302 and 500 fail. On failure no order data is written.
            if (result is null or { StatusCode: < 200 or >= 300 })
            {
                _logger.WithoutSentry().Warning("Япей. Статус запроса {StatusCode}. Не удалось начать сессию оплаты.",result?.StatusCode);
                return false;
            }

            var order = operationService.TryGetOrderById(data.OrderId);
            // Clears any client id left from an earlier session before the new one is decided, so
            // an old client is not carried into this session.
            order.ClearTokenClientId(_externalDataService);
            // Only the last 10 characters of the payload are logged. For a payload shorter than 10
            // characters, Math.Max keeps the start index at 0 and the whole payload is shown.
            _logger.Information($"Adding YPayData for order {order.Number}. set payment token - [****{data.CpqrPayload.Substring(Math.Max(0, data.CpqrPayload.Length - 10))}]");

            // A supplied non-empty ClientId takes precedence; check-in from the session response
            // runs only when no ClientId was given and tryCheckin is set.
            if (data.ClientId != null && data.ClientId != Guid.Empty)
            {
                order.SetTokenClientId(data.ClientId.Value.ToString(), _externalDataService);
            }
            else  if (tryCheckin)
            {
                CheckinFromSession(result.Data, order, operationService);
            }

            order.SetQuickPayId(paymentToken, _externalDataService);
            // The session data is saved last, via data.ToString(); GetYPayData later deserializes
            // whatever is stored under this key as JSON.
            _externalDataService.SetOrderExternalData(YPayDataKey, data.ToString(), order);
            
            return true;
        }
        catch (Exception e)
        {
            _logger.WithoutSentry().Error(e,"Error while adding YPayData");
            return false;
        }
    }

    /// <summary>
    /// Попытка добавления пользователя в заказ 
    /// </summary>
    /// <param name="response"></param>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    private void CheckinFromSession(StartSessionResponse response, IOrder order, IOperationService operationService)
    {
        // Falls back to the injected service when none is given, then reloads the order so the
        // check-in works on current state.
        operationService ??= _operationService;
        try
        {
            order = operationService.TryGetOrderById(order.Id);
            var loyaltyValue = response.MerchantPayload;

            // MerchantPayload takes precedence. The fallback is the first non-blank id across all
            // Loyalty entries. For example, a null payload with Loyalty [{LoyaltyIds:[null,"
            // "]},{LoyaltyIds:["123"]}] gives "123". Because ??= tests only for null, an empty
            // payload is kept and then skipped as blank.
            var loyaltyId = response.Loyalty?
                                 .Where(x => x?.LoyaltyIds != null)
                                 .SelectMany(x => x.LoyaltyIds)
                                 .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)); 


            loyaltyValue ??= loyaltyId;

            if (string.IsNullOrWhiteSpace(loyaltyValue))
            {
                _logger.Information("Данные лояльности отсутствуют. Чекин пропущен");
                return;
            }
            
            // After the guest is added, the order is reloaded so that CustomerIds includes the new
            // client. The first non-empty customer id is then bound to the payment token.
            TryAddUser(loyaltyValue, order,operationService);
            order = operationService.TryGetOrderById(order.Id);
            var orderClientId = order?.CustomerIds?.FirstOrDefault();
            
            if (orderClientId is { } clientId && clientId != Guid.Empty)
            {
                order.SetTokenClientId(clientId.ToString(), _externalDataService );
                _logger.Information("К токену оплаты привязан клиент {ClientId}", clientId);
            }
        }
        catch (Exception e)
        {
            // Check-in errors are logged and swallowed here, so a failed check-in never makes
            // StartSession fail; the session is still stored, just without a client.
            _logger.WithoutSentry().Error(e, "Ошибка чекина при создании сессии быстрой оплаты, токен не будет привязан к клиенту");
        }
    }
    
    /// <summary>
    /// Добавление клиента к заказу
    /// </summary>
    /// <param name="loyaltyValue"></param>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    /// <param name="clientId"></param>
    private void TryAddUser(string loyaltyValue,IOrder order,IOperationService operationService,Guid? clientId = null)
    {
        // Looks up the client by the explicit id when one is given, otherwise by the loyalty
        // value. A client that cannot be found is only logged. Any exception adds an error message
        // to the operation service and is rethrown to the caller.
        _logger.Debug("Сработал метод {FuncName} для заказа {Num}:{Id}", nameof(TryAddUser), order.Number, order.Id);

        try
        {
            IClient client = null;
            if (clientId != null && clientId.Value != Guid.Empty)
            {
                client = operationService.TryGetClientById(clientId.Value);
            }
            else
            {
                //Если клиент отсутствует
                client = GetIIkoClient(loyaltyValue, operationService);
            }
            if (client is null)
            {
                _logger.Information("Клиент с лояльностью {LoyaltyValue} не найден в iiko. Чекин пропущен", loyaltyValue);
                return;
            }
            // Reloads the order right before adding the guest so the edit is based on current
            // state.
            order = operationService.TryGetOrderById(order.Id);
            AddGuestToOrder(order, client, operationService);
        }
        catch (Exception)
        {
            operationService.AddErrorMessage("Не удалось добавить клиента к заказу");
            throw;
        }
    }
    
    /// <summary>
    /// Добавление гостя в заказ
    /// </summary>
    /// <param name="order"></param>
    /// <param name="client"></param>
    /// <param name="operationService"></param>
    /// <exception cref="EntityAlreadyInUseException"></exception>
    private void AddGuestToOrder(IOrder order, IClient client, IOperationService operationService)
    {
        // Adds the guest directly first. If the API reports the order as already in use, the same
        // addition is repeated inside TryEditCurrentOrder, using the operation service that
        // TryEditCurrentOrder supplies in args.Item2.
        try
        {
            try
            {
                order = operationService.GetOrderById(order.Id);
                AddClientToOrder(operationService, order, client);
            }
            catch (EntityAlreadyInUseException)
            {
                operationService.TryEditCurrentOrder(args =>
                {
                    // The lambda reassigns the outer order variable, so the debug log below
                    // reports the order as reloaded inside the edit.
                    order = args.Item2.TryGetOrderById(order.Id);
                    AddClientToOrder(args.Item2, order, client);
                    order = args.Item2.TryGetOrderById(order.Id);
                });
            }

            _logger.Debug(
                "Гость [Name: {Name}, Main phone: {Phone}, Card: {Card}] был успешно физически добавлен в заказ {Num}:{Id}",
                client?.Name,
                client?.Phones?.FirstOrDefault(x => x.IsMain)?.Value,
                client?.CardNumber,
                order.Number,
                order.Id);
        }
        catch (Exception ex)
        {
            // Logged here and rethrown, so TryAddUser can still add its error message before the
            // exception reaches CheckinFromSession.
            _logger?.WithoutSentry().Error(ex, ex.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Добавление клиента к заказу
    /// </summary>
    /// <param name="os"></param>
    /// <param name="order"></param>
    /// <param name="client"></param>
    private void AddClientToOrder(IOperationService os, IOrder order, IClient client)
    {
        // A false result is only logged as a warning and does not throw, so callers above treat it
        // like a success.
        if (os.AddClientToOrder(order, client, _credentials))
        {
            _logger.Information("[CPQR] В заказ {Num}:{Id} был добавлен гость: {@Client}", order.Number, order.Id,
                client);
        }
        else
        {
            _logger.Warning("[CPQR] В заказ {Num}:{Id} не удалось добавить гостя: {@Client}", order.Number, order.Id,
                client);
        }
    }
    
    /// <summary>
    /// Получение клиента из iiko
    /// </summary>
    /// <param name="loyaltyValue"></param>
    /// <param name="operationService"></param>
    /// <returns></returns>
    private IClient GetIIkoClient(string loyaltyValue,IOperationService operationService)
    {
        // The loyalty value is tried first as a phone number, then as a card number. The card
        // lookup is a substring search narrowed to an exact match, so "123" will not pick card
        // "41234". Returns null when neither lookup finds a client.
        var client = operationService.TryGetClientByPhone(loyaltyValue, _credentials);
        client ??= operationService
            .SearchClients(loyaltyValue, _credentials, SearchType.Substring, ClientFields.CardNumber)
            .FirstOrDefault(x => x.CardNumber == loyaltyValue);

        return client;
    }

    /// <summary>
    /// Удалить Токен для оплаты
    /// </summary>
    /// <param name="order"></param>
    /// <param name="removePaymentItem"></param>
    /// <param name="operationService"></param>
    public void RemoveYToken(IOrder order,bool removePaymentItem,IOperationService operationService)
    {
        try
        {
            // Both external data writes happen before the payment removal, so they remain even if
            // the removal below fails.
            _externalDataService.SetOrderExternalData(YPayDataKey, "", order);
            _externalDataService.SetOrderExternalData(UseYPayAttributeKey, false.ToString(), order);

            // Removal needs a resolvable payment type. When GetPaymentId returns null, the payment
            // item stays on the order, and the log line below still reports the data as removed.
            if (removePaymentItem)
            {
                var paymentId = GetPaymentId(operationService);
                if (paymentId != null)
                {
                    RemoveYandexQuickPayment(paymentId.Value, order, operationService);
                }
            }
            _logger.Information($"Remove YPayData for order {order.Number}.");
        }
        catch (Exception e)
        {
            // Errors are logged and never thrown from this overload.
            _logger.WithoutSentry().Error(e, "Error while removing YPayData for order {orderNum}", order.Number);
        }
    }
    
    /// <summary>
    /// Удалить Токен для оплаты
    /// </summary>
    /// <param name="orderId"></param>
    /// <param name="removePaymentItem"></param>
    /// <param name="operationService"></param>
    public void RemoveYToken(Guid orderId, bool removePaymentItem, IOperationService operationService)
    {
        // The order is looked up through the injected service, while the given service is passed
        // on for the actual removal. An unknown id throws EntityNotFoundException, which
        // RemoveTokenCallback turns into a failed result.
        var order = _operationService.TryGetOrderById(orderId) ?? throw new EntityNotFoundException(orderId, typeof(IOrder));
        RemoveYToken(order, removePaymentItem, operationService);
    }
    
    /// <summary>
    /// Удаление платежного способа YandexQuickPay
    /// </summary>
    /// <param name="paymentId"></param>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    /// <returns></returns>
    private bool RemoveYandexQuickPayment(Guid paymentId, IOrder order,IOperationService operationService)
    {
        // Returns true when no payment of this type is on the order, treating absence the same as
        // a successful removal.
        order = operationService.GetOrderById(order.Id);
        var paymentItem = order.Payments.FirstOrDefault(q => q.Type.Id.Equals(paymentId));
        if (paymentItem == null)
        {
            return true;
        }
            
        try
        {
            // Each attempt re-reads the order and the item, because EntityModifiedException means
            // the previous snapshot is out of date. If another edit has already removed the item,
            // the attempt simply returns.
            RetryIfEntityModified(() =>
            {
                order = operationService.GetOrderById(order.Id);
                paymentItem = order.Payments.FirstOrDefault(q => q.Type.Id.Equals(paymentId));
                if (paymentItem == null)
                {
                    return;
                }
                    
                try
                {
                    operationService.DeletePaymentItem(paymentItem, order, _credentials);
                }
                catch (ConstraintViolationException)
                {
                    order = operationService.GetOrderById(order.Id);
                    paymentItem = order.Payments.FirstOrDefault(q => q.Type.Id.Equals(paymentId));
                    if (paymentItem == null)
                    {
                        return;
                    }
                    operationService.DeleteExternalPaymentItem(paymentItem, order, _credentials);
                }
                _logger.Information("Remove old payment {name} item", paymentItem.Type.Name);
            });
            return true;
        }
        catch (ConstraintViolationException ex)
        {
            _logger.WithoutSentry().Error(ex, "Не удалось удалить оплату YaPay из заказа {Number}: {ErMsg}", order.Number, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // Also catches EntityModifiedException once all retries are used up, so the caller
            // gets false rather than an exception.
            _logger.WithoutSentry().Error(ex, "Не удалось удалить оплату YaPay из заказа {Number}: {ErMsg}", order.Number, ex.Message);
            return false;
        }
    }
    
    /// <summary>	
    /// Получение суммы платежей с типом YandexPay	
    /// </summary>	
    /// <param name="order"></param>	
    /// <param name="paymentId"></param>	
    /// <returns></returns>	
    private decimal GetYandexPaymentSum(IOrder order, Guid paymentId)
    {	
        // Sums every item of the type. For example, items of 300 and 200 give 500 and no items
        // give 0; callers use a result above 0 to mean the payment is present.
        return order.Payments	
            .Where(q => q.Type.Id.Equals(paymentId))	
            .Sum(q => q.Sum);	
    }

    /// <summary>
    /// Получение Id типа оплаты Ypay
    /// </summary>
    /// <param name="operationService"></param>
    /// <returns></returns>
    private Guid? GetPaymentId(IOperationService operationService)
    {
        // Finds the payment type whose payment system key is "YandexPay_QuickPayment" and caches
        // its id under "YPayPaymentId". The key does not depend on the operation service, so
        // within one cache period the service from the first caller is the one used. Without a
        // cache the method returns null.
        operationService ??= _operationService;
        return _appCache?.GetOrAdd("YPayPaymentId", entry =>
        {
            try
            {
                IPaymentType type = null;
                var paymentTypes = operationService.GetPaymentTypes();
                if (paymentTypes.Any())
                {
                    type = paymentTypes.FirstOrDefault(q => operationService.GetPaymentSystemKey(q) == "YandexPay_QuickPayment");
                }
                // A found type is cached for a day. A miss caches null for only one second, so a
                // payment type configured later is picked up almost at once.
                entry.AbsoluteExpirationRelativeToNow = type == null ? 1.Seconds() : 1.Days();
                return type?.Id;
            }
            catch (Exception ex)
            {
                _logger?.WithoutSentry().Error(ex, "Error while getting payment id");
                // Errors are cached as null for one second as well, so the lookup is retried soon
                // after.
                entry.AbsoluteExpirationRelativeToNow = 1.Seconds(); 
                return null;
            }
        }); 
    }

    /// <summary>
    /// Добавление платежа YandexPay в заказ
    /// </summary>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    /// <param name="viewManager"></param>
    public bool AddYPaymentItem(IOrder order, IOperationService operationService, IViewManager viewManager)
    {
        // Declared outside the try block so the catch blocks can still read them; the generic
        // catch uses the payment name in its popup text.
        decimal remainder = 0;
        bool added = false;
        IPaymentType payment = null;
        try
        {
            _logger.Information("[{method}] Start. OrderId={OrderId}, Number={Number}", nameof(AddYPaymentItem), order?.Id, order?.Number);
            // Reloads the order so the checks and sums below use current state rather than the
            // caller's snapshot.
            order = operationService.GetOrderById(order.Id);
            _logger.Information("[{method}] Order state: ResultSum={ResultSum}, PaymentsSum={PaymentsSum}, PaymentsCount={PaymentsCount}", 
                nameof(AddYPaymentItem), order.ResultSum, order.Payments.Sum(s => s.Sum), order.Payments.Count);
            var data = GetYPayData(order, operationService);
            
            if (data is null) 
            {
                _logger.Warning("[{method}] Exit: YPayData is null for order [{Number}:{OrderId}]", nameof(AddYPaymentItem), order.Number, order.Id);
                // Thrown on purpose, so the ArgumentNullException handler below logs it and
                // returns false.
                throw new ArgumentNullException(nameof(data));
            }
            _logger.Information("[{method}] YPayData: IsAddPaymentAutomatically={IsAdd}, IsShowNotificationBeforeAddPayment={IsShow}, HasCpqrPayload={HasPayload}", 
                nameof(AddYPaymentItem), data.IsAddPaymentAutomatically, data.IsShowNotificationBeforeAddPayment, !string.IsNullOrWhiteSpace(data.CpqrPayload));

            // Returns false without touching the order when there is no payload or automatic
            // addition is turned off.
            if (string.IsNullOrWhiteSpace(data.CpqrPayload))
            {
                _logger.Information("[{method}] Exit: CpqrPayload is empty", nameof(AddYPaymentItem));
                return false;
            }

            if (!data.IsAddPaymentAutomatically)
            {
                _logger.Information("[{method}] Exit: IsAddPaymentAutomatically=false", nameof(AddYPaymentItem));
                return false;
            }

            var paymentId = GetPaymentId(operationService);
            _logger.Information("[{method}] Payment type id resolved: {PaymentId}", nameof(AddYPaymentItem), paymentId);
            if (paymentId == null)
            {
                // A missing payment type ends in the generic catch, which shows a popup when a
                // view manager was given.
                throw new Exception("Не настроен тип оплаты для быстрой оплаты Yandex.pay");
            }

            if (data.IsShowNotificationBeforeAddPayment)
            {
                _logger.Information("[{method}] Showing payment confirm view before add", nameof(AddYPaymentItem));
                // A CancellationOperationException from the confirmation step is handled below by
                // removing any YPay payment already on the order.
                ShowPaymentConfirmView(order, operationService);
            }
           
            payment = operationService.GetPaymentTypeById(paymentId.Value);
            // Any existing payment of this type is removed first, so the new item covers the whole
            // remainder instead of adding to an old sum. If that removal fails, nothing is added.
            if (GetYandexPaymentSum(order, payment.Id) > 0)
            {
                _logger.Information("[{method}] YaPay payment already in order, deleting before re-add. Type={PaymentName}:{PaymentId}, Sum={Sum}", 
                    nameof(AddYPaymentItem), payment.Name, payment.Id, GetYandexPaymentSum(order, payment.Id));
                if (!RemoveYandexQuickPayment(payment.Id, order, operationService))
                {
                    _logger.Warning("[{method}] Exit: failed to remove existing YaPay payment", nameof(AddYPaymentItem));
                    return false;
                }
            }

            order = operationService.GetOrderById(order.Id);
            // The remainder is what is still unpaid. For example, ResultSum 1500 with payments of
            // 1000 gives 500, which becomes the new item's sum. A remainder of 0 or less means the
            // order is fully paid and nothing is added.
            remainder = order.ResultSum - order.Payments.Sum(s => s.Sum);
            _logger.Information("[{method}] After delete (if any): ResultSum={ResultSum}, PaymentsSum={PaymentsSum}, Remainder={Remainder}", 
                nameof(AddYPaymentItem), order.ResultSum, order.Payments.Sum(s => s.Sum), remainder);
            if (remainder <= 0)
            {
                _logger.Information("[{method}] Exit: remainder is {Remainder}, skip add", nameof(AddYPaymentItem), remainder);
                return false;
            }
                
            added = false;
            // Each attempt reloads the order and recomputes the remainder. A payment added
            // elsewhere in the meantime therefore shrinks the new item, or stops it when nothing
            // is left unpaid.
            RetryIfEntityModified(() =>
            {
                order = operationService.GetOrderById(order.Id);
                remainder = order.ResultSum - order.Payments.Sum(s => s.Sum);
                
                _logger.Information("[{method}] Before SubmitChanges: ResultSum={ResultSum}, PaymentsSum={PaymentsSum}, Remainder={Remainder}", 
                    nameof(AddYPaymentItem), order.ResultSum, order.Payments.Sum(s => s.Sum), remainder);
                if (remainder <= 0)
                {
                    _logger.Information("[{method}] Skip SubmitChanges: remainder {Remainder} <= 0", nameof(AddYPaymentItem), remainder);
                    return;
                }
                
                // All changes go into one edit session and are applied together by SubmitChanges.
                var editSession = operationService.CreateEditSession();
                
                var additionalData = new ExternalPaymentItemAdditionalData
                {
                    CustomData = Guid.NewGuid().ToString() // Обязательно должно быть чем-то заполнено
                };
                
                var paymentItemStub =
                    editSession.AddExternalPaymentItem(
                        remainder, false, additionalData, null, payment, order);
                editSession.ChangePaymentItemSum(remainder, 0, remainder, paymentItemStub, order);

                operationService.SubmitChanges(editSession, _credentials);
                // Set only after SubmitChanges returns. An attempt that stopped on a remainder of
                // 0 or less leaves it false, and the method then returns false.
                added = true;
                _logger.Information("[{method}] Payment {PaymentName} with sum {Remainder} is added", 
                    nameof(AddYPaymentItem), payment.Name, remainder);
            });

            if (!added)
            {
                _logger.Warning("[{method}] Exit: payment was not added", nameof(AddYPaymentItem));
                return false;
            }
            _logger.Information("[{method}] Exit: success", nameof(AddYPaymentItem));
            return true;
        }
        catch (CancellationOperationException userCancelEx)
        {
            _logger.WithoutSentry().Information("[{method}] Exit: user cancelled. Payment={Payment}, Message={Message}", 
                nameof(AddYPaymentItem), "YandexPay_QuickPayment", userCancelEx.Message);
            
            // Cancellation is treated as a decision not to pay this way. Any payment of the type
            // already on the order is removed, and false is returned even when that removal fails.
            var paymentId = GetPaymentId(operationService);
            payment = operationService.GetPaymentTypeById(paymentId.Value);
            
            if (GetYandexPaymentSum(order, payment.Id) > 0)
            {
                _logger.Information("[{method}] YaPay payment already in order, deleting before re-add. Type={PaymentName}:{PaymentId}, Sum={Sum}", 
                    nameof(AddYPaymentItem), payment.Name, payment.Id, GetYandexPaymentSum(order, payment.Id));
                if (!RemoveYandexQuickPayment(payment.Id, order, operationService))
                {
                    _logger.Warning("[{method}] Exit: failed to remove existing YaPay payment", nameof(AddYPaymentItem));
                }
            }
            
            return false;
        }
        catch (ConstraintViolationException cvEx)
        {
            // Constraint violations raised outside the removal helper, for example from
            // SubmitChanges, end here as false without a popup.
            _logger.WithoutSentry().Error(cvEx, "[{method}] Exit: ConstraintViolation while adding {Payment}", nameof(AddYPaymentItem), "YandexPay_QuickPayment");
            return false;
        }
        catch (ArgumentNullException nullEx)
        {
            _logger.WithoutSentry().Error(nullEx, "[{method}] Exit: YPayData not found for order [{Number}]", nameof(AddYPaymentItem), order?.Number);
            return false;
        }
        catch (Exception ex)
        {
            // Remaining errors are shown to the user when a view manager is available, and are
            // always logged. These include the missing payment type and EntityModifiedException
            // after all retries.
            if (viewManager != null)
            {
                viewManager.ShowOkPopup("Добавление оплаты Yandex.Pay", $"При добавлении {payment?.Name ?? "YandexPay_QuickPayment"} произошла ошибка:\r\n{ex.Message}");	
            }
            _logger.WithoutSentry().Error(ex, "[{method}] Exit: unexpected error while adding {Payment}", nameof(AddYPaymentItem), "YandexPay_QuickPayment");
            return false;
        }
    }

    /// <summary>
    /// Попытка выполнения метода с повторными попытками при возникновении исключения EntityModifiedException
    /// </summary>
    /// <param name="actionToExecute"> Метод для выполнения</param>
    /// <param name="retryCount"> Количество попыток </param>
    private void RetryIfEntityModified(Action actionToExecute, int retryCount = 3)
    {
        // Polly runs the action once, then retries up to retryCount more times, and only for
        // EntityModifiedException; with the default of 3 that is at most four runs. Other
        // exceptions, and the last EntityModifiedException, reach the caller.
        var policy = Policy.Handle<EntityModifiedException>()
            .Retry(retryCount, (ex, retryAttempt) =>
            {
                _logger.Information("Попытка {RetryAttempt} выполнить метод не удалась, ошибка: {ErrorMessage}",
                    retryAttempt, ex.Message);
            });

        policy.Execute(actionToExecute);
    }

    /// <summary>
    /// Заполнить YaYOrderId в защищенных полях заказа.
    /// </summary>
    /// <param name="order"></param>
    /// <param name="transactionId"></param>
    /// <param name="operationService"></param>
    public string AddYOrderId(IOrder order, Guid transactionId, IOperationService operationService)
    {
        try
        {
            // The order is read through the injected service, while the passed service goes only
            // into the cache options. A missing order ends in the catch below, which returns null.
            order = _operationService.TryGetOrderById(order.Id);
            var transactionOrderId = _yPayClient.GetTransactionId(transactionId,order.Id);
            _logger.Information($"Adding YPayOrderIdKey for order [{order.Number}:{order.Id}]. set yandex transaction order id - [{transactionOrderId}]");
            // The id is cached in RAM and stored as public. The cache options ask for it to become
            // private once the order closes.
            _externalDataService.SetOrderExternalData(YPayOrderIdKey, transactionOrderId, order, new ExternalDataCacheOptions
            {
                CacheType = CacheType.InRam,
                IsPublic = true,
                SwitchPublicToPrivateWhenOrderClosed = true,
                OperationService = operationService
            });
            return transactionOrderId;
        }
        catch (Exception e)
        {
            _logger.WithoutSentry().Error(e, "Error while adding YPayOrderIdKey");
            return null;
        }
    }
    
    /// <summary>
    /// Получить YaYOrderId из защищенных полей заказа.
    /// </summary>
    /// <param name="order"></param>
    /// <param name="operationService"></param>
    public string GetOrderId(IOrder order, IOperationService operationService)
    {
        try
        {
            // Reads back the value written by AddYOrderId, after reloading the order through the
            // given service; any error is logged and returns null.
            order = operationService.TryGetOrderById(order.Id);
            return _externalDataService.TryGetOrderExternalData(YPayOrderIdKey, order);
        }
        catch (Exception e)
        {
           
            _logger.WithoutSentry().Error(e, "Error while getting YPayOrderIdKey");
            return null;
        }
    }
    
    /// <summary>
    /// Добавить информацию о клиенте в заказ
    /// </summary>
    /// <param name="clientInfo"></param>
    private void AddExternalClientInfo(ClientInformation clientInfo)
    {
        // An unknown order throws EntityNotFoundException; SendClientInformationCallback turns
        // that into a failed result carrying the message.
        var order = _operationService.TryGetOrderById(clientInfo.OrderId) ?? 
                    throw new EntityNotFoundException(clientInfo.OrderId, typeof(IOrder));
        _externalDataService.SetOrderExternalData(ClientInformationKey, clientInfo.ToString(), order);
    }
    
    /// <summary>
    /// Регистрация внешних операций
    /// </summary>
    public void Start()
    {
        // Each registration is added to _disposables, so Dispose releases all four. External
        // callers cannot reach the callbacks below until Start has run.
        _operationService.RegisterExternalOperation<string, Guid?>(ServiceName,GetPaymentTypeIdOperationName,GetPaymentTypeId,_logger).DisposeWith(_disposables);
        _operationService.RegisterExternalOperation<YPayData, ResultExternalCommand>(ServiceName, 
                AddTokenOperationName, AddTokenCallback, _logger)
            .DisposeWith(_disposables);
        _operationService.RegisterExternalOperation<YPayData, ResultExternalCommand>(ServiceName, 
                RemoveTokenOperationName, RemoveTokenCallback, _logger)
            .DisposeWith(_disposables);
        _operationService.RegisterExternalOperation<ClientInformation, ResultExternalCommand>(ServiceName, 
                SendClientInformationOperationName, SendClientInformationCallback, _logger)
            .DisposeWith(_disposables);
    }

    private Guid? GetPaymentTypeId((string ServiceName, string OperationName, int TimeoutSeconds, Guid ExternalOperationId) tuple)
    {
        // Ignores the request tuple and returns the cached payment type id, which is null when no
        // matching type is configured.
        return GetPaymentId(_operationService);
    }
    
    /// <summary>
    /// Отправить данные клиента
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    private ResultExternalCommand SendClientInformationCallback((ClientInformation Content, string ServiceName, int TimeoutSeconds, Guid ExternalOperationId) arg)
    {
        // Only the failure path sets IsSuccess to false and fills ErrorMessage; on success the
        // result is returned exactly as it was constructed.
        var result = new ResultExternalCommand();
        try
        {
            AddExternalClientInfo(arg.Content);
        }
        catch (Exception e)
        {
            _logger.WithoutSentry().Error(e, "Error while sending client information");
            result.IsSuccess = false;
            result.ErrorMessage = e.Message;
        }
        return result;
    }

    /// <summary>
    /// Удалить токен для оплаты
    /// </summary>
    /// <param name="arg"></param>
    private ResultExternalCommand RemoveTokenCallback((YPayData Content, string ServiceName, int TimeoutSeconds, Guid ExternalOperationId) arg)
    {
        var result = new ResultExternalCommand();
        try
        {
            _logger.Information("[{method}] Get YPayData: {@data}",nameof(RemoveTokenCallback),arg.Content);
            // Always removes the payment item too. This overload throws only for a missing order
            // and swallows other errors, so IsSuccess can be true even when the payment item
            // stayed on the order.
            RemoveYToken(arg.Content.OrderId, true, _operationService);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Error(ex, "Error while remove YPayData");
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;
        }
        return result;
    }
    
    /// <summary>
    /// Добавить токен для оплаты
    /// </summary>
    /// <param name="arg"></param>
    private ResultExternalCommand AddTokenCallback((YPayData Content, string ServiceName, int TimeoutSeconds, Guid ExternalOperationId) arg)
    {
        // The order is marked as using YPay before the session starts, so the flag is set even
        // when StartSession later returns false.
        var order = _operationService.TryGetOrderById(arg.Content.OrderId);
        if (order != null)
        {
            _externalDataService.SetOrderExternalData(UseYPayAttributeKey, true.ToString(), order);
        }
        
        var result = new ResultExternalCommand();
        try
        {
            _logger.Information("[{method}] Get YPayData: {@data}", nameof(AddTokenCallback), arg.Content);
           
            // IsSuccess mirrors StartSession's result. tryCheckin keeps its default of false here,
            // so only an explicit ClientId in the data is bound to the token.
            result.IsSuccess = StartSession(arg.Content, _operationService);
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Error(ex,"Error while adding YPayData");
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Does nothing. The registrations are released only by Dispose.
    /// </summary>
    public void Stop()
    {
    }

    public void Dispose()
    {
        // Disposing the composite releases every registration added in Start.
        _disposables?.Dispose();
    }
}
