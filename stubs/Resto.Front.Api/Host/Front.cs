// Stand-in for iikoFront: a plain in-memory front behind the plug-in API (iikoFront itself is not rebuilt).
// Orders, payments (PayOrder runs the registered payment systems and closes a paid order), payment types with
// payment-system keys, clients, products, groups, sections, order external data, the order-edit barcode event,
// external operations, the plug-ins menu and users for AuthenticateByPin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Serializers;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class Front : IOperationService, INotificationService, IPluginIntegrationService, ILog
    {
        private readonly object _lock = new();
        private readonly string _dataDirectory;
        private readonly Dictionary<(string, string), Func<(string, string, int, Guid), string>> _operations = new();
        private readonly Dictionary<string, IExternalPaymentProcessor> _paymentSystems = new();
        private readonly Dictionary<string, Action<IViewManager>> _menu = new();
        private readonly HandlerSource<(string, IOrder, IOperationService, IViewManager)> _barcodeScanned = new();

        public Front(string dataDirectory)
        {
            _dataDirectory = dataDirectory;
        }

        public List<Order> Orders { get; } = new();
        public List<PaymentType> PaymentTypes { get; } = new();
        public List<Client> Clients { get; } = new();
        public List<Product> Products { get; } = new();
        public List<ProductGroup> Groups { get; } = new();
        public List<IRestaurantSection> TerminalsGroupSections { get; } = new();
        public Dictionary<string, string> UsersByPin { get; } = new();
        public Terminal Terminal { get; } = new();
        public Terminal TerminalsGroup { get; } = new();
        public ViewManager ViewManager { get; } = new();
        public List<string> Messages { get; } = new();

        /// <summary>Makes this front the one that plug-ins reach through PluginContext.</summary>
        public Front Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Log = this;
            return this;
        }

        public IHandlerSource<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> OrderEditBarcodeScanned => _barcodeScanned;

        /// <summary>A barcode scanned while the order is open on the cashier's screen; true when a plug-in handled it.</summary>
        public bool ScanBarcode(string scanValue, IOrder order) => _barcodeScanned.Raise((scanValue, Snapshot(order.Id), this, ViewManager));

        public void PressPluginsMenuButton(string caption) => _menu[caption](ViewManager);

        public string GetDataStorageDirectoryPath() => _dataDirectory;

        /// <summary>
        /// This stub writes log lines to the console, whereas iikoFront writes them to its own
        /// plug-in log.
        /// </summary>
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void Warn(string message) => Console.WriteLine("WARN  " + message);
        public void Error(string message) => Console.WriteLine("ERROR " + message);

        public ICredentials AuthenticateByPin(string pin) =>
            UsersByPin.TryGetValue(pin, out var name) ? new Credentials { UserName = name } : throw new AuthenticationException("Wrong pin.");

        private Order Find(Guid id) => Orders.FirstOrDefault(x => x.Id == id);

        private Order Snapshot(Guid id)
        {
            lock (_lock)
            {
                return Find(id)?.Snapshot();
            }
        }

        public IOrder GetOrderById(Guid id) => Snapshot(id) ?? throw new EntityNotFoundException(id, typeof(IOrder));

        public IOrder TryGetOrderById(Guid id) => Snapshot(id);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool onlyOpened = false)
        {
            lock (_lock)
            {
                return Orders
                    .Where(x => includeDeleted || x.Status != OrderStatus.Deleted)
                    .Where(x => !onlyOpened || x.Status < OrderStatus.Closed)
                    .Select(x => x.Snapshot())
                    .ToList();
            }
        }

        /// <summary>
        /// The body is empty here, so the edit callback never runs; iikoFront calls it when an
        /// order is open for editing.
        /// </summary>
        public void TryEditCurrentOrder(Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> edit)
        {
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            lock (_lock)
            {
                foreach (var (orderId, change) in ((EditSession)editSession).Changes)
                {
                    var order = Find(orderId) ?? throw new EntityNotFoundException(orderId, typeof(IOrder));
                    if (order.Status == OrderStatus.Closed)
                    {
                        throw new ConstraintViolationException($"Order {order.Number} is closed.");
                    }

                    change(order);
                }
            }
        }

        public void PayOrder(IOrder order, bool silently, ICredentials credentials)
        {
            var current = (Order)GetOrderById(order.Id);
            foreach (var item in current.PaymentItems.Where(x => x.IsExternal && x.Status != PaymentItemStatus.Processed))
            {
                var key = GetPaymentSystemKey(item.Type);
                if (key == null || !_paymentSystems.TryGetValue(key, out var paymentSystem))
                {
                    throw new PaymentActionFailedException($"No payment system for {item.Type.Name}.");
                }

                paymentSystem.Pay(item.Sum, current, item, Guid.NewGuid(), this, ViewManager);
                lock (_lock)
                {
                    Find(order.Id).PaymentItems.First(x => x.Id == item.Id).Status = PaymentItemStatus.Processed;
                }
            }

            lock (_lock)
            {
                var master = Find(order.Id);
                if (master.PaymentItems.Sum(x => x.Sum) < master.ResultSum)
                {
                    throw new ConstraintViolationException($"Order {master.Number} is not paid in full.");
                }

                master.Status = OrderStatus.Closed;
            }
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            RemovePayment(paymentItem, order, external: false);

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            RemovePayment(paymentItem, order, external: true);

        private void RemovePayment(IPaymentItem paymentItem, IOrder order, bool external)
        {
            lock (_lock)
            {
                var master = Find(order.Id) ?? throw new EntityNotFoundException(order.Id, typeof(IOrder));
                var item = master.PaymentItems.FirstOrDefault(x => x.Id == paymentItem.Id) ?? throw new EntityNotFoundException(paymentItem.Id, typeof(IPaymentItem));
                if (item.IsExternal != external)
                {
                    throw new ConstraintViolationException(external ? "Not an external payment item." : "External payment items are deleted by DeleteExternalPaymentItem.");
                }

                master.PaymentItems.Remove(item);
            }
        }

        public IClient TryGetClientById(Guid id) => Clients.FirstOrDefault(x => x.Id == id);

        public IClient TryGetClientByPhone(string phone, ICredentials credentials) =>
            Clients.FirstOrDefault(x => x.Phones.Any(p => Digits(p.Value) == Digits(phone)));

        private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());

        /// <summary>
        /// This stub ignores searchType and every field except the card number, matching cards that
        /// contain the text; iikoFront searches the requested fields.
        /// </summary>
        public IReadOnlyList<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields) =>
            Clients.Where(x => fields.HasFlag(ClientFields.CardNumber) && x.CardNumber?.Contains(text) == true).ToList();

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IPaymentType GetPaymentTypeById(Guid id) =>
            PaymentTypes.FirstOrDefault(x => x.Id == id) ?? throw new EntityNotFoundException(id, typeof(IPaymentType));

        public string GetPaymentSystemKey(IPaymentType paymentType) => PaymentTypes.FirstOrDefault(x => x.Id == paymentType.Id)?.PaymentSystemKey;

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentProcessor)
        {
            _paymentSystems[paymentProcessor.PaymentSystemKey] = paymentProcessor;
            return new Unsubscriber(() => _paymentSystems.Remove(paymentProcessor.PaymentSystemKey));
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_lock)
            {
                return Find(order.Id) is { } master && master.ExternalData.TryGetValue(key, out var data) ? data.Value : null;
            }
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            lock (_lock)
            {
                (Find(order.Id) ?? throw new EntityNotFoundException(order.Id, typeof(IOrder))).ExternalData[key] = (value, isPublic);
            }
        }

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
        {
            lock (_lock)
            {
                Find(order.Id)?.ExternalData.Remove(key);
            }
        }

        public ITerminal GetHostTerminal() => Terminal;

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup) =>
            terminalsGroup.Id == TerminalsGroup.Id ? TerminalsGroupSections : new List<IRestaurantSection>();

        public IReadOnlyList<IProduct> GetAllProducts() => Products;

        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) =>
            Products.FirstOrDefault(x => x.Id == product.Id)?.Sections;

        public IReadOnlyList<IProductGroup> GetProductGroups() => Groups;

        public IProductGroup GetProductGroupById(Guid id) =>
            Groups.FirstOrDefault(x => x.Id == id) ?? throw new EntityNotFoundException(id, typeof(IProductGroup));

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(string Data, string CallerName, int TimeoutSeconds, Guid OperationId), string> handler)
        {
            _operations.Add((serviceName, operationName), x => handler(x));
            return new Unsubscriber(() => _operations.Remove((serviceName, operationName)));
        }

        public string CallExternalOperation(string serviceName, string operationName, string data, string callerName, int timeoutSeconds = 30) =>
            _operations.TryGetValue((serviceName, operationName), out var handler)
                ? handler((data, callerName, timeoutSeconds, Guid.NewGuid()))
                : throw new InvalidOperationException($"External operation {serviceName}/{operationName} is not registered.");

        public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback)
        {
            _menu.Add(caption, callback);
            return new Unsubscriber(() => _menu.Remove(caption));
        }

        /// <summary>
        /// Both messages are only stored in Messages here, and the warning's duration is ignored;
        /// iikoFront shows them to the cashier, the warning for that duration.
        /// </summary>
        public void AddErrorMessage(string message) => Messages.Add(message);

        public void AddWarningMessage(string message, TimeSpan duration) => Messages.Add(message);

        private sealed class HandlerSource<TArgs> : IHandlerSource<TArgs>
        {
            private readonly List<Func<TArgs, bool>> _handlers = new();

            public IDisposable Subscribe(Func<TArgs, bool> handler)
            {
                _handlers.Add(handler);
                return new Unsubscriber(() => _handlers.Remove(handler));
            }

            public bool Raise(TArgs args) => _handlers.ToList().Any(handler => handler(args));
        }

        private sealed class Unsubscriber : IDisposable
        {
            private Action _dispose;

            public Unsubscriber(Action dispose) => _dispose = dispose;

            public void Dispose()
            {
                _dispose?.Invoke();
                _dispose = null;
            }
        }

        private sealed class EditSession : IEditSession
        {
            public List<(Guid OrderId, Action<Order> Change)> Changes { get; } = new();

            public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, string chequeInfo, IPaymentType paymentType, IOrder order)
            {
                var item = new PaymentItem
                {
                    Type = paymentType,
                    Sum = sum,
                    IsExternal = true,
                    Status = isProcessed ? PaymentItemStatus.Processed : PaymentItemStatus.New,
                    AdditionalData = Serializer.Serialize(additionalData)
                };
                Changes.Add((order.Id, x => x.PaymentItems.Add(item)));
                return item;
            }

            /// <summary>
            /// Only the sum is changed here, and tipsSum and paymentSum are ignored, unlike
            /// iikoFront, which applies all three.
            /// </summary>
            public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal paymentSum, IPaymentItem paymentItem, IOrder order) =>
                Changes.Add((order.Id, x => x.PaymentItems.First(p => p.Id == paymentItem.Id).Sum = sum));

            public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order)
            {
                var item = new OrderProductItem { Product = product, Amount = amount };
                Changes.Add((order.Id, x => x.ProductItems.Add(item)));
                return item;
            }

            public void ChangeOrderItemComment(string comment, IOrderItem orderItem, IOrder order) =>
                Changes.Add((order.Id, x => x.ProductItems.First(p => p.Id == orderItem.Id).Comment = comment));

            public void AddClientToOrder(IClient client, IOrder order) =>
                Changes.Add((order.Id, x =>
                {
                    if (!x.Customers.Contains(client.Id))
                    {
                        x.Customers.Add(client.Id);
                    }
                }));
        }
    }
}
