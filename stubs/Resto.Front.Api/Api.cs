// Stand-in for iikoFront's plug-in API (Resto.Front.Api, V8): only the types and members this plug-in calls.
// The host itself is not rebuilt; Host/Front.cs is a plain in-memory front behind these interfaces.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>A plug-in class: created by the host after its licence check, disposed when the plug-in stops.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }
        public static ILog Log { get; internal set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IHandlerSource<out TArgs>
    {
        /// <summary>The handler returns true when it has handled the event; later handlers are then not called.</summary>
        IDisposable Subscribe(Func<TArgs, bool> handler);
    }

    public interface INotificationService
    {
        IHandlerSource<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> OrderEditBarcodeScanned { get; }
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    /// <summary>A payment system of a plug-in: the host calls Pay for each unprocessed external payment item of its key.</summary>
    public interface IExternalPaymentProcessor
    {
        string PaymentSystemKey { get; }
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IOperationService operationService, IViewManager viewManager);
    }

    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool onlyOpened = false);
        void TryEditCurrentOrder(Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> edit);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        void PayOrder(IOrder order, bool silently, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        IClient TryGetClientById(Guid id);
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        IReadOnlyList<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields);

        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPaymentType GetPaymentTypeById(Guid id);
        string GetPaymentSystemKey(IPaymentType paymentType);
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentProcessor);

        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup);
        IReadOnlyList<IProduct> GetAllProducts();
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);
        IReadOnlyList<IProductGroup> GetProductGroups();
        IProductGroup GetProductGroupById(Guid id);

        /// <summary>Registers an operation other plug-ins call by service and operation name; the handler gets the data, the caller's name, the time-out and the call id.</summary>
        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(string Data, string CallerName, int TimeoutSeconds, Guid OperationId), string> handler);
        string CallExternalOperation(string serviceName, string operationName, string data, string callerName, int timeoutSeconds = 30);

        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);
        void AddErrorMessage(string message);
        void AddWarningMessage(string message, TimeSpan duration);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        void ShowOkPopup(string title, string text);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, string chequeInfo, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal paymentSum, IPaymentItem paymentItem, IOrder order);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order);
        void ChangeOrderItemComment(string comment, IOrderItem orderItem, IOrder order);
        void AddClientToOrder(IClient client, IOrder order);
    }
}
