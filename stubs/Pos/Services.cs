// Stand-in for the point-of-sale host: its log, data directory, notifications, dialogs and printers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;

namespace Stubs.Pos
{
    public class PosLog : ILog
    {
        private readonly List<string> lines = new List<string>();

        public IReadOnlyList<string> Lines { get { lock (lines) return lines.ToList(); } }

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private void Write(string level, string message)
        {
            lock (lines) lines.Add(level + " " + message);
            Console.WriteLine("plugin " + level + ": " + message);
        }
    }

    public class Integration : IIntegrationService
    {
        private readonly string directory;

        public Integration(string directory)
        {
            this.directory = directory;
        }

        public string GetDataStorageDirectoryPath() => directory;
    }

    public class ChequePrinting<TCheque> : IChequePrintingNotification<TCheque>
    {
        private readonly List<Func<Guid, TCheque>> handlers = new List<Func<Guid, TCheque>>();

        public IDisposable Subscribe(Func<Guid, TCheque> handler) => Registration.Add(handlers, handler);

        public bool HasHandlers { get { lock (handlers) return handlers.Count > 0; } }

        public List<TCheque> Raise(Guid orderId)
        {
            List<Func<Guid, TCheque>> current;
            lock (handlers) current = handlers.ToList();
            return current.Select(handler => handler(orderId)).Where(cheque => cheque != null).ToList();
        }
    }

    public class PosNotifications : INotificationService
    {
        public ChequePrinting<BillCheque> BillChequePrinting { get; } = new ChequePrinting<BillCheque>();
        public ChequePrinting<CashCheque> CashChequePrinting { get; } = new ChequePrinting<CashCheque>();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; } = new Subject<EntityChangedEventArgs<ICafeSession>>();
        public Subject<IReadOnlyList<IUser>> UserSessionChanged { get; } = new Subject<IReadOnlyList<IUser>>();
        public Subject<(IOrder Order, IUser User)> OrderBillCancelled { get; } = new Subject<(IOrder, IUser)>();
        public Subject<(IOrder order, IReadOnlyCollection<IPaymentItem> paymentItems, IOperationService operations, IViewManager viewManager)> BeforeDoCheque { get; } = new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
        public Subject<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> BeforeOrderBill { get; } = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();

        IChequePrintingNotification<BillCheque> INotificationService.BillChequePrinting => BillChequePrinting;
        IChequePrintingNotification<CashCheque> INotificationService.CashChequePrinting => CashChequePrinting;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionOpening => CafeSessionOpening;
        IObservable<EntityChangedEventArgs<ICafeSession>> INotificationService.CafeSessionChanged => CafeSessionChanged;
        IObservable<IReadOnlyList<IUser>> INotificationService.UserSessionChanged => UserSessionChanged;
        IObservable<(IOrder Order, IUser User)> INotificationService.OrderBillCancelled => OrderBillCancelled;
        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> paymentItems, IOperationService operations, IViewManager viewManager)> INotificationService.BeforeDoCheque => BeforeDoCheque;
        IObservable<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> INotificationService.BeforeOrderBill => BeforeOrderBill;
    }

    /// <summary>Answers popups and keyboards from a queue its caller fills, and keeps what was shown.</summary>
    public class ViewManager : IViewManager
    {
        public Queue<object> Answers { get; } = new Queue<object>();
        public List<string> Shown { get; } = new List<string>();

        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth, string okButtonText = null)
        {
            return (int)Answer(title + ": " + string.Join(" | ", items));
        }

        /// <summary>The queued answer is the text of the chosen item, or null to close the chooser.</summary>
        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textSelector, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.FloatableToContent)
        {
            var text = (string)Answer(title + ": " + string.Join(" | ", items.Select(textSelector)));
            return items.FirstOrDefault(item => textSelector(item) == text);
        }

        public string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool onlyDigits, string regex, string placeholder)
        {
            return (string)Answer(title);
        }

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type, int? initialValue, string hint, string okButtonText)
        {
            var number = (int?)Answer(title);
            return number.HasValue ? new NumberInputDialogResult(number.Value) : null;
        }

        public void ShowOkPopup(string title, string message, string okButtonText = null) => Show(title + ": " + message);
        public bool ShowYesNoPopup(string title, string message, string yesButtonText, string noButtonText) => (bool)Answer(title + ": " + message);
        public void ShowErrorPopup(string message, string title = null) => Show(message);

        private object Answer(string shown)
        {
            Show(shown);
            if (Answers.Count == 0)
            {
                throw new InvalidOperationException("No answer queued for: " + shown);
            }
            return Answers.Dequeue();
        }

        private void Show(string text)
        {
            Shown.Add(text);
            Console.WriteLine("screen: " + text);
        }
    }

    /// <summary>A printer that keeps and prints each document it gets.</summary>
    public class ReceiptPrinter : IReceiptPrinter, IPrinterRef
    {
        private readonly List<XElement> printed = new List<XElement>();

        public IReadOnlyList<XElement> Printed { get { lock (printed) return printed.ToList(); } }

        public bool Print(ReceiptSlip slip) => Print(slip.Doc);

        public bool Print(XElement document)
        {
            lock (printed) printed.Add(document);
            Console.WriteLine("printer: " + document);
            return true;
        }
    }

    internal sealed class Registration : IDisposable
    {
        private readonly Action remove;

        private Registration(Action remove)
        {
            this.remove = remove;
        }

        public static IDisposable Add<T>(List<T> list, T item)
        {
            lock (list) list.Add(item);
            return new Registration(() => { lock (list) list.Remove(item); });
        }

        public void Dispose() => remove();
    }
}
