/*
 * Turns open orders into QR payment requests and later settles the orders when the payment state
 * reported by AlsarenSbp says they were paid. The constructor subscribes to host notifications,
 * registers external operations, a cheque task processor and a payment system, and starts a
 * polling timer. BillCheque asks AlsarenSbp.GenerateQR for a QR and stores it in Storage as a NEW
 * record. state_callback polls each NEW record with AlsarenSbp.GetState and, on success, adds the
 * payment and pays or prepays the order, marking the record PAID. The number field carries the
 * cash link picked in BeforeOrderBill into the next BillCheque, so the order of those calls
 * matters; links themselves live in CashLinksStorage, filled by GenerateCashLinks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Fiscalization;
using Brarovo.Front.Api.Licensing;
using Brarovo.Front.Api.VeldeDex.Helpers;
using Brarovo.Front.Api.VeldeDex.Properties;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.VeldeDex
{
    /// <summary>
    /// Implements both IObserver interfaces so the instance itself can be passed to Subscribe for
    /// ScreenChanged and OrderChanged; every subscription is kept for Dispose.
    /// </summary>
    [PluginLicenseModuleId(21042418)]
    public class VeldeDex : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Read once when the type is initialized, so a changed setting applies only after reload.
        /// When false, bill cheque printing and (with cash links) BeforeOrderBill are hooked; when
        /// true, order changes are hooked and CashCheque appends the bill output instead.
        /// </summary>
        public static bool use_fz54 = Settings.Default.fz_54;

        /// <summary>
        /// Created in the constructor over the file name cashlinks.json; BeforeOrderBill lists its
        /// numbers in a chooser and GenerateCashLinks rebuilds it.
        /// </summary>
        public static Storage<List<CashLink>> CashLinksStorage { get; set; }

        /// <summary>
        /// A stack, so Dispose releases subscriptions in the reverse of the order they were pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Drives state_callback; the callback pushes its own next tick an hour away while it works
        /// and restores the interval in finally, so a poll is not re-entered by the next tick
        /// unless it runs longer than an hour.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Created near the end of the constructor; PaymentType reads its PaymentSystemKey, so
        /// PaymentType cannot be read before that point without a null dereference.
        /// </summary>
        private static AlsarenSbpPaymentProcessor paymentProcessor;
        /// <summary>
        /// Cash link identifier for the bill in progress, one value shared by all orders.
        /// BeforeOrderBill resets and sets it; BillCheque falls back to default_cash_link when it
        /// is null.
        /// </summary>
        private string number;
        /// <summary>
        /// Set only when InitializeUiDispatcher created the Application itself;
        /// ShutdownUiDispatcher checks it.
        /// </summary>
        private static bool ownsApplication;

        /// <summary>
        /// Looked up on every access rather than cached: the first active payment type registered
        /// under the processor's key, or null when the host returns null or an empty list.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                IReadOnlyList<IPaymentType> types = PluginContext.Operations.GetActivePaymentTypes(paymentProcessor.PaymentSystemKey);
                if (types == null)
                {
                    return null;
                }
                return types.FirstOrDefault();
            }
        }

        /// <summary>
        /// Each pushed subscription is disposed, including the external operations and the payment
        /// system registration, before the UI dispatcher is shut down.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            ShutdownUiDispatcher();
        }

        public VeldeDex()
        {
            // The storage object is replaced on every construction, so the static property always
            // points at the latest instance's storage.
            CashLinksStorage = new Storage<List<CashLink>>("cashlinks.json");
            // A process-wide setting for ServicePointManager-based HTTP, which includes the
            // WebClient used in SendDriverNotification.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info($"VeldeDex started...");
            PluginContext.Log.Info($"UseFZ54: {use_fz54}");
            // Exactly one of the two branches runs, so either bill cheque printing or order change
            // events are observed, never both.
            if (!use_fz54)
            {
                subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(this.BillCheque));
            }
            if (use_fz54)
            {
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
            }
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
            // At cafe session opening every stored QR record is removed and saved, so records from
            // an earlier session are neither polled nor reused.
            subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(delegate (ValueTuple<IReceiptPrinter, IViewManager> ctx)
            {
                Storage.RemoveAllData();
                Storage.Save();
            }));
            // The responsible manager's id is saved to settings; it is compared with users in
            // UserSessionChanged and used as the fallback driver id in SendDriverNotification.
            subscriptions.Push(PluginContext.Notifications.CafeSessionChanged.Subscribe(delegate (EntityChangedEventArgs<ICafeSession> ctx)
            {
                IUser user = ctx.Entity.ResponsibleManager;
                PluginContext.Log.Info($"UserSessionChanged id: {user?.Id}");
                if (user != null)
                {
                    Settings.Default.user_id = user.Id;
                    Settings.Default.Save();
                }
            }));
            // Roles come from a comma-separated setting with spaces trimmed, e.g. "Cashier,
            // Manager" gives ["Cashier", "Manager"]. Open sessions go to HandleOpenSession; a
            // closed session is handled only for the saved user id. Exceptions are logged here so
            // they do not escape into the notification stream.
            subscriptions.Push(PluginContext.Notifications.UserSessionChanged.Subscribe(delegate (IReadOnlyList<IUser> users)
            {
                try
                {
                    string[] roles = Settings.Default.cashier_roles.Split(',').Select(delegate (string role)
                    {
                        return role.Trim();
                    })
                    .ToArray();
                    foreach (IUser user in users)
                    {
                        PluginContext.Log.Info($"User {user.Name} session is {user.IsSessionOpen}");
                        if (user.IsSessionOpen)
                        {
                            AuthHelper.HandleOpenSession(user, roles);
                        }
                        else if (Settings.Default.user_id == user.Id)
                        {
                            AuthHelper.HandleClosedSession(user, roles);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                }
            }));
            // Cancelled bills are mapped to their order and handed to OrderBillWatcher.
            subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Select(context => context.Order).Subscribe(new OrderBillWatcher()));
            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(this.CashCheque));
            subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
            subscriptions.Push(PluginContext.Notifications.BeforeDoCheque.Subscribe(this.BeforeDoCheque));
            // Item1 is the order id. Every 100 ms for up to 3 seconds it looks for a PAID record,
            // then a NEW one, and returns that record's QR payload; if BillCheque stores a record
            // about 250 ms after the call, the third pass returns it. A PAID record with no
            // response yields null, and nothing found in time throws.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "GetSbpPaymentUrl", (ValueTuple<Guid, string, int, Guid> callback) => {
                PluginContext.Log.Info("GetSbpPaymentUrl");
                Stopwatch sw = new Stopwatch();
                sw.Start();
                AlsarenSbpData data;
                do
                {
                    data = Storage.GetData(callback.Item1, OrderStatusEnum.PAID);
                    if (data != null)
                    {
                        QrResponse response = data.response;
                        if (response == null)
                        {
                            return null;
                        }
                        return response.payload;
                    }
                    else
                    {
                        data = Storage.GetData(callback.Item1, OrderStatusEnum.NEW);
                        if (data == null)
                        {
                            // The sleep happens only when neither a PAID nor a NEW record exists,
                            // so a found record returns at once.
                            Thread.Sleep(100);
                        }
                        else
                        {
                            PluginContext.Log.Info("GetSbpPaymentUrl: " + data?.response?.payload);
                            return data.response?.payload;
                        }
                    }
                }
                while (sw.Elapsed < TimeSpan.FromSeconds(3.0));
                PluginContext.Log.Info("GetSbpPaymentUrl exception");
                throw new Exception("NOT FOUND");
            }, null, null));
            // The input is ignored; it only raises the static Cancel flag on the processor class
            // and returns an empty string.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "CancelSBPPayment", delegate ((string OpId, string PluginId, int Timeout, Guid UserId) ctx)
            {
                PluginContext.Log.Info("CancelSBPPayment");
                AlsarenSbpPaymentProcessor.Cancel = true;
                return "";
            }, null, null));
            // Runs BillCheque synchronously first so a QR exists, then returns the NEW record's
            // payload. If BillCheque produced no record (closed session, already paid, closed
            // order, zero sum), it throws.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "SmartGetSbpPaymentUrl", delegate ((Guid Guid, string, int, Guid) callback)
            {
                PluginContext.Log.Info("SmartGetSbpPaymentUrl");
                this.BillCheque(callback.Guid);
                AlsarenSbpData data = Storage.GetData(callback.Guid, OrderStatusEnum.NEW);
                if (data != null)
                {
                    QrResponse response = data.response;
                    return response?.payload;
                }
                throw new Exception("NOT FOUND");
            }, null, null));
            // OpId carries a JSON GetSbpPrepaymentPaymentUrlRequest. The order's item of this
            // payment type is set to request.sum before BillCheque, so GetSum returns exactly that
            // amount; the record is then flagged as prepayment so state_callback takes the prepay
            // path.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", delegate ((string OpId, string PluginId, int Timeout, Guid UserId) ctx)
            {
                PluginContext.Log.Info("GetSbpPrepaymentPaymentUrl " + ctx.OpId);
                GetSbpPrepaymentPaymentUrlRequest request = JsonConvert.DeserializeObject<GetSbpPrepaymentPaymentUrlRequest>(ctx.OpId);
                VeldeDex.SetType(VeldeDex.PaymentType, request.orderId, request.sum, request.sum, request.sum, PluginContext.Operations, false);
                this.BillCheque(request.orderId);
                AlsarenSbpData data = Storage.GetData(request.orderId);
                if (data != null)
                {
                    data.prepayment = true;
                    Storage.Save();
                    QrResponse response = data.response;
                    return response?.payload;
                }
                throw new Exception("NOT FOUND");
            }, null, null));
            // The timer is assigned before it is started, since each tick changes it. A zero due
            // time makes the first poll run at once. After that, the interval from settings applies.
            timer = new Timer(state_callback, null, Timeout.InfiniteTimeSpan, Settings.Default.interval);
            timer.Change(TimeSpan.Zero, Settings.Default.interval);
            // Both menu buttons and the BeforeOrderBill hook exist only when cash links are
            // enabled in settings.
            if (Settings.Default.use_cash_links)
            {
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Райффайзен: Сгенерировать/ввести кассовые ссылки", GenerateCashLinks));
                // Manages the default cash link. With a default set, choice -1 cancels, 0 asks for
                // a new number (a cancelled keyboard keeps the current one) and 1 resets it to an
                // empty string, which BillCheque and BeforeOrderBill treat as no default.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Райффайзен: Кассовая ссылка по умолчанию", delegate ((IViewManager, IReceiptPrinter) callback)
                {
                    // This local shadows the number field; only settings are changed here.
                    string number = Settings.Default.default_cash_link;
                    if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
                    {
                        int enter = callback.Item1.ShowChooserPopup("Текущая ссылка: " + Settings.Default.default_cash_link + "\nВыберите действие", new List<string> { "Ввести новый номер", "Сбросить" }, -1, ButtonWidth.FloatableToContent, null);
                        if (enter == -1)
                        {
                            return;
                        }
                        if (enter == 0)
                        {
                            number = callback.Item1.ShowKeyboard("Введите идентификатор кассовой ссылки", "", true, int.MaxValue, false, false, null, null) ?? Settings.Default.default_cash_link;
                        }
                        if (enter == 1)
                        {
                            number = "";
                        }
                    }
                    else
                    {
                        // With no default yet, the keyboard is shown directly; a cancelled
                        // keyboard keeps the existing empty value.
                        number = callback.Item1.ShowKeyboard("Введите идентификатор кассовой ссылки", "", true, int.MaxValue, false, false, null, null) ?? Settings.Default.default_cash_link;

                    }
                    Settings.Default.default_cash_link = number;
                    Settings.Default.Save();
                }));
                // In the fz54 mode no BeforeOrderBill hook is added, so the link is picked only
                // through BeforeDoCheque.
                if (!use_fz54)
                {
                    subscriptions.Push(PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBill));
                }
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // From here on PaymentType can be read; the processor is registered as a non-fiscal
            // payment system and its registration is disposed with the rest.
            paymentProcessor = new AlsarenSbpPaymentProcessor();
            this.subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false, FiscalPaymentTypeGroup.NonFiscal));
            Helper.Hide();
            // Runs last so the constructor returns only after a WPF Application exists.
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Acts only when the payments include this plugin's type, the order is not closed and not
        /// already fully paid; e.g. ResultSum 1000 with ProcessedPaymentsSum 1000 returns at once.
        /// With cash links on and no default, it reuses BeforeOrderBill with a null user so the
        /// cashier picks a link. A null PaymentType makes the Any lambda throw, which the catch
        /// logs.
        /// </summary>
        private void BeforeDoCheque(ValueTuple<IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager> context)
        {
            try
            {
                if (!context.Item2.Any((IPaymentItem x) => x.Type.Id == VeldeDex.PaymentType.Id) || context.Item1.Status == OrderStatus.Closed || context.Item1.ProcessedPaymentsSum == context.Item1.ResultSum)
                {
                    return;
                }
                PluginContext.Log.Info("BeforeDoCheque " + context.Item1.Id.ToString());
                PluginContext.Log.Info(string.Format("use_cash_link {0} number {1} default_cash_link {2}", Settings.Default.use_cash_links, number, Settings.Default.default_cash_link));
                if (Settings.Default.use_cash_links && string.IsNullOrEmpty(Settings.Default.default_cash_link))
                {
                    BeforeOrderBill(new ValueTuple<IOrder, IUser, IOperationService, IViewManager>(context.Item1, null, context.Item3, context.Item4));
                }
            }
            catch (Exception x)
            {
                PluginContext.Log.Error(x.ToString());
            }
        }

        /// <summary>
        /// Matches the payment type by Name, not Id. number is reset to null first so a link picked
        /// for an earlier order is not reused. With a closed session or no view manager it stays
        /// null, and BillCheque then falls back to default_cash_link.
        /// </summary>
        private void BeforeOrderBill(ValueTuple<IOrder, IUser, IOperationService, IViewManager> context)
        {
            try
            {
                IPaymentType raiffaisenPaymentType = VeldeDex.PaymentType;
                if (raiffaisenPaymentType != null && context.Item1.Payments.Any((IPaymentItem c) => c.Type?.Name == raiffaisenPaymentType.Name))
                {
                    number = null;
                    PluginContext.Log.Info("SubscribeOnBeforeOrderBill, default: " + Settings.Default.default_cash_link);
                    if (!PluginContext.Operations.IsAllCafeSessionsOpen())
                    {
                        PluginContext.Log.Info("CafeSession is closed");
                    }
                    else
                    {
                        if (Settings.Default.use_cash_links && context.Item4 != null)
                        {
                            if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
                            {
                                number = Settings.Default.default_cash_link;
                            }
                            else
                            {
                                // The chooser lists numbers from CashLinksStorage; a cancelled or
                                // empty choice leaves number empty and stops, so BillCheque gets
                                // no link from this step.
                                number = context.Item4.ShowChooserPopup("Выберите ссылку", VeldeDex.CashLinksStorage.GetData().Select((CashLink a) => a.number).ToList(), (string a) => a, null, ButtonWidth.FloatableToContent);
                                if (string.IsNullOrEmpty(number))
                                {
                                    return;
                                }
                            }
                        }
                        PluginContext.Log.Info("Number: " + number);
                    }
                }
            }
            catch (Exception x)
            {
                PluginContext.Log.Error(x.ToString());
            }
        }

        /// <summary>
        /// Mode 0 asks AlsarenSbp.GenerateCashLinks for new links without a qrId, mode 1 looks up
        /// links by an entered qrId, and mode 2 drafts links from an entered qrId through
        /// LinkDraft. Then it saves the links, writes them to a text file, opens its folder and
        /// prints a slip.
        /// </summary>
        private void GenerateCashLinks(ValueTuple<IViewManager, IReceiptPrinter> tuple)
        {

            int enter = tuple.Item1.ShowChooserPopup("Выберите действие", new List<string>
            {
                "Генерация новых ссылок",
                "Ввод привязанных ссылок",
                "Ввод непривязанных ссылок"
            }, -1, ButtonWidth.FloatableToContent, null);
            if (enter == -1)
            {
                return;
            }
            NumberInputDialogResult numberInputDialogResult = tuple.Item1.ShowInputDialog("Введите количество кассовых ссылок", InputDialogTypes.IntegerPositive, default(int?), null, null) as NumberInputDialogResult;
            if (numberInputDialogResult == null)
            {
                return;
            }
            // The list is cleared before any link is entered, and each early return skips the Save
            // below, so the file keeps the earlier list while memory holds only links added so
            // far.
            VeldeDex.CashLinksStorage.RemoveAllData();
            for (int i = 1; i <= numberInputDialogResult.Number; i++)
            {
                CashLink link = new CashLink();
                string qrId = null;
                // Repeats only in mode 1, while the lookup returns null and the cashier agrees to
                // retry; a null qrId from the keyboard ends the whole run.
                do
                {
                    if (enter == 1 || enter == 2)
                    {
                        qrId = tuple.Item1.ShowKeyboard("Введите qrId для ссылки №" + i, "", true, int.MaxValue, false, false, null, null);
                        if (qrId == null)
                        {
                            return;
                        }
                    }
                    if (enter == 2)
                    {
                        link.response = AlsarenSbp.LinkDraft(qrId);
                    }
                    else
                    {
                        link.response = AlsarenSbp.GenerateCashLinks(qrId);
                    }
                }
                while (enter == 1 && link.response == null && tuple.Item1.ShowYesNoPopup("Не найдена ссылка с qrId: " + qrId, "Повторить ввод?", null, null));
                // A link the bank gave no QR for, or whose retry was declined, is left out.
                if (link.response == null)
                {
                    continue;
                }
                string number;
                // An empty identifier ends the whole run; a duplicate, checked against links added
                // in this run since the list was cleared, shows an error and asks again.
                for (;;)
                {
                    number = tuple.Item1.ShowKeyboard("Введите идентификатор кассовой ссылки №" + i, "", true, int.MaxValue, false, false, null, null);
                    if (string.IsNullOrEmpty(number))
                    {
                        return;
                    }
                    if (!VeldeDex.CashLinksStorage.GetData().Any((CashLink a) => a.number == number))
                    {
                        break;
                    }
                    tuple.Item1.ShowErrorPopup("Уже существует кассовая ссылка с таким идентификатором", null);
                }
                link.number = number;
                VeldeDex.CashLinksStorage.GetData().Add(link);
            }
            VeldeDex.CashLinksStorage.Save();
            // The file sits in the plugin data directory and is overwritten; each line is "number:
            // payload", while the printed slip lists "number: qrId".
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Кассовые ссылки.txt");
            string text = "";
            XElement payload = new XElement("doc");
            using (StreamWriter file = new StreamWriter(path, false))
            {
                // Every stored link has a response, since links without one were skipped above.
                foreach (CashLink link in VeldeDex.CashLinksStorage.GetData())
                {
                    file.WriteLine(link.number + ": " + link.response.payload);
                    text = text + link.number + ": " + link.response.payload + "\r\n";
                    payload.Add(new XElement("left", link.number + ": " + link.response.qrId));
                }
            }
            tuple.Item1.ShowOkPopup("Кассовые ссылки сгенерированы", "После нажатия кнопки ОК откроется папка с файлом Кассовые ссылки.txt\r\n\r\n" + text, null);
            // Opens the folder that holds the file, as the popup text announces, then prints the
            // slip on the receipt printer from the menu callback.
            Process.Start(Path.GetDirectoryName(path));
            tuple.Item2.Print(new ReceiptSlip
            {
                Doc = payload
            });
        }
        /// <summary>
        /// Acts only for orders with a payment whose type name matches PaymentType. In fz54 mode it
        /// runs BillCheque and places its footer after the cash cheque; otherwise it returns the
        /// result of CheckOrderAndReturn. Null means nothing is added.
        /// </summary>
        public CashCheque CashCheque(Guid orderId)
        {
            IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order != null)
            {
                IPaymentType raifPayment = PaymentType;
                if (raifPayment != null && order.Payments.Any((IPaymentItem c) => c.Type?.Name == raifPayment.Name))
                {
                    PluginContext.Log.Info("CashCheque " + orderId.ToString());
                    if (use_fz54)
                    {
                        return new CashCheque
                        {
                            AfterCheque = BillCheque(orderId)?.AfterFooter
                        };
                    }
                    return CheckOrderAndReturn(orderId);
                }
            }
            return null;
        }
        /// <summary>
        /// Re-reads the order and, when it has a payment of this type, calls Helper.Hide; the shown
        /// code returns null in every case, and errors are only logged.
        /// </summary>
        private static CashCheque CheckOrderAndReturn(Guid orderId)
        {
            try
            {
                IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order != null)
                {
                    IPaymentType raifPayment = PaymentType;
                    if (raifPayment != null && order.Payments.Any((IPaymentItem c) => c.Type?.Name == raifPayment.Name))
                    {
                        PluginContext.Log.Info("CheckOrderAndReturn " + orderId.ToString());
                        Helper.Hide();
                    }
                }
            }
            catch (Exception x)
            {
                PluginContext.Log.Error(x.ToString());
            }
            return null;
        }
        /// <summary>
        /// Polls every NEW record that has a QR response. The query result is copied to a list
        /// first, so status changes and saves during the loop do not disturb the enumeration.
        /// Missing or closed orders are skipped, and a null state leaves the record NEW for the
        /// next tick.
        /// </summary>
        private void state_callback(object s)
        {
            try
            {
                // Pushes the next tick an hour away while this poll runs; finally restores the
                // normal interval.
                this.timer.Change(TimeSpan.FromHours(1.0), TimeSpan.FromHours(1.0));
                if (!PluginContext.Operations.IsAllCafeSessionsOpen())
                {
                    PluginContext.Log.Info("CafeSession is closed");
                }
                else
                {
                    foreach (AlsarenSbpData data in from a in (from record in Storage.GetData(OrderStatusEnum.NEW)
                                                                  where record.response != null
                                                                  select record).ToList()
                                                       where a.status == OrderStatusEnum.NEW
                                                       select a)
                    {
                        IOrder order = PluginContext.Operations.TryGetOrderById(data.orderId);
                        if (order != null && order.Status != OrderStatus.Closed)
                        {
                            PluginContext.Log.InfoFormat("Опрашиваю order: {0}", data.orderId);
                            StateResponse stateResponse = AlsarenSbp.GetState(data.response, data.request.order);
                            PluginContext.Log.InfoFormat("state: {0}", JsonConvert.SerializeObject(stateResponse));
                            PluginContext.Log.Info(JsonConvert.SerializeObject(order.Status));
                            PluginContext.Log.Info(string.Format("Sum was {0} now is {1}", data.sum, order.ResultSum));
                            PluginContext.Log.Info("Order " + order.Status.ToString());
                            if (stateResponse != null)
                            {
                                if (stateResponse.paymentStatus == "SUCCESS" || stateResponse.paymentStatus == "PAID")
                                {
                                    try
                                    {
                                        // For a delivery order every existing payment item is
                                        // removed before the paid amount is added, with external
                                        // items removed through DeleteExternalPaymentItem,
                                        // authenticated by default_pin. An item in use is logged
                                        // as info, other errors are logged, and the loop goes on
                                        // to the next item.
                                        IDeliveryOrder delOrder = order as IDeliveryOrder;
                                        if (delOrder != null && order.Payments.Count > 0)
                                        {
                                            foreach (IPaymentItem pay in delOrder.Payments)
                                            {
                                                if (!pay.IsExternal)
                                                {
                                                    try
                                                    {
                                                        PluginContext.Log.Info("DeletePaymentItem " + pay.Type.Name);
                                                        PluginContext.Operations.DeletePaymentItem(pay, PluginContext.Operations.GetDeliveryOrderById(delOrder.Id), PluginContext.Operations.AuthenticateByPin(Settings.Default.default_pin));
                                                    }
                                                    catch (EntityAlreadyInUseException ex)
                                                    {
                                                        PluginContext.Log.Info(ex.Message);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        PluginContext.Log.Error(ex.ToString());
                                                    }
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        PluginContext.Log.Info("DeletePaymentItem " + pay.Type.Name);
                                                        PluginContext.Operations.DeleteExternalPaymentItem(pay, PluginContext.Operations.GetDeliveryOrderById(delOrder.Id), PluginContext.Operations.AuthenticateByPin(Settings.Default.default_pin));
                                                    }
                                                    catch (EntityAlreadyInUseException ex)
                                                    {
                                                        PluginContext.Log.Info(ex.Message);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        PluginContext.Log.Error(ex.ToString());
                                                    }
                                                }
                                            }
                                        }
                                        // Prepayment path: SetType with zero removes the current
                                        // item of this type, then adds an external item for
                                        // data.sum; the record is marked PAID and saved before
                                        // ProcessPrepay. If anything after that throws, the
                                        // catches below reset it to NEW, so the next tick repeats
                                        // all steps.
                                        if (data.prepayment)
                                        {
                                            VeldeDex.SetType(VeldeDex.PaymentType, data.orderId, 0m, 0m, 0m, PluginContext.Operations, false);
                                            VeldeDex.SetType(VeldeDex.PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations, true);
                                            data.status = OrderStatusEnum.PAID;
                                            if (delOrder != null && !string.IsNullOrEmpty(Settings.Default.driver_notification_server))
                                            {
                                                PluginContext.Log.Info("Courier: " + JsonConvert.SerializeObject(delOrder.Courier));
                                                // The courier id is sent when one is assigned,
                                                // otherwise the saved manager id from settings.
                                                SendDriverNotification(order.Number, delOrder.Courier?.Id ?? Settings.Default.user_id);
                                            }
                                            data.payment = stateResponse;
                                            Storage.Save();
                                            PluginContext.Log.Info("Process prepay");
                                            // The order is fetched again so ProcessPrepay sees the
                                            // item just added by SetType.
                                            PluginContext.Operations.ProcessPrepay(PluginContext.Operations.GetOrderById(data.orderId), PluginContext.Operations.GetOrderById(data.orderId).Payments.FirstOrDefault((IPaymentItem a) => a.Type.Id == VeldeDex.PaymentType.Id), PluginContext.Operations.AuthenticateByUser(), null, null);
                                            PluginContext.Operations.AddNotificationMessage("Order " + order.Number.ToString() + " was paid", "AlsarenSbp", null);
                                        }
                                        else
                                        {
                                            // Ordinary path: the item of this type is set to
                                            // data.sum (min and max equal), the record is marked
                                            // PAID and saved, then the order is paid.
                                            VeldeDex.SetType(VeldeDex.PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations, false);
                                            data.status = OrderStatusEnum.PAID;
                                            if (delOrder != null && !string.IsNullOrEmpty(Settings.Default.driver_notification_server))
                                            {
                                                PluginContext.Log.Info("Courier: " + JsonConvert.SerializeObject(delOrder.Courier));
                                                SendDriverNotification(order.Number, delOrder.Courier?.Id ?? Settings.Default.user_id);
                                            }
                                            data.payment = stateResponse;
                                            Storage.Save();
                                            PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(data.orderId), true, PluginContext.Operations.AuthenticateByUser(), null);
                                            PluginContext.Operations.AddNotificationMessage("Order " + order.Number.ToString() + " was paid", "AlsarenSbp", null);
                                        }
                                        // Skips the cancel check below, which applies only to
                                        // states that are not paid.
                                        continue;
                                    }
                                    catch (EntityAlreadyInUseException ex)
                                    {
                                        // The order is open for editing elsewhere. The cashier is
                                        // asked to leave the order screen, and the record is reset
                                        // to NEW, so the payment is added on a later tick.
                                        PluginContext.Log.Info(ex.Message);
                                        PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты Alsaren QR необходимо выйти из режима заказа", "AlsarenSbpQR", null);
                                        data.status = OrderStatusEnum.NEW;
                                        Storage.Save();
                                        continue;
                                    }
                                    catch (PaymentActionFailedException ex)
                                    {
                                        PluginContext.Log.Error(ex.ToString());
                                        PluginContext.Operations.AddWarningMessage(ex.Message, "AlsarenSbpQR", null);
                                        data.status = OrderStatusEnum.NEW;
                                        Storage.Save();
                                        continue;
                                    }
                                    catch (Exception ex)
                                    {
                                        PluginContext.Log.Error(ex.ToString());
                                        data.status = OrderStatusEnum.NEW;
                                        Storage.Save();
                                        continue;
                                    }
                                }
                                // Any state other than IN_PROGRESS, NO_INFO or NEW ends polling;
                                // e.g. a declined status marks the record CANCELED and stores that
                                // state. The three listed states keep the record NEW.
                                if (stateResponse.paymentStatus != "IN_PROGRESS" && stateResponse.paymentStatus != "NO_INFO" && stateResponse.paymentStatus != "NEW")
                                {
                                    data.status = OrderStatusEnum.CANCELED;
                                    data.payment = stateResponse;
                                    Storage.Save();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            finally
            {
                // Due time equals the interval, so the next poll starts one interval after this
                // one ends.
                this.timer.Change(Settings.Default.interval, Settings.Default.interval);
            }
        }
        /// <summary>
        /// POSTs JSON with driverId, orderNumber and a fixed orderType to the configured server
        /// plus a fixed path; trailing slashes on the server setting are trimmed first so the
        /// joined path has one slash. The API key goes as the Authorization header as is. Failures
        /// are only logged and do not affect the payment.
        /// </summary>
        private void SendDriverNotification(int orderNumber, Guid user)
        {
            try
            {
                using WebClient wb = new WebClient();
                wb.Encoding = Encoding.UTF8;
                string data = JsonConvert.SerializeObject(new
                {
                    driverId = user,
                    orderNumber = orderNumber,
                    orderType = "AlsarenQrCode",
                });
                string url = Settings.Default.driver_notification_server.TrimEnd('/') + "/api/v1/notifications/order/paid";
                PluginContext.Log.Info(url + "\r\n" + data);
                wb.Headers.Add("Content-Type: application/json");
                wb.Headers.Add($"Authorization: {Settings.Default.driver_notification_api_key}");
                string response = wb.UploadString(url, data);
                PluginContext.Log.Info(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Returns a BillCheque whose AfterFooter is printed after the bill, or null for nothing.
        /// Closed session, a PAID record or a closed order stop early. Otherwise any older record
        /// for the order is removed, so each call makes a fresh QR, stores it as NEW and either
        /// returns, prints or shows it depending on settings.
        /// </summary>
        public BillCheque BillCheque(Guid orderId)
        {
            PluginContext.Log.Info("BillCheque " + orderId.ToString());
            try
            {
                if (!PluginContext.Operations.IsAllCafeSessionsOpen())
                {
                    PluginContext.Log.Info("CafeSession is closed");
                    return null;
                }
                AlsarenSbpData data = Storage.GetData(orderId);
                if (data != null)
                {
                    PluginContext.Log.Info($"data.status {data.status}");
                    if (data.status == OrderStatusEnum.PAID)
                    {
                        return null;
                    }
                }
                IOrder order = PluginContext.Operations.GetOrderById(orderId);
                PluginContext.Log.Info($"order status {order.Status}");
                if (order.Status == OrderStatus.Closed)
                {
                    return null;
                }
                Storage.RemoveData(orderId);
                decimal sum = GetSum(order);
                // Delivery orders use the full ResultSum, not GetSum, and get no QR when they
                // already have payments and none of their type names is in the '|'-separated
                // payment_types_for_qr setting.
                if (order is IDeliveryOrder)
                {
                    IDeliveryOrder deliveryOrder = order as IDeliveryOrder;
                    sum = deliveryOrder.ResultSum;
                    IReadOnlyList<IPaymentItem> payments = deliveryOrder.Payments;
                    List<string> payment_types = Settings.Default.payment_types_for_qr.Split('|').ToList();
                    if (payments.Count > 0 && !payments.Any((IPaymentItem x) => payment_types.Contains(x.Type.Name)))
                    {
                        PluginContext.Log.Info($"Не формируем QR для заказа {deliveryOrder.Number} с типами оплаты: {payments.Select((IPaymentItem a) => a.Type.Name).Aggregate((string a, string b) => a + "," + b)}");
                        return null;
                    }
                }
                PluginContext.Log.Info(string.Format("use_cash_links {0} номер ссылки: {1}", Settings.Default.use_cash_links, number));
                // With cash links on, a link must come from the number field or the default;
                // otherwise no QR is made.
                if (Settings.Default.use_cash_links && number == null && string.IsNullOrEmpty(Settings.Default.default_cash_link))
                {
                    PluginContext.Log.Info("Не выбрана кассовая ссылка");
                    return null;
                }
                // A zero sum, e.g. an order already covered by other payments, makes no QR.
                if (sum == 0m)
                {
                    return null;
                }
                QrRequest request;
                QrResponse qrResponse = AlsarenSbp.GenerateQR(orderId, sum, out request, number ?? Settings.Default.default_cash_link);
                if (qrResponse != null)
                {
                    Storage.AddData(new AlsarenSbpData
                    {
                        orderId = orderId,
                        response = qrResponse,
                        sum = sum,
                        request = request
                    });
                    Storage.Save();
                    // Re-read after saving so the printed flag below is set on the stored record.
                    data = Storage.GetData(orderId);
                    if (!Settings.Default.use_cash_links)
                    {
                        XElement payload = new XElement("doc");
                        XElement qrcode = new XElement("qrcode", qrResponse.payload);
                        qrcode.SetAttributeValue("size", Settings.Default.qrsize);
                        payload.Add(qrcode);
                        payload.Add(new XElement("center", Settings.Default.text));
                        // The on-screen QR is shown only in the non-fz54 mode and never for
                        // delivery orders.
                        if (!use_fz54 && !(order is IDeliveryOrder))
                        {
                            Helper.Show(qrResponse.payload, sum);
                        }
                        // printed stops a second print for the same record; the flag is set only
                        // in memory here and reaches the file on the next Save.
                        if (data.printed)
                        {
                            return null;
                        }
                        data.printed = true;
                        if (Settings.Default.print_on_precheque)
                        {
                            PluginContext.Log.Info("Printing on precheque" + qrResponse.qrUrl);
                            return new BillCheque
                            {
                                AfterFooter = payload
                            };
                        }
                        // When printing on the report printer the method falls through to return
                        // null, so nothing is added to the bill.
                        if (Settings.Default.print_on_receipt_printer)
                        {
                            PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), payload, false);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // With cash links the bill carries only the link text, built from the
                        // number field.
                        return new BillCheque
                        {
                            AfterFooter = new XElement("center", "Ссылка для оплаты: " + number)
                        };
                    }
                }
            }
            catch (Exception x)
            {
                PluginContext.Log.Error(x.ToString());
            }
            return null;
        }
        /// <summary>
        /// Walks payments in order and returns the amount of the first item of this plugin's type,
        /// otherwise what is left unpaid. E.g. ResultSum 1500 with cash 500 and card 200 gives 800;
        /// with cash 500 then this type at 700 it returns 700. A null PaymentType throws here.
        /// </summary>
        private decimal GetSum(IOrder order)
        {
            decimal sum = order.ResultSum;
            foreach (IPaymentItem v in order.Payments)
            {
                if (v.Type.Id == VeldeDex.PaymentType.Id)
                {
                    return v.Sum;
                }
                sum -= v.Sum;
            }
            return sum;
        }
        /// <summary>
        /// Edits the order's first item of the given type inside one edit session, submitted with
        /// default_pin. An existing item is deleted when sum is zero and otherwise gets the new
        /// sum, min and max; with no item, a zero sum does nothing and a non-zero sum adds an
        /// external item when prepayment is true, else a regular item.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            IEditSession session = operations.CreateEditSession();
            IPaymentItem paymentItem = order.Payments.FirstOrDefault((IPaymentItem a) => a.Type.Id == type.Id);
            if (paymentItem != null)
            {
                if (sum == 0m)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", paymentItem.Type.Name);
                    session.DeletePaymentItem(paymentItem, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", paymentItem.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, paymentItem, order);
                }
                operations.SubmitChanges(session, operations.AuthenticateByPin(Settings.Default.default_pin));
                return;
            }
            if (sum != 0m)
            {
                if (prepayment)
                {
                    PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);
                    session.AddExternalPaymentItem(sum, false, null, null, type, order, null);
                    operations.SubmitChanges(session, operations.AuthenticateByPin(Settings.Default.default_pin));
                    return;
                }
                PluginContext.Log.InfoFormat("add type {0}", type.Name);
                session.AddPaymentItem(sum, null, type, order, null);
                operations.SubmitChanges(session, operations.AuthenticateByPin(Settings.Default.default_pin));
            }
        }
        /// <summary>
        /// Holds the last screen reported by ScreenChanged.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }
        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }
        /// <summary>
        /// Errors and completion from either observed stream are ignored; subscriptions end only in
        /// Dispose.
        /// </summary>
        public void OnError(Exception error)
        {
        }
        public void OnCompleted()
        {
        }
        /// <summary>
        /// Observed only in fz54 mode: when an update leaves an order closed or deleted,
        /// CheckOrderAndReturn hides the QR display for orders paid with this type.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            if (value.EventType == EntityEventType.Update)
            {
                if (value.Entity.Status == OrderStatus.Closed || value.Entity.Status == OrderStatus.Deleted)
                {
                    CheckOrderAndReturn(value.Entity.Id);
                }
            }
        }
        /// <summary>
        /// When the host has no WPF Application, it starts one on a new STA thread with explicit
        /// shutdown, so closing windows does not end it. The constructor blocks on the signal until
        /// Startup fires inside Run, so Application.Current is usable once this returns. The
        /// handler unsubscribes itself after signalling.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiThreadStartedSignal.WaitOne();
                ownsApplication = true;
            }
        }
        private static void ShutdownUiDispatcher()
        {
            // Only an Application this plug-in created is shut down; the host's own is left
            // running. The shutdown is queued on the UI thread. It is not waited for here.
            if (!ownsApplication)
            {
                return;
            }
            Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
