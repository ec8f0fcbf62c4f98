/*
 * Every 30 seconds, unless the plugin is disabled, sends orders to the loyalty service and marks
 * them sent. Only closed orders opened in the last ten days, last changed on this terminal and
 * chosen by the config qualify. Orders without a sent mark go out one by one. Split orders flagged
 * for sending are grouped by parent id, and one order per group is sent with the split flag. A
 * config change, throttled to two seconds, replaces the config and resolves the loyalty service
 * again.
 */
using Awesome.Worker.Base;
using Autofac;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Serilog;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using System.Linq;
using Plugin.App.Extensions.SailPlay;
using Resto.Front.Api.Extensions;
using Plugin.App.Extensions;
using System.Security.Cryptography;
using Clients.SailPlay.ResponceContent;

namespace Plugin.App.Workers
{
    [Precreation]
    public class SendOrdersWorker : BaseWorker
    {
        private ILoyaltySailPlayService LoyaltyService { get; set; }
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        private readonly Resto.Front.Api.IOperationService _operationService;
        private readonly Plugin.Sdk.Interfaces.IExternalDataService _externalDataService;

        private readonly IOrderSplitService _orderService;
        private readonly ILifetimeScope _scope;
        private SailPlayPluginConfig _pluginConfig;

        public SendOrdersWorker(ILogger logger, Resto.Front.Api.IOperationService operationService, IOrderSplitService orderService, IExternalDataService safeExternalDataService, RemoteConfigurationService<SailPlayPluginConfig> configurationService, ILifetimeScope scope) : base(nameof(SendOrdersWorker), 30.Seconds(), logger)
        {
            _scope = scope;
            _orderService = orderService;
            _operationService = operationService;
            _externalDataService = safeExternalDataService;
            // Resolved from the scope rather than injected, so it can be resolved again after a
            // config change.
            LoyaltyService = _scope.Resolve<ILoyaltySailPlayService>();
            _pluginConfig = configurationService.Get();
            // Null configs are dropped, and a burst of changes within two seconds collapses to the
            // last one; the subscription is disposed with _disposable.
            configurationService.Changed.WhereNotNull()
                .Throttle(2.Seconds())
                .Subscribe(conf =>
                {
                    _pluginConfig = conf;
                    LoyaltyService = _scope.Resolve<ILoyaltySailPlayService>();
                }).DisposeWith(_disposable);
            Start();
        }
        public override void Elapsed()
        {
            try
            {
                if (_pluginConfig.PluginDisabled) return;

                var terminalId = _operationService.GetHostTerminal().Id;
                var orders =
                    _operationService.GetOrders(false, false)
                        .Where(item => item.Status == OrderStatus.Closed && item.OpenTime > System.DateTime.Now.Subtract(TimeSpan.FromDays(10)) && item.LastChangedTerminalId == terminalId)
                        .Where(x => x.IsUseOrder(_pluginConfig))
                        .AsQueryable();

                var sendOrDeclineOrders = orders.Where(item => !item.IsSent(_externalDataService, Logger)).ToList();
                if (sendOrDeclineOrders.Any())
                {
                    Logger.Information("[{WorkerName}] Заказы подлежащие отправке: {Orders}", nameof(SendOrdersWorker), sendOrDeclineOrders.Select(x => $"{x.Number.ToString()}:{x.Id.ToString()}"));
                    sendOrDeclineOrders.ForEach(item => SendOrder(item));
                }

                var sendOrDeclineSplitOrders = orders.Where(item => item.ShouldSendSplitOrder(_externalDataService)).ToList();
                if (sendOrDeclineSplitOrders.Any())
                {
                    // Keeps only the first order for each parent id, so each split group is sent
                    // once per tick.
                    sendOrDeclineSplitOrders = sendOrDeclineSplitOrders
                        .GroupBy(o => o.GetParentId(_externalDataService))
                        .Select(g => g.First())
                        .ToList();
                    Logger.Information("[{WorkerName}] Разделенные заказы подлежащие отправке: {Orders}", nameof(SendOrdersWorker), sendOrDeclineSplitOrders.Select(x => $"{x.Number.ToString()}:{x.Id.ToString()}"));
                    sendOrDeclineSplitOrders.ForEach(item => SendOrder(item, true));
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, e.Message);
            }
        }

        private void SendOrder(IOrder order, bool isSplit = false)
        {
            // Re-checks the config filter, since the config may have changed after the query was
            // built.
            if (!order.IsUseOrder(_pluginConfig)) return;

            PurchaseResponceContent result = null;

            try
            {
                // A null loyalty service gives a null result, which leaves the order unsent for
                // the next tick.
                result = LoyaltyService?.SendOrder(order);
            }
            catch (Exception e)
            {
                // A send that throws still marks the order sent, so a failing order is not retried
                // on every tick.
                Logger.Fatal(e, "Не удалось отправить заказ {Number}:{Id} из за ошибки: {ErMsg}. Заказ будет считаться отправленным.", order.Number, order.Id, e.Message);
                order.MarkAsSentWithSplit(_externalDataService, Logger, _orderService, _operationService, isSplit);
            }

            // A null result without an exception leaves the order unmarked, so the next tick sends
            // it again. After an exception the result is also null, so the order is marked only
            // once.
            if (result == null) return;
            {
                order.MarkAsSentWithSplit(_externalDataService, Logger, _orderService, _operationService, isSplit);
            }
        }
    }
}
