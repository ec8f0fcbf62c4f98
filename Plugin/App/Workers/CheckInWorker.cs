/*
 * Links loyalty users to open orders by a value scanned into the order's external data. Every ten
 * seconds, unless the plugin is disabled, Elapsed picks orders before the bill stage that have
 * items but no product whose Sku equals _article, and passes them on. For each order,
 * TryAddCommentByOrderExternalData reads the scanned value, treats it as a card number or else a
 * phone number, and fetches the user. If that user is already on the order, it adds a commented
 * product; otherwise it attaches the user and deletes the scanned value. Config changes replace
 * _config through the subscription.
 */
using Autofac;
using Awesome.Worker.Base;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Globals;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Serializers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Workers
{
    [Precreation]
    public class CheckInWorker : BaseWorker
    {
        /// <summary>
        /// Данные для подключения
        /// </summary>
        private SailPlayPluginConfig _config;
        /// <summary>
        /// Scope
        /// </summary>
        private readonly ILifetimeScope _lifetimeScope;
        /// <summary>
        /// Данные о пользователе
        /// </summary>
        private readonly ICredentials _credentials;
        /// <summary>
        /// Сервис по валидации данных
        /// </summary>
        private readonly IValidateService _validateService;
        /// <summary>
        /// Сервис по работе с информацией пользователя
        /// </summary>
        private readonly ISailPlayUserService _sailPlayUserService;
        /// <summary>
        /// Работа с пользователями полученными из чека
        /// </summary>
        private readonly IOrderUserService _orderUserService;
        /// <summary>
        /// Работа с корзиной SailPlay
        /// </summary>
        private readonly ISailPlayBasketService _sailPlayBasketService;
        /// <summary>
        /// Работы с коментариями
        /// </summary>
        private readonly IOrderProductCommentService _orderProductCommentService;
        /// <summary>
        /// Настройки плагина
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Article из блюда Check-in
        /// </summary>
        private readonly string _article = "13579024680135790123";
        /// <summary>
        /// Дополнительное поле для чека - отсканированное внешее значение
        /// </summary>
        private readonly string _checkInScannedValueKey = "lorneno.iikowaiter.checkinscannedvalue";

        /// <summary>
        /// Services are resolved once from the scope; only the operation service is resolved again
        /// on every use.
        /// </summary>
        public CheckInWorker(ILifetimeScope scope) : base(nameof(SendOrdersWorker), 10.Seconds(), scope.Resolve<ILogger>())
        {
            _lifetimeScope = scope;
            _credentials = scope.Resolve<ICredentials>();
            _sailPlayBasketService = scope.Resolve<ISailPlayBasketService>();
            _validateService = scope.Resolve<IValidateService>();
            _sailPlayUserService = scope.Resolve<ISailPlayUserService>();
            _orderUserService = scope.Resolve<IOrderUserService>();
            _orderProductCommentService = scope.Resolve<IOrderProductCommentService>();
            _configurationService = scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _config = _configurationService.Get();
            // Each change swaps in a whole new config object, and Elapsed reads it once into a
            // local, so one tick works from a single snapshot.
            _configurationService.Changed.Subscribe(item => _config = item);
            // Called only after every field above has been assigned.
            Start();
        }

        /// <summary>
        /// Resolved from the scope on every access rather than cached.
        /// </summary>
        private Resto.Front.Api.IOperationService OperationService => _lifetimeScope.Resolve<Resto.Front.Api.IOperationService>();
        public override void Elapsed()
        {
            try
            {
                var pluginConfig = _config;

                if (pluginConfig.PluginDisabled)
                {
                    return;
                }
                // Orders at Bill status or later are skipped, as are orders that already hold a
                // product with Sku equal to _article, so an order is handled only until that
                // product appears. The sending settings are fetched again for each order.
                var orders = OperationService.GetOrders(false, true)
                    .Where(o => o.Status < OrderStatus.Bill)
                    .Where(o => o.Items != null)
                    .Where(o => !o.Items.GetProducts(_sailPlayBasketService.GetSendingSettings()).Any(p => p.Sku == _article))?.ToList();
                TryAddCommentByOrderExternalData(orders);
            }
            catch (Exception er)
            {
                // A failure ends only this tick; the next tick starts over.
                Logger.Error(er, er.Message);
            }
        }
        /// <summary>
        /// Добавить коммент блюду по дополнительные данные заказа
        /// </summary>
        /// <param name="orders"></param>
        /// <returns></returns>
        private bool TryAddCommentByOrderExternalData(IEnumerable<IOrder> orders)
        {
            // Becomes true once at least one order has been matched to a user or given a new one.
            bool result = false;
            foreach (var openOrder in orders)
            {
                try
                {
                    // Each order is re-read by id, so the external data and user checks see its
                    // current state.
                    IOrder order = OperationService.GetOrderById(openOrder.Id);
                    var externalData = OperationService.TryGetOrderExternalDataByKey(order, _checkInScannedValueKey);
                    Clients.SailPlay.Models.UserData userData = null;
                    if (!string.IsNullOrEmpty(externalData))
                    {
                        CheckInType checkInType;
                        // The card format is tested before the phone format, so a value valid as
                        // both is treated as a card. A value matching neither skips the order and
                        // leaves the scanned value, which is read again next tick.
                        if (CardValidate(externalData))
                        {
                            userData = _sailPlayUserService.GetUserData(externalData);
                            checkInType = CheckInType.Card;
                        }
                        else if (PhoneValidate(externalData))
                        {
                            userData = _sailPlayUserService.GetUserDataByPhone(externalData);
                            checkInType = CheckInType.Phone;
                        }
                        else
                        {
                            continue;
                        }

                        // Only a successful lookup changes the order; a null or failed lookup
                        // leaves the scanned value in place for the next tick.
                        if (userData != null && userData?.Status == ResponceStatus.Success)
                        {
                            var user = _orderUserService.GetUserData(order);
                            if (userData == user)
                            {
                                // The user from the scan is already on the order, so only the
                                // commented product is added; the client external data is cleared
                                // only when the config flag asks for it.
                                _orderProductCommentService.AddCommentedProductToOrder(OperationService, order, userData);
                                if (_config.ClearLastCheckInOnOrderForCheckInData)
                                    order.DeleteClientExternalData();
                            }
                            else
                            {
                                // A different or missing user is replaced by the scanned one; the
                                // scanned value is then deleted so the same scan is not applied
                                // again.
                                _orderUserService.AddUser(order, userData, checkInType);
                                // Re-read after AddUser, so the deletion works on the order's
                                // updated state.
                                order = OperationService.GetOrderById(order.Id);
                                OperationService.DeleteOrderExternalData(_checkInScannedValueKey, order, _credentials);
                            }


                            result = true;
                        }
                    }
                }
                catch (Exception er)
                {
                    // A failure on one order is logged, and the loop continues with the next.
                    Logger.Error(er, er.Message);
                }
            }

            return result;
        }
        /// <summary>
        /// Проверка телефона
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <returns></returns>
        private bool PhoneValidate(string phoneNumber) => _validateService.Phone(phoneNumber);
        /// <summary>
        /// Проверка карты
        /// </summary>
        /// <param name="cardNumber"></param>
        /// <returns></returns>
        private bool CardValidate(string cardNumber) => _validateService.Card(cardNumber);
    }
}
