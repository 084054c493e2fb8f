// Stand-in for the point-of-sale host: its orders, payments, users and sessions, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;

namespace Stubs.Pos
{
    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>The key of the payment system that takes this type, or null for a plain type such as cash.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsExternal { get; set; }
        public bool IsProcessed { get; set; }
    }

    public class Role : IRole
    {
        public string Name { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Pin { get; set; }
        public List<Role> Roles { get; } = new List<Role>();
        public bool IsSessionOpen { get; set; }
        public IReadOnlyList<IRole> GetUserRoles() => Roles;
    }

    public class Credentials : ICredentials
    {
        public Credentials(IUser user)
        {
            User = user;
        }

        public IUser User { get; }
    }

    public class CafeSession : ICafeSession
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool IsOpen { get; set; }
        public IUser ResponsibleManager { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
        /// <summary>An order open on a terminal is locked: the host refuses to change it.</summary>
        public bool IsLocked { get; set; }
        public List<PaymentItem> Items { get; } = new List<PaymentItem>();
        public decimal ProcessedPaymentsSum => Items.Where(i => i.IsProcessed).Sum(i => i.Sum);
        /// <summary>A copy, as a host hands out: changes go through the host's operations.</summary>
        public IReadOnlyList<IPaymentItem> Payments => Items.Cast<IPaymentItem>().ToList();
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public IUser Courier { get; set; }
    }

    public class OrderPayScreen : IOrderPayScreen
    {
    }

    public class OrderEditScreen : IScreen
    {
    }
}
