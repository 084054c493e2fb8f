/*
 * Cash links are reusable variable QRs created on the bank server under numbers the cashier
 * enters. They are kept in CashLinksStorage and written to cashlinks.json and to a text file in
 * the host's data directory. When a bill is printed for an order with an SBP payment, a chooser
 * reads the next answer queued on the stub ViewManager, and the chosen link gets a bank payment
 * order for the sum. The order's record refers to that order through request.order. Customer
 * payment, refund and bill cancellation then act on that bank order. A default link set through a
 * plug-in button, and links typed in by qrId, are also covered.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    [Collection("plugin")]
    public class CashLinkTests
    {
        private readonly PluginFixture f;

        public CashLinkTests(PluginFixture f)
        {
            this.f = f;
        }

        /// <summary>
        /// Throws unless exactly one stored link has this number.
        /// </summary>
        private string Link(string number) => VeldeDex.CashLinksStorage.GetData().Single(l => l.number == number).response.qrId;

        /// <summary>
        /// The last element of the printed bill is its footer line: either the payment-link line or
        /// the total.
        /// </summary>
        private static string Footer(XElement bill) => bill.Elements().LastOrDefault()?.Value;

        [Fact]
        public void CashLinks_AreGeneratedWithUniqueNumbers_AndABillIsPaidOnTheChosenOne()
        {
            // Two links; the second is first given the number of the first, which is refused.
            f.GenerateLinks("1", "1", "2");
            // The repeated number 1 is refused with this message, so only two links are stored.
            Assert.Contains("Уже существует кассовая ссылка с таким идентификатором", f.Host.ViewManager.Shown);
            Assert.Equal(new[] { "1", "2" }, VeldeDex.CashLinksStorage.GetData().Select(l => l.number));
            Assert.All(VeldeDex.CashLinksStorage.GetData(), l => Assert.Equal("QRVariable", f.Server.Qrs.Single(q => q.QrId == l.response.qrId).QrType));
            // Requires only that link 2's qrId appears somewhere in the JSON file.
            Assert.Contains(Link("2"), File.ReadAllText(Path.Combine(f.Host.DataDirectory, "cashlinks.json")));
            string[] lines = File.ReadAllLines(Path.Combine(f.Host.DataDirectory, "Кассовые ссылки.txt"));
            // Each line of the text file has the form "number: payload", so index 1 holds the
            // second link, number 2.
            Assert.Equal("2: " + f.Server.Qrs.Single(q => q.QrId == Link("2")).Payload, lines[1]);
            Assert.Contains(f.Host.ViewManager.Shown, s => s.StartsWith("Кассовые ссылки сгенерированы"));

            Order order = f.Host.CreateOrder(450);
            f.Host.AddPayment(order, f.Sbp, 450);
            // The bill's link chooser takes this queued answer and picks link 2.
            f.Host.ViewManager.Answers.Enqueue("2");
            Assert.Equal("Ссылка для оплаты: 2", Footer(f.Host.PrintBill(order)));
            // The record's request.order holds the bank payment order id, which ties the bill to
            // link 2's qrId for 450.
            var bankOrder = f.Server.PaymentOrders.Single(o => o.Id == PluginFixture.Record(order.Id).request.order);
            Assert.Equal(Link("2"), bankOrder.QrId);
            Assert.Equal(450m, bankOrder.Amount);

            // The customer pays through the link's qrId, not the order id, and the plugin closes
            // the order without blocking the test, so the test waits for it.
            f.Customer("pay", Link("2"));
            Assert.True(PluginFixture.WaitFor(() => order.Status == OrderStatus.Closed));
            Assert.Equal("PAID", PluginFixture.Record(order.Id).payment.paymentStatus);

            // The return refunds all 450 through the same bank order.
            Assert.True(f.Host.ReturnOrder(order));
            Assert.Equal(450m, f.Server.PaymentOrders.Single(o => o.Id == bankOrder.Id).Refunded);
        }

        [Fact]
        public void CashLinkChooser_NoChoiceMakesNoQr_TheDefaultLinkNeedsNone_AndACancelledBillCancelsTheBankOrder()
        {
            f.GenerateLinks("7");
            Order order = f.Host.CreateOrder(470);
            f.Host.AddPayment(order, f.Sbp, 470);
            // A null answer cancels the chooser: the footer stays the total line and no bank order
            // is created, which the count check confirms.
            f.Host.ViewManager.Answers.Enqueue(null);
            int bankOrders = f.Server.PaymentOrders.Count;
            Assert.Equal("Итого:470", Footer(f.Host.PrintBill(order)));
            Assert.Equal(bankOrders, f.Server.PaymentOrders.Count);

            f.Host.ViewManager.Answers.Enqueue("7");
            // Pressing the button with the answer 7 stores link 7 in the default_cash_link
            // setting.
            f.Host.PressPluginButton(PluginFixture.DefaultLinkButton);
            try
            {
                Assert.Equal("7", PluginFixture.Settings["default_cash_link"]);
                Assert.Equal("Ссылка для оплаты: 7", Footer(f.Host.PrintBill(order)));
                string bankOrder = PluginFixture.Record(order.Id).request.order;

                // Cancelling the bill cancels its bank order and drops the order's record.
                f.Host.CancelBill(order);
                Assert.Equal("CANCELLED", f.Server.PaymentOrders.Single(o => o.Id == bankOrder).Status);
                Assert.Null(PluginFixture.Record(order.Id));
            }
            finally
            {
                // Answering 1 to the same button clears the default; this runs in finally because
                // a stale default would change later bills in other tests.
                f.Host.ViewManager.Answers.Enqueue(1);
                f.Host.PressPluginButton(PluginFixture.DefaultLinkButton);
            }
            Assert.Equal("", PluginFixture.Settings["default_cash_link"]);
        }

        [Fact]
        public void DefaultCashLink_RegistersABillWithoutAnSbpItem_AndItsPaymentClosesTheOrder()
        {
            f.GenerateLinks("D1");
            // A bill whose link chooser is cancelled leaves no link chosen from earlier bills.
            Order chosen = f.Host.CreateOrder(480);
            f.Host.AddPayment(chosen, f.Sbp, 480);
            f.Host.ViewManager.Answers.Enqueue(null);
            f.Host.PrintBill(chosen);
            // With a default link, even an order with no SBP payment gets a bank order on link D1
            // for its full 500.
            using (f.Set("default_cash_link", "D1"))
            {
                Order order = f.Host.CreateOrder(500);
                f.Host.PrintBill(order);
                var bankOrder = f.Server.PaymentOrders.Single(o => o.Id == PluginFixture.Record(order.Id).request.order);
                Assert.Equal(Link("D1"), bankOrder.QrId);
                Assert.Equal(500m, bankOrder.Amount);

                f.Customer("pay", Link("D1"));
                Assert.True(PluginFixture.WaitFor(() => order.Status == OrderStatus.Closed));
            }
        }

        [Fact]
        public void CashLinks_CanBeEnteredAsBoundQrIds_RetryingOrSkippingAnUnknownOne_OrAsDraftsToBind()
        {
            f.GenerateLinks("bound");
            var bound = f.Server.Qrs.Single(q => q.QrId == Link("bound"));
            // The button reads these answers in queue order. An unknown qrId brings a retry
            // question: answered true, entry continues with the bound qrId and number 8; answered
            // false, the second unknown entry is dropped.
            f.Host.ViewManager.Answers.Enqueue(1);
            f.Host.ViewManager.Answers.Enqueue((int?)2);
            foreach (object answer in new object[] { "ADUNKNOWN", true, bound.QrId, "8", "ADUNKNOWN", false })
            {
                f.Host.ViewManager.Answers.Enqueue(answer);
            }
            // Counts the success messages before the run so the check below proves that exactly
            // one more appeared.
            int done = f.Host.ViewManager.Shown.Count(s => s.StartsWith("Кассовые ссылки сгенерированы"));
            f.Host.PressPluginButton(PluginFixture.GenerateLinksButton);
            Assert.Contains("Не найдена ссылка с qrId: ADUNKNOWN: Повторить ввод?", f.Host.ViewManager.Shown);
            // The storage now holds a single link, and its payload is the payload of the QR that
            // was entered.
            Assert.Equal(bound.Payload, VeldeDex.CashLinksStorage.GetData().Single().response.payload);
            Assert.Equal(done + 1, f.Host.ViewManager.Shown.Count(s => s.StartsWith("Кассовые ссылки сгенерированы")));

            f.Host.ViewManager.Answers.Enqueue(2);
            f.Host.ViewManager.Answers.Enqueue((int?)1);
            // A new qrId that the server does not yet know; generation binds it on the server as a
            // variable QR and stores it as link 9.
            string draft = "AD" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            f.Host.ViewManager.Answers.Enqueue(draft);
            f.Host.ViewManager.Answers.Enqueue("9");
            f.Host.PressPluginButton(PluginFixture.GenerateLinksButton);
            Assert.Equal(draft, Link("9"));
            Assert.Equal("QRVariable", f.Server.Qrs.Single(q => q.QrId == draft).QrType);
        }
    }
}
