// Stand-in for iikoFront's plug-in API: the data types this plug-in reads, and the host's exceptions.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New = 0,
        Bill = 1,
        Closed = 2,
        Deleted = 3
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        Guid LastChangedTerminalId { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
    }

    public interface IOrderItem : IEntity
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentItemStatus
    {
        New,
        Processed
    }

    public interface IPaymentType : IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItem : IEntity
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentItemStatus Status { get; }
        bool IsExternal { get; }
    }

    [Serializable]
    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClientPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public interface IClient : IEntity
    {
        string Name { get; }
        IReadOnlyList<IClientPhone> Phones { get; }
        string CardNumber { get; }
    }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType
    {
        Substring
    }

    [Flags]
    public enum ClientFields
    {
        CardNumber = 1
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct : IEntity
    {
        string Name { get; }
        string Number { get; }
    }

    public interface IProductGroup : IEntity
    {
        string Name { get; }
        string Number { get; }
        IReadOnlyList<IProduct> TryGetChildProducts();
        IReadOnlyList<IProductGroup> GetChildGroups();
    }

    public interface IGroupModifier : IEntity
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal : IEntity
    {
    }

    public interface ITerminalsGroup : IEntity
    {
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection : IEntity
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, Type entityType) : base($"{entityType.Name} {id} not found.")
        {
        }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message)
        {
        }
    }

    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message) : base(message)
        {
        }
    }
}
