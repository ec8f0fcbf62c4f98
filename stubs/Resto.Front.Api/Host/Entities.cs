// Stand-in for iikoFront: the entities of the in-memory front (Front.cs). The plug-in sees them only through the API's interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public Guid LastChangedTerminalId { get; set; }
        public List<OrderProductItem> ProductItems { get; private set; } = new();
        public List<PaymentItem> PaymentItems { get; private set; } = new();
        public List<Guid> Customers { get; private set; } = new();
        public Dictionary<string, (string Value, bool IsPublic)> ExternalData { get; private set; } = new();

        public IReadOnlyList<IOrderItem> Items => ProductItems;
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems;
        public IReadOnlyList<Guid> CustomerIds => Customers;
        /// <summary>
        /// This sum is price times amount over the items that are not deleted, with no discounts or
        /// surcharges, whereas iikoFront's ResultSum is the order's total after discounts and
        /// surcharges.
        /// </summary>
        public decimal ResultSum => ProductItems.Where(x => !x.Deleted).Sum(x => x.Price * x.Amount);

        /// <summary>What the API hands out: a copy that later edits do not change, as the host's own orders are.</summary>
        public Order Snapshot()
        {
            var copy = (Order)MemberwiseClone();
            copy.ProductItems = ProductItems.Select(x => (OrderProductItem)x.Clone()).ToList();
            copy.PaymentItems = PaymentItems.Select(x => (PaymentItem)x.Clone()).ToList();
            copy.Customers = Customers.ToList();
            copy.ExternalData = new Dictionary<string, (string, bool)>(ExternalData);
            return copy;
        }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; set; } = Guid.NewGuid();
    }

    public class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public string Comment { get; set; }

        public object Clone() => MemberwiseClone();
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentItemStatus Status { get; set; }
        public bool IsExternal { get; set; }
        public string AdditionalData { get; set; }

        public object Clone() => MemberwiseClone();
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class ClientPhone : IClientPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<ClientPhone> PhoneList { get; } = new();
        public IReadOnlyList<IClientPhone> Phones => PhoneList;
        public string CardNumber { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public List<IRestaurantSection> Sections { get; } = new();
    }

    public class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public List<IProduct> Products { get; } = new();
        public List<IProductGroup> Groups { get; } = new();

        public IReadOnlyList<IProduct> TryGetChildProducts() => Products.Count == 0 ? null : Products;
        public IReadOnlyList<IProductGroup> GetChildGroups() => Groups;
    }

    public class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class Terminal : ITerminal, ITerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class Credentials : ICredentials
    {
        public string UserName { get; set; }
    }

    /// <summary>The cashier's screen: what the plug-in shows there is kept in Messages.</summary>
    public class ViewManager : IViewManager
    {
        public List<string> Messages { get; } = new();

        public void ChangeProgressBarMessage(string message) => Messages.Add(message);

        public void ShowOkPopup(string title, string text) => Messages.Add($"{title}: {text}");
    }
}
