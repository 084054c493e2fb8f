/*
 * Tests the payment processor that the host resolves for the SBP payment type: paying on the pay
 * screen, silent payment, adding the payment, refund and cancellation. When the flow reaches the
 * processor's Pay method, the stub host logs a type-load failure instead of running it. The tests
 * count those log lines to show which path the host took. Refunds and cancellations are checked
 * against the stub server's QRs and the plugin's stored record.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    [Collection("plugin")]
    public class PaymentProcessorTests
    {
        /// <summary>
        /// The start of the failure logged when Pay is reached; f.Messages counts log lines
        /// containing it.
        /// </summary>
        private const string NoWpf = "TypeLoadException: Could not load type of field 'Brarovo.Front.Api.VeldeDex.AlsarenSbpPaymentProcessor";
        private readonly PluginFixture f;

        public PaymentProcessorTests(PluginFixture f)
        {
            this.f = f;
        }

        /// <summary>
        /// The processor the host has registered for the SBP type.
        /// </summary>
        private Brarovo.Front.Api.IPaymentProcessor Processor => f.Host.Processor(f.Sbp);

        [Fact]
        public void Pay_IsWhatTheHostRunsOnThePayScreen()
        {
            // Pay waits in a WPF window, which Mono cannot load: the test stops where the host hands
            // the payment to it.
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(500);
                f.Host.PrintBill(order);
                f.Host.AddPayment(order, f.Sbp, 500);
                int failures = f.Messages(NoWpf);
                // On the pay screen the host hands the payment to Pay, so closing fails with that
                // error and the order stays at Bill.
                f.Host.ChangeScreen(new OrderPayScreen());
                try
                {
                    Assert.False(f.Host.CloseOrder(order));
                }
                finally
                {
                    // Restored in finally because the screen is host state shared with later
                    // tests.
                    f.Host.ChangeScreen(new OrderEditScreen());
                }
                Assert.Equal(failures + 1, f.Messages("could not close the order (failed): " + NoWpf));
                Assert.Equal(OrderStatus.Bill, order.Status);
            }
        }

        [Fact]
        public void SilentPayment_IsOfferedOffThePayScreenForAStoredQr_AndEndsAtOnceWhenItIsPaid()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(410);
                // Silent payment is offered only when a QR is stored, which needs the printed
                // bill, and only off the pay screen.
                Assert.False(Processor.CanPaySilently(410, order.Id, f.Sbp.Id, null));
                f.Host.PrintBill(order);
                Assert.True(Processor.CanPaySilently(410, order.Id, f.Sbp.Id, null));
                f.Host.ChangeScreen(new OrderPayScreen());
                Assert.False(Processor.CanPaySilently(410, order.Id, f.Sbp.Id, null));
                f.Host.ChangeScreen(new OrderEditScreen());

                // An unpaid QR goes on to Pay (which Mono cannot run); a paid one ends at once, so the
                // host's PayOrder closes the order.
                f.Host.AddPayment(order, f.Sbp, 410);
                int failures = f.Messages(NoWpf);
                // The QR is still unpaid, so closing goes on to Pay and adds one failure.
                Assert.False(f.Host.CloseOrder(order));
                Assert.Equal(failures + 1, f.Messages(NoWpf));
                // Once the customer has paid, the silent path ends at once and the order closes.
                f.Customer("pay", order.Id);
                Assert.True(PluginFixture.WaitFor(() => order.Status == OrderStatus.Closed));
            }
        }

        [Fact]
        public void AddingThePayment_TakesTheQrSum_AndRefusesASecondOne()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(1000);
                f.Host.AddPayment(order, f.Cash, 300);
                f.Host.PrintBill(order);
                // The payment is requested as 1000 but takes the QR's 700, that is 1000 minus the
                // 300 cash.
                Assert.Equal(700m, f.Host.AddPayment(order, f.Sbp, 1000).Sum);

                // A second SBP payment is refused: the host returns null and logs the
                // cancellation, and the order keeps one SBP item.
                Assert.Null(f.Host.AddPayment(order, f.Sbp, 100));
                Assert.True(f.HasMessage("could not add the payment (cancelled): PaymentActionCancelledException: Нельзя добавлять больше одной оплаты"));
                Assert.Single(order.Items, i => i.Type == f.Sbp);
            }
        }

        [Fact]
        public void ReturnPayment_RefundsThePaidQr_AndForgetsIt()
        {
            using (f.Set("use_cash_links", false))
            {
                // An order whose QR the customer has already paid.
                Order order = f.PaidOrder(600);
                var qr = f.QrOf(order.Id);
                Assert.True(f.Host.ReturnOrder(order));
                Assert.Equal(600m, f.Server.Qrs.Single(q => q.QrId == qr.QrId).Refunded);
                // After the refund the record for the order is removed.
                Assert.Null(PluginFixture.Record(order.Id));
            }
        }

        [Fact]
        public void CancelAndReturn_RefundsThroughEverySilentEntry_AndCancelsAnUnpaidQrWhenTheBillIsCancelled()
        {
            using (f.Set("use_cash_links", false))
            {
                Order silent = f.PaidOrder(610);
                var silentQr = f.QrOf(silent.Id);
                Assert.True(f.Host.ReturnOrder(silent, silently: true));

                Order emergency = f.PaidOrder(620);
                var emergencyQr = f.QrOf(emergency.Id);
                // The emergency silent cancel must refund the paid QR in full, like the silent
                // return above.
                Processor.EmergencyCancelPaymentSilently(620, emergency.Id, f.Sbp.Id, Guid.NewGuid(), null, f.Cashier, f.Host.Printer, null);

                Assert.Equal(610m, f.Server.Qrs.Single(q => q.QrId == silentQr.QrId).Refunded);
                Assert.Equal(620m, f.Server.Qrs.Single(q => q.QrId == emergencyQr.QrId).Refunded);

                Order unpaid = f.Host.CreateOrder(630);
                f.Host.PrintBill(unpaid);
                // Cancelling the bill of an unpaid QR removes the order's record.
                f.Host.CancelBill(unpaid);
                Assert.Null(PluginFixture.Record(unpaid.Id));
            }
        }
    }
}
