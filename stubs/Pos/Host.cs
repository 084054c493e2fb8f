// Stand-in for the point-of-sale host: sets up the plug-in's context, loads the plug-in and does
// what a cashier does at the terminal, raising the notifications a plug-in subscribes to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;

namespace Stubs.Pos
{
    public partial class Host
    {
        private int lastOrderNumber;

        public Host(string dataDirectory)
        {
            Directory.CreateDirectory(dataDirectory);
            DataDirectory = dataDirectory;
            PluginContext.Log = Log;
            PluginContext.Operations = this;
            PluginContext.Notifications = Notifications;
            PluginContext.Integration = new Integration(dataDirectory);
        }

        public string DataDirectory { get; }
        public PosLog Log { get; } = new PosLog();
        public PosNotifications Notifications { get; } = new PosNotifications();
        public ViewManager ViewManager { get; } = new ViewManager();
        public ReceiptPrinter Printer { get; } = new ReceiptPrinter();
        public ReceiptPrinter ReportPrinter { get; } = new ReceiptPrinter();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<User> Users { get; } = new List<User>();
        public List<Order> Orders { get; } = new List<Order>();
        public CafeSession Session { get; } = new CafeSession();
        /// <summary>The cashier at the terminal: the host's actions are done as this user.</summary>
        public User Cashier { get; set; }

        /// <summary>Creates the plug-in as the host loads it. Under Mono its constructor's last step,
        /// starting a WPF dispatcher, fails for want of PresentationFramework: the host reports that
        /// and keeps the plug-in and what it registered before.</summary>
        public IFrontPlugin LoadPlugin(Type pluginType)
        {
            var plugin = (IFrontPlugin)FormatterServices.GetUninitializedObject(pluginType);
            Run("start the plug-in", () => pluginType.GetConstructor(Type.EmptyTypes).Invoke(plugin, null));
            return plugin;
        }

        public void UnloadPlugin(IFrontPlugin plugin) => Run("stop the plug-in", plugin.Dispose);

        public PaymentType AddPaymentType(string name, string paymentSystemKey = null)
        {
            var type = new PaymentType { Name = name, PaymentSystemKey = paymentSystemKey };
            PaymentTypes.Add(type);
            return type;
        }

        public User AddUser(string name, string pin, params string[] roles)
        {
            var user = new User { Name = name, Pin = pin };
            user.Roles.AddRange(roles.Select(role => new Role { Name = role }));
            Users.Add(user);
            return user;
        }

        public Order CreateOrder(decimal sum, bool delivery = false, IUser courier = null)
        {
            Order order = delivery ? new DeliveryOrder { Courier = courier } : new Order();
            order.ResultSum = sum;
            lock (Orders)
            {
                order.Number = ++lastOrderNumber;
                Orders.Add(order);
            }
            return order;
        }

        public void OpenCafeSession(User manager)
        {
            Notifications.CafeSessionOpening.OnNext((Printer, ViewManager));
            Session.IsOpen = true;
            Session.ResponsibleManager = manager;
            Notifications.CafeSessionChanged.OnNext(new EntityChangedEventArgs<ICafeSession>(Session, EntityEventType.Update));
        }

        public void OpenUserSession(User user) => SetUserSession(user, true);

        public void CloseUserSession(User user) => SetUserSession(user, false);

        public void ChangeScreen(IScreen screen) => Notifications.ScreenChanged.OnNext(screen);

        /// <summary>Prints the bill: BeforeOrderBill, then the BillChequePrinting footers under it.</summary>
        public XElement PrintBill(Order order)
        {
            Notifications.BeforeOrderBill.OnNext((order, Cashier, this, ViewManager));
            order.Status = OrderStatus.Bill;
            return Print(Printer, "Счёт №", order, Notifications.BillChequePrinting.Raise(order.Id).Select(c => c.AfterFooter));
        }

        /// <summary>Prints a bill or cheque of the order with what the plug-ins add under it.</summary>
        private static XElement Print(IReceiptPrinter printer, string title, Order order, IEnumerable<XElement> additions)
        {
            var document = new XElement("doc", new XElement("center", title + order.Number), new XElement("pair", "Итого:", order.ResultSum));
            document.Add(additions.Where(e => e != null));
            printer.Print(new ReceiptSlip { Doc = document });
            return document;
        }

        public void CancelBill(Order order)
        {
            order.Status = OrderStatus.New;
            Notifications.OrderBillCancelled.OnNext((order, Cashier));
        }

        /// <summary>Adds a payment as the cashier does on the pay screen; a payment system may refuse it.</summary>
        public PaymentItem AddPayment(Order order, PaymentType type, decimal sum)
        {
            var processor = Processor(type);
            PaymentItem item = null;
            Run("add the payment", () =>
            {
                processor?.CollectData(order.Id, type.Id, Cashier, Printer, ViewManager, null);
                item = new PaymentItem { Type = type, Sum = sum };
                lock (Orders) order.Items.Add(item);
                processor?.OnPaymentAdded(order, item, Cashier, this, Printer, ViewManager, null);
            });
            return item;
        }

        /// <summary>The cashier's "pay": a payment system's item is paid silently when it can be, else interactively.</summary>
        public bool CloseOrder(Order order) => Run("close the order", () => Close(order, Cashier, Printer, ViewManager, interactive: true));

        /// <summary>Returns the order's payments through their payment systems and deletes the order.</summary>
        public bool ReturnOrder(Order order, bool silently = false)
        {
            return Run("return the payment", () =>
            {
                foreach (PaymentItem item in order.Items.Where(i => i.IsProcessed).ToList())
                {
                    var processor = Processor(item.Type);
                    if (silently)
                    {
                        processor?.ReturnPaymentSilently(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, Cashier, Printer, null);
                    }
                    else
                    {
                        processor?.ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, Cashier, Printer, ViewManager, null);
                    }
                    item.IsProcessed = false;
                }
                order.Status = OrderStatus.Deleted;
                Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Update));
            });
        }

        public TOut CallExternalOperation<TIn, TOut>(string service, string operation, TIn input)
        {
            Func<object, object> handler;
            lock (ExternalOperations) handler = ExternalOperations.First(o => o.service == service && o.operation == operation).handler;
            return (TOut)handler(input);
        }

        public bool PressPluginButton(string caption)
        {
            Action<(Brarovo.Front.Api.UI.IViewManager, IReceiptPrinter)> onClick;
            lock (PluginButtons) onClick = PluginButtons.First(b => b.caption == caption).onClick;
            return Run("run the button \"" + caption + "\"", () => onClick((ViewManager, Printer)));
        }

        private void SetUserSession(User user, bool open)
        {
            user.IsSessionOpen = open;
            Notifications.UserSessionChanged.OnNext(new List<IUser> { user });
        }

        /// <summary>Does a host action; what the plug-in throws is reported in one line, as a host does.</summary>
        private bool Run(string action, Action body)
        {
            try
            {
                body();
                return true;
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                string kind = ex is PaymentActionCancelledException ? "cancelled" : "failed";
                Message("could not " + action + " (" + kind + "): " + ex.GetType().Name + ": " + ex.Message.Split('\n')[0]);
                return false;
            }
        }
    }
}
