// Stand-in for the point-of-sale host: the operations it offers plug-ins, doing the real work on
// its in-memory orders, payments and users.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Fiscalization;
using Brarovo.Front.Api.UI;

namespace Stubs.Pos
{
    public partial class Host : IOperationService
    {
        private class EditSession : IEditSession
        {
            public readonly List<(Order order, Action change)> Changes = new List<(Order, Action)>();

            public void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrder order, IUser cashier)
            {
                Changes.Add(((Order)order, () => ((Order)order).Items.Add(new PaymentItem { Type = paymentType, Sum = sum })));
            }

            public void AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string originalData, IPaymentType paymentType, IOrder order, IUser cashier)
            {
                Changes.Add(((Order)order, () => ((Order)order).Items.Add(new PaymentItem { Type = paymentType, Sum = sum, IsExternal = true, IsProcessed = isProcessed })));
            }

            public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order)
            {
                Changes.Add(((Order)order, () => Item(order, paymentItem).Sum = sum));
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
            {
                Changes.Add(((Order)order, () => ((Order)order).Items.Remove(Item(order, paymentItem))));
            }
        }

        public List<(IPaymentProcessor processor, FiscalPaymentTypeGroup group)> PaymentSystems { get; } = new List<(IPaymentProcessor, FiscalPaymentTypeGroup)>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
        public List<(string service, string operation, Func<object, object> handler)> ExternalOperations { get; } = new List<(string, string, Func<object, object>)>();
        public List<(string caption, Action<(IViewManager, IReceiptPrinter)> onClick)> PluginButtons { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public List<string> Messages { get; } = new List<string>();

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isCardPayment, FiscalPaymentTypeGroup fiscalGroup)
            => Registration.Add(PaymentSystems, (paymentProcessor, fiscalGroup));

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Registration.Add(ChequeTaskProcessors, processor);

        public IDisposable RegisterExternalOperation<TIn, TOut>(string serviceName, string operationName, Func<(TIn input, string pluginId, int timeout, Guid userId), TOut> handler, string inputSchema = null, string outputSchema = null)
            => Registration.Add(ExternalOperations, (serviceName, operationName, new Func<object, object>(input => handler(((TIn)input, "host", 30000, Cashier.Id)))));

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> onClick)
            => Registration.Add(PluginButtons, (caption, new Action<(IViewManager, IReceiptPrinter)>(onClick)));

        public void AddNotificationMessage(string message, string source, TimeSpan? displayTime = null) => Message("notification from " + source + ": " + message);

        public void AddWarningMessage(string message, string source, TimeSpan? displayTime = null) => Message("warning from " + source + ": " + message);

        public bool IsAllCafeSessionsOpen() => Session.IsOpen;

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey)
            => PaymentTypes.Where(type => type.PaymentSystemKey == paymentSystemKey).ToList();

        public IReadOnlyList<IUser> GetUsers(bool includeDeleted) => Users.ToList();

        public IUser TryGetUserById(Guid id) => Users.FirstOrDefault(user => user.Id == id);

        public IOrder TryGetOrderById(Guid id)
        {
            lock (Orders) return Orders.FirstOrDefault(order => order.Id == id);
        }

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException("Order " + id + " not found");

        public IDeliveryOrder GetDeliveryOrderById(Guid id) => GetOrderById(id) as IDeliveryOrder ?? throw new InvalidOperationException("Order " + id + " is not a delivery order");

        public ICredentials AuthenticateByPin(string pin)
        {
            User user = Users.FirstOrDefault(u => u.Pin == pin);
            return user == null ? throw new AuthenticationException("Unknown PIN") : new Credentials(user);
        }

        public ICredentials AuthenticateByUser(IUser user, Guid clientId) => new Credentials(user);

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var changes = ((EditSession)session).Changes;
            lock (Orders)
            {
                foreach (Order order in changes.Select(c => c.order).Distinct())
                {
                    CheckEditable(order, credentials);
                }
                changes.ForEach(c => c.change());
            }
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var session = new EditSession();
            session.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order);
            SubmitChanges(session, credentials);
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            => Delete(paymentItem, order, credentials, external: false);

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            => Delete(paymentItem, order, credentials, external: true);

        /// <summary>A plain item is deleted with DeletePaymentItem, an external one with DeleteExternalPaymentItem.</summary>
        private void Delete(IPaymentItem paymentItem, IOrder order, ICredentials credentials, bool external)
        {
            if (paymentItem.IsExternal != external)
            {
                throw new InvalidOperationException((paymentItem.IsExternal ? "An external" : "A plain") + " payment item is not deleted with " + (external ? "DeleteExternalPaymentItem" : "DeletePaymentItem"));
            }
            var session = new EditSession();
            session.DeletePaymentItem(paymentItem, order);
            SubmitChanges(session, credentials);
        }

        /// <summary>Pays every payment item of a registered payment system silently, then closes the order.</summary>
        public void PayOrder(IOrder order, bool isProcessed, ICredentials credentials, IReceiptPrinter printer = null)
        {
            CheckEditable((Order)order, credentials);
            Close((Order)order, ((Credentials)credentials).User, printer ?? Printer, null, interactive: false);
        }

        public void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, IReceiptPrinter printer = null, IPaymentDataContext context = null)
        {
            CheckEditable((Order)order, credentials);
            PaymentItem item = Item(order, paymentItem);
            Processor(item.Type)?.PaySilently(item.Sum, order, item, Guid.NewGuid(), null, ((Credentials)credentials).User, printer ?? Printer, context);
            item.IsProcessed = true;
        }

        public IPrinterRef GetReportPrinter() => ReportPrinter;

        public bool Print(IPrinterRef printer, XElement document, bool throwOnError) => ((ReceiptPrinter)printer).Print(document);

        /// <summary>The payment system registered for this payment type, or null for a plain type.</summary>
        public IPaymentProcessor Processor(IPaymentType type)
        {
            string key = PaymentTypes.FirstOrDefault(t => t.Id == type.Id)?.PaymentSystemKey;
            lock (PaymentSystems) return PaymentSystems.Select(p => p.processor).FirstOrDefault(p => key != null && p.PaymentSystemKey == key);
        }

        /// <summary>Closes an order as the host does after the cashier's "pay": BeforeDoCheque, the
        /// payments, the cheque task processors, the cash cheque, then OrderChanged.</summary>
        private void Close(Order order, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, bool interactive)
        {
            if (order.Status == OrderStatus.Closed)
            {
                throw new InvalidOperationException("Order " + order.Number + " is already closed");
            }
            Notifications.BeforeDoCheque.OnNext((order, order.Payments, this, viewManager));
            if (order.Items.Sum(i => i.Sum) < order.ResultSum)
            {
                throw new PaymentActionFailedException("Order " + order.Number + " is not fully paid");
            }
            foreach (PaymentItem item in order.Items.Where(i => !i.IsProcessed).ToList())
            {
                IPaymentProcessor processor = Processor(item.Type);
                if (processor == null)
                {
                    item.IsProcessed = true;
                    continue;
                }
                if (!interactive || processor.CanPaySilently(item.Sum, order.Id, item.Type.Id, null))
                {
                    processor.PaySilently(item.Sum, order, item, Guid.NewGuid(), null, cashier, printer, null);
                }
                else
                {
                    processor.Pay(item.Sum, order, item, Guid.NewGuid(), null, cashier, this, printer, viewManager, null);
                }
                item.IsProcessed = true;
            }
            var task = new ChequeTask
            {
                OrderId = order.Id,
                CardPayments = order.Items.Where(i => Processor(i.Type) != null).Select(i => new ChequeCardPayment { Name = i.Type.Name }).ToList()
            };
            List<IChequeTaskProcessor> processors;
            lock (ChequeTaskProcessors) processors = ChequeTaskProcessors.ToList();
            processors.ForEach(p => p.AfterDoCheckAction(task, new PostResult(), null, viewManager));
            Print(printer, "Кассовый чек №", order, Notifications.CashChequePrinting.Raise(order.Id).Select(c => c.AfterCheque));
            order.Status = OrderStatus.Closed;
            Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Update));
        }

        private void CheckEditable(Order order, ICredentials credentials)
        {
            if (!(credentials is Credentials))
            {
                throw new AuthenticationException("Not signed in");
            }
            if (order.IsLocked)
            {
                throw new EntityAlreadyInUseException("Order " + order.Number + " is open on a terminal");
            }
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
            {
                throw new InvalidOperationException("Order " + order.Number + " is " + order.Status);
            }
        }

        private static PaymentItem Item(IOrder order, IPaymentItem paymentItem)
        {
            return ((Order)order).Items.FirstOrDefault(i => i.Id == paymentItem.Id) ?? throw new InvalidOperationException("No such payment item");
        }

        private void Message(string text)
        {
            lock (Messages) Messages.Add(text);
            Console.WriteLine("host: " + text);
        }
    }
}
