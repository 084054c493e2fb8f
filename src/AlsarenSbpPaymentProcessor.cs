/*
 * Implements a QR payment type: Pay creates or reuses a QR for an order, shows it and can print
 * it, then polls the payment state once a second until it reports SUCCESS or PAID or the cashier
 * closes the wait window. Per-order records in Storage link the calls: Pay writes the QR response,
 * request, sum and final status; CanPaySilently and PaySilently read them to decide whether a
 * silent payment is possible or already done; OnPaymentAdded takes the stored sum. Silent returns
 * and silent emergency cancellations go through ReturnPayment. The static Cancel flag is shared
 * between the polling loop and the wait window's Closing handler.
 */
using Newtonsoft.Json;
using QRCoder;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.VeldeDex.Properties;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;


namespace Brarovo.Front.Api.VeldeDex
{
    public class AlsarenSbpPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Returning null gives the remoting proxy an unlimited lease, so the object is not
        /// released while the host still holds a reference to it across the MarshalByRefObject
        /// boundary.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string PaymentSystemKey => "AlsarenSbp";

        public string PaymentSystemName => "AlsarenSbp";

        /// <summary>
        /// While the order pay screen is open this always answers false, so the cashier gets the
        /// interactive Pay there. Elsewhere it answers true only when Storage already holds a
        /// record for the order, written by an earlier Pay.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently");
            if (VeldeDex.CurrentScreen is IOrderPayScreen)
            {
                return false;
            }
            // A null orderId is looked up as the default Guid, not skipped.
            if (Storage.GetData(orderId ?? default) != null)
            {
                PluginContext.Log.InfoFormat("CanPaySilently: {0}", true);
                return true;
            }
            PluginContext.Log.InfoFormat("CanPaySilently: {0}", false);
            return false;
        }

        /// <summary>
        /// Throwing the cancelled exception here allows at most one payment item of this payment
        /// type per order; a second attempt is refused before any QR is made.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (PluginContext.Operations.GetOrderById(orderId).Payments.Any(x => x.Type.Id == paymentTypeId))
            {
                throw new PaymentActionCancelledException("Нельзя добавлять больше одной оплаты");
            }
        }

        public void Dispose()
        {

        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        /// <summary>
        /// A silent emergency cancellation is treated as a silent return, with no view manager.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Sets the new payment item's sum to the sum of the stored QR record if there is one,
        /// otherwise to the order's ResultSum. For example, a stored QR for 500 on an order of 800
        /// sets the item to 500.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var paymentData = Storage.GetData(order.Id);

            decimal sum;
            if (paymentData != null)
                sum = paymentData.sum;
            else
                sum = order.ResultSum;
            // The change is made under the credentials obtained from the configured default PIN.
            operationService.ChangePaymentItemSum(sum, 0m, order.ResultSum, paymentItem, order, operationService.AuthenticateByPin(Settings.Default.default_pin));
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Static, so one value is shared by every instance and every concurrent Pay. It is reset
        /// before each wait and set to true when the wait window closes, which ends the polling
        /// loop.
        /// </summary>
        public static bool Cancel { get; set; }
        /// <summary>
        /// Runs the whole interactive payment: session check, QR reuse or generation, display and
        /// optional print, a blocking poll for the state, then marks the stored record PAID. It
        /// returns normally only on SUCCESS or PAID; otherwise it throws a cancelled or failed
        /// exception.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            WaitWindow wait_window = null;
            try
            {
                PluginContext.Log.Info("Pay order " + order.Id.ToString());

                if (!PluginContext.Operations.IsAllCafeSessionsOpen())
                {
                    PluginContext.Log.Info("CafeSession is closed");
                    throw new PaymentActionFailedException("Смена закрыта");
                }

                var data = Storage.GetData(order.Id);

                QrResponse address = null;
                string number = null;
                // A stored QR is reused only when its sum equals the requested one and it was not
                // cancelled. A stored QR for 500 when 450 is now requested falls through, and a
                // new QR is generated.
                if (data != null && data.sum == sum && data.status != OrderStatusEnum.CANCELED)
                {
                    address = data.response;
                }

                // A cash link is chosen only when the order has no record yet; when a record
                // exists but its QR is not reused, number stays null for GenerateQR.
                if (data == null)
                {
                    PluginContext.Log.Info("попали сюда потому что data null");
                    if (Settings.Default.use_cash_links)
                    {
                        if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
                        {
                            number = Settings.Default.default_cash_link;
                        }
                        else
                        {
                            // Repeats until the cashier picks a link that still exists when
                            // storage is read again after the choice. An empty list or an empty
                            // choice aborts the payment instead.
                            while (true)
                            {
                                List<string> numbers = VeldeDex.CashLinksStorage.GetData().Select(a => a.number).ToList();
                                if (!numbers.Any())
                                {
                                    throw new PaymentActionFailedException("Не создана ни одна кассовая ссылка");
                                }
                                number = viewManager.ShowChooserPopup("Выберите ссылку", numbers, a => a);
                                if (string.IsNullOrEmpty(number))
                                {
                                    throw new PaymentActionFailedException("Не выбрана кассовая ссылка");
                                }
                                if (VeldeDex.CashLinksStorage.GetData().Any(a => a.number == number))
                                {
                                    break;
                                }
                                else
                                {
                                    viewManager.ShowErrorPopup("Не существует такой кассовой ссылки");
                                }
                            }

                        }
                    }
                }
                QrRequest req = null;
                if (address == null)
                {
                    // GenerateQR also returns the request through req; req stays null when the
                    // stored QR is reused, and the branch below depends on that.
                    address = AlsarenSbp.GenerateQR(order.Id, sum, out req, number);
                    PluginContext.Log.InfoFormat("generated QR: {0}", JsonConvert.SerializeObject(address));
                } 
                if (address == null)
                {
                    throw new PaymentActionFailedException("Ошибка при создании QR");
                }
                // Hidden again by the finally block on every exit from Pay.
                Helper.Show(address.payload, sum);

                // A newly generated QR is stored as a new record, which later lookups find first.
                // For a reused QR the stored request is taken back, since the polling below needs
                // req.order.
                if (data == null || req != null)
                {
                    data = new AlsarenSbpData
                    {
                        orderId = order.Id,
                        response = address,
                        sum = sum,
                        request = req,
                        fastfood = true
                    };
                    Storage.AddData(data);
                } else
                {
                    req = data.request;
                }
                Storage.Save();
                // The QR is printed at most once per record, and only with printing enabled and
                // use_fz54 off. printed is set before Print, so a print that throws still leaves
                // the record marked.
                if (!data.printed)
                {
                    if (Settings.Default.print_on_receipt_printer)
                    {
                        if (!VeldeDex.use_fz54)
                        {
                            data.printed = true;
                            XElement qrcode = new XElement("qrcode", address.payload);
                            qrcode.SetAttributeValue("size", Settings.Default.qrsize);
                            XElement doc = new XElement("doc",
                                new XElement("pair", new object[]
                                {
                                "Сумма к оплате:",
                                sum
                                }),
                                new XElement("center", "Оплатите данный QR с помощью приложени\r\nAlsaren"),
                                qrcode
                            );
                            doc.Add(new XElement("center", Settings.Default.text));
                            // Adds one empty-line element per configured line; zero or a negative
                            // setting adds none.
                            for (int i = 0; i < Settings.Default.after_qr_empty_lines; i++)
                            {
                                doc.Add(new XElement("np"));
                            }
                            ReceiptSlip slip = new ReceiptSlip
                            {
                                Doc = doc
                            };
                            printer.Print(slip);
                        }
                    }
                }
                // Cleared first so that a window closed during an earlier payment does not end
                // this wait at once.
                Cancel = false; 
                // The window is created on the UI thread through Dispatcher.Invoke, which waits
                // until it is shown. Closing it by any means sets Cancel.
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    if (wait_window != null)
                    {
                        wait_window.Close();
                    }
                    wait_window = new WaitWindow("Пожалуйста, подождите");
                    wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) => {
                        Cancel = true;
                    };
                    wait_window.Show();
                }));
                StateResponse state = null;
                // Waits one second before every query, so the first state request goes out after
                // about a second. A null state or any other status keeps polling. The loop ends
                // only on SUCCESS or PAID, or when Cancel becomes true.
                do
                {
                    System.Threading.Thread.Sleep(1000);
                    PluginContext.Log.Info("request " + JsonConvert.SerializeObject(req));
                    state = AlsarenSbp.GetState(address, req.order);
                    PluginContext.Log.InfoFormat("state: {0}", JsonConvert.SerializeObject(state));
                    if (state != null)
                    {
                        if (state.paymentStatus == "SUCCESS" || state.paymentStatus == "PAID")
                        {
                            PluginContext.Log.InfoFormat("paymentStatus: {0}", state.paymentStatus);
                            break;
                        }
                    }
                } while (!Cancel);
                // After a success the window is still open and is closed here; when Cancel is set
                // it is already closing.
                if (!Cancel)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        if (wait_window != null)
                        {
                            wait_window.Close();
                        }
                    }));
                }
                // A final SUCCESS or PAID marks the record PAID with the state attached and saves
                // it, which later lets PaySilently return at once. A wait ended by closing the
                // window without payment throws the cancelled exception.
                if (state?.paymentStatus == "SUCCESS" || state?.paymentStatus == "PAID")
                {
                    data.status = OrderStatusEnum.PAID;
                    data.payment = state;
                    Storage.Save();
                } else
                {
                    throw new PaymentActionCancelledException("Операция отменена");
                }
            } catch (PaymentActionFailedException)
            {
                throw;
            } catch (PaymentActionCancelledException)
            {
                throw;
            } catch (Exception er)
            {
                PluginContext.Log.Error(er.ToString());
                // A failure while waiting closes the wait window, unless it is already closing or,
                // after a payment, already closed.
                if (wait_window != null && !Cancel)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        if (wait_window.IsVisible)
                        {
                            wait_window.Close();
                        }
                    }));
                }
                throw new PaymentActionFailedException(er.Message);
            } finally
            {
                // Runs on success, cancellation and failure alike, so the QR display never stays
                // up after Pay.
                Helper.Hide();
            }
        }

        /// <summary>
        /// If the stored record is already PAID, for example after an earlier interactive Pay, this
        /// returns without contacting the service. Otherwise it runs Pay with
        /// PluginContext.Operations and no view manager.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Try PaySilently");
            if (!PluginContext.Operations.IsAllCafeSessionsOpen())
            {
                PluginContext.Log.Info("CafeSession is closed");
                throw new PaymentActionFailedException("Смена закрыта");
            }
            var data = Storage.GetData(order.Id);
            PluginContext.Log.Info(JsonConvert.SerializeObject(data));
            if (data?.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.Info("PaySilently PAID");
                return;
            }
            this.Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
            
        }

        /// <summary>
        /// Cancels and refunds through the service by order id only; the sum is not passed on. A
        /// null orderId makes orderId.Value throw InvalidOperationException, which is logged and
        /// rethrown as a failed exception.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Return order " + orderId.Value.ToString());
                AlsarenSbp.CancelAndReturn(orderId.Value);
            } catch (PaymentActionFailedException)
            {
                throw;
            } catch (Exception er)
            {
                PluginContext.Log.Error(er.ToString());
                throw new PaymentActionFailedException(er.Message);
            }
        }

        /// <summary>
        /// Only logs; nothing is sent to the service.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            PluginContext.Log.Info("ReturnPaymentWithoutOrder");

        }

        /// <summary>
        /// Same path as ReturnPayment, with no view manager.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPaymentSilently");
            this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Only logs; the stored record for the order is left as it is.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPaymentDeleting");
        }
    }
}
