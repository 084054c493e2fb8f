/*
 * Tests here pay, decline and lock orders through the services server's customer endpoints, then
 * wait for the plug-in's polling timer, which runs on its own thread every 200 ms, to act on the
 * stored QR records. The outcome is read from three places: the host's orders, the plug-in's
 * records and the host's messages. Each test turns use_cash_links off through Set, and the
 * fixture's value comes back when the using block ends, even after a failed assertion. State is
 * shared across the plug-in collection, so every wait checks a condition instead of sleeping for a
 * fixed time.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    [Collection("plugin")]
    public class PollingTests
    {
        private readonly PluginFixture f;

        public PollingTests(PluginFixture f)
        {
            this.f = f;
        }

        [Fact]
        public void Polling_PaysAndClosesTheOrder_OnceTheCustomerPaid()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.PaidOrder(900);

                // The order starts with no payments, so exactly one item here shows the poll added
                // a single processed SBP payment for the whole 900.
                PaymentItem item = Assert.Single(order.Items);
                Assert.Equal(f.Sbp, item.Type);
                Assert.Equal(900m, item.Sum);
                Assert.True(item.IsProcessed);
                Assert.Equal(OrderStatusEnum.PAID, PluginFixture.Record(order.Id).status);
                Assert.True(f.HasMessage("notification from AlsarenSbp: Order " + order.Number + " was paid"));
            }
        }

        /// <summary>
        /// Several scenarios share one test, and each is checked before the next starts, so a slow
        /// poll on one order cannot be mistaken for a result on another.
        /// </summary>
        [Fact]
        public void Polling_CancelsADeclinedQr_SkipsAnOrderTheHostLost_AndRetriesALockedOrder()
        {
            using (f.Set("use_cash_links", false))
            {
                Order declined = f.Host.CreateOrder(250);
                f.Host.PrintBill(declined);
                f.Customer("decline", declined.Id);
                Assert.True(PluginFixture.WaitFor(() => PluginFixture.Record(declined.Id).status == OrderStatusEnum.CANCELED));
                Assert.Equal("DECLINED", PluginFixture.Record(declined.Id).payment.paymentStatus);
                // A declined QR cancels only the record; the order gets no payment and stays at
                // the bill stage.
                Assert.Empty(declined.Items);
                Assert.Equal(OrderStatus.Bill, declined.Status);

                Order locked = f.Host.CreateOrder(260);
                f.Host.PrintBill(locked);
                // The lock is set before the customer pays, so the first poll after payment finds
                // the order locked.
                locked.IsLocked = true;
                f.Customer("pay", locked.Id);
                Assert.True(PluginFixture.WaitFor(() => f.HasMessage("Заказ заблокирован, для добавления оплаты Alsaren QR необходимо выйти из режима заказа")));
                // The record stays NEW, so the next poll tries again; unlocking is all it takes to
                // close the order.
                Assert.Equal(OrderStatusEnum.NEW, PluginFixture.Record(locked.Id).status);
                locked.IsLocked = false;
                Assert.True(PluginFixture.WaitFor(() => locked.Status == OrderStatus.Closed));

                // A record whose order the host no longer has is passed over.
                Order lost = f.Host.CreateOrder(270);
                f.Host.PrintBill(lost);
                // The removal takes the list's lock because the timer reads the orders from its
                // own thread. Nothing is asserted for this order; the delivery order closing
                // afterwards shows that polling carries on past the record.
                lock (f.Host.Orders) f.Host.Orders.Remove(lost);

                // The delivery order is opened on a terminal while it is being paid, after the
                // courier notice: the record is polled again and the order paid once it is free.
                Order delivery = f.Host.CreateOrder(280, delivery: true);
                f.Host.PrintBill(delivery);
                // The locked order above has already added warnings, and the timer may add more,
                // so the test waits for the count to grow rather than for the text to appear.
                int warnings = f.Messages("Заказ заблокирован");
                f.Server.CourierNotified = notice => delivery.IsLocked = true;
                try
                {
                    f.Customer("pay", delivery.Id);
                    Assert.True(PluginFixture.WaitFor(() => f.Messages("Заказ заблокирован") > warnings));
                }
                finally
                {
                    // The callback is cleared in finally so later tests sharing the server do not
                    // lock their orders.
                    f.Server.CourierNotified = null;
                }
                Assert.True(PluginFixture.WaitFor(() => PluginFixture.Record(delivery.Id).status == OrderStatusEnum.NEW));
                delivery.IsLocked = false;
                Assert.True(PluginFixture.WaitFor(() => delivery.Status == OrderStatus.Closed));
            }
        }

        [Fact]
        public void CourierNotice_IsPostedForAPaidDelivery_ToItsCourierOrElseTheStoredUser()
        {
            using (f.Set("use_cash_links", false))
            using (f.Set("user_id", f.Cashier.Id))
            {
                User courier = f.Host.AddUser("Курьер", "9999");
                Order delivery = f.Host.CreateOrder(700, delivery: true, courier: courier);
                // The order already holds a 700 cash payment; the single SBP item asserted below
                // shows it is not kept once the QR is paid.
                f.Host.AddPayment(delivery, f.Cash, 700);
                f.Host.PrintBill(delivery);
                f.Customer("pay", delivery.Id);
                Assert.True(PluginFixture.WaitFor(() => delivery.Status == OrderStatus.Closed));
                Assert.Equal(f.Sbp, Assert.Single(delivery.Items).Type);

                Order noCourier = f.Host.CreateOrder(710, delivery: true);
                f.Host.PrintBill(noCourier);
                f.Customer("pay", noCourier.Id);
                Assert.True(PluginFixture.WaitFor(() => noCourier.Status == OrderStatus.Closed));

                var notices = f.Server.CourierNotices;
                Assert.Equal(courier.Id, notices.Single(n => n.OrderNumber == delivery.Number).DriverId);
                // With no courier on the order, the notice goes to the user_id setting, which was
                // set to the cashier above.
                Assert.Equal(f.Cashier.Id, notices.Single(n => n.OrderNumber == noCourier.Number).DriverId);
                Assert.All(notices, n => Assert.Equal("AlsarenQrCode", n.OrderType));
            }
        }
    }
}
