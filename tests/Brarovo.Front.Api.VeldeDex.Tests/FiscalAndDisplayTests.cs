/*
 * Covers fiscal mode, switched on through the static VeldeDex.use_fz54, and the customer display,
 * whose show and hide events the stub server records in f.Server.Display. In fiscal mode the QR
 * goes into the cash cheque's AfterCheque block when CashChequePrinting is raised. In that mode
 * the display shows the QR only once the order is paid, and hides it on an order update. Outside
 * fiscal mode, printing a bill shows the QR, a later cheque hides it, and serial display types
 * fail to open their port with a warning.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    [Collection("plugin")]
    public class FiscalAndDisplayTests
    {
        private readonly PluginFixture f;

        public FiscalAndDisplayTests(PluginFixture f)
        {
            this.f = f;
        }

        /// <summary>
        /// Counts the recorded display events with this action, so the tests compare counts taken
        /// before and after a step.
        /// </summary>
        private int Shown(string action) => f.Server.Display.Count(e => e.Action == action);

        [Fact]
        public void FiscalMode_PutsTheQrAfterTheCashCheque_ShowsItAfterTheCheque_AndHidesItWhenTheOrderCloses()
        {
            using (f.Set("use_cash_links", false))
            {
                // The flag is static and shared by every test, so it is reset in finally.
                VeldeDex.use_fz54 = true;
                try
                {
                    Order order = f.Host.CreateOrder(300);
                    f.Host.AddPayment(order, f.Sbp, 300);
                    int shows = Shown("show");
                    // The notification must return exactly one result, and its AfterCheque carries
                    // the order's QR payload.
                    var cheque = Assert.Single(f.Host.Notifications.CashChequePrinting.Raise(order.Id));
                    Assert.Equal(f.QrOf(order.Id).Payload, cheque.AfterCheque.Descendants("qrcode").Single().Value);
                    // Printing the cheque alone must add no show event.
                    Assert.Equal(shows, Shown("show"));

                    f.Customer("pay", order.Id);
                    Assert.True(PluginFixture.WaitFor(() => order.Status == OrderStatus.Closed));
                    Assert.Equal(shows + 1, Shown("show"));
                    // After payment the display shows the QR once, for the full 300.
                    Assert.Equal(300m, f.Server.Display.Last(e => e.Action == "show").Sum);

                    // In fiscal mode the host delivers OrderChanged to the plug-in (it subscribes to
                    // it when started in that mode, see StartTests).
                    int hides = Shown("hide");
                    ((IObserver<EntityChangedEventArgs<IOrder>>)f.Plugin).OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Update));
                    Assert.Equal(hides + 1, Shown("hide"));
                }
                finally
                {
                    VeldeDex.use_fz54 = false;
                }
            }
        }

        [Fact]
        public void CustomerDisplay_ShowsTheQrAsAGifAndHidesIt_WhileSerialDisplaysStopAtTheirPort()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(320);
                // 320 minus 20 in cash means the display shows 300.
                f.Host.AddPayment(order, f.Cash, 20);
                f.Host.PrintBill(order);
                var shown = f.Server.Display.Last();
                Assert.Equal("show", shown.Action);
                Assert.Equal("SampleQR", shown.Name);
                Assert.Equal("СБП", shown.Text);
                Assert.Equal(300m, shown.Sum);
                // The QR is sent as GIF data; the only check is that more than 100 bytes arrived.
                Assert.True(shown.GifSize > 100);

                f.Host.AddPayment(order, f.Sbp, 300);
                // Once the SBP payment is added, printing the cheque hides the QR.
                f.Host.Notifications.CashChequePrinting.Raise(order.Id);
                Assert.Equal("hide", f.Server.Display.Last().Action);

                // Serial displays (1, 3, 4) cannot open a port here: each hide ends in its warning.
                using (f.Set("qr_display_com", "/dev/no-such-display"))
                {
                    // Each serial type is paired with the warning prefix it must log; every raise
                    // must add exactly one such warning.
                    foreach (var (type, warning) in new[] { (1, "Telemetron"), (3, "Mertech"), (4, "Mertech") })
                    {
                        string message = "warning from AlsarenSbpQR: " + warning + ": невозможно подключиться к дисплею";
                        int warnings = f.Messages(message);
                        using (f.Set("qr_display_type", type))
                        {
                            f.Host.Notifications.CashChequePrinting.Raise(order.Id);
                        }
                        Assert.Equal(warnings + 1, f.Messages(message));
                    }
                }
            }
        }
    }
}
