// Stand-in for the point-of-sale host's plug-in API (assembly Brarovo.Front.Api): the data types
// the plug-in reads, no behaviour.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Update
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }

    public interface ICafeSession : IEntity
    {
        IUser ResponsibleManager { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        IUser Courier { get; }
    }
}

namespace Brarovo.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder : IEntity
    {
        int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public interface IPaymentType : IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItem : IEntity
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsExternal { get; }
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IRole
    {
        string Name { get; }
    }

    public interface IUser : IEntity
    {
        string Name { get; }
        bool IsSessionOpen { get; }
        IReadOnlyList<IRole> GetUserRoles();
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale : IEntity
    {
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }

    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public interface IPrinterRef
    {
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum ButtonWidth
    {
        FloatableToContent
    }

    public enum InputDialogTypes
    {
        IntegerPositive
    }

    public class InputDialogResult
    {
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public NumberInputDialogResult(int number)
        {
            Number = number;
        }

        public int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public class ChequeCardPayment
    {
        public string Name { get; set; }
    }

    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }

    public class BeforeDoCheckActionResult
    {
    }
}
