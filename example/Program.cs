// The start: does the host's part with the host stand-in (stubs/Pos) and no more. Run it beside the
// services stand-in (stubs/Services); App.config holds the plug-in's settings.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;
using Stubs.Pos;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The sum comes from the first argument, or 1500 when none is given. It is parsed with
            // the invariant culture, so "12.50" means twelve and a half on any machine, and text
            // that is not a number throws FormatException.
            decimal sum = decimal.Parse(args.Length > 0 ? args[0] : "1500", CultureInfo.InvariantCulture);
            var settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.VeldeDex.Properties.Settings");
            // The PIN in the settings becomes the cashier's PIN. The host's AuthenticateByPin
            // looks users up by PIN, so this value resolves to the cashier created below.
            string pin = settings.Settings.Get("default_pin").Value.ValueXml.InnerText;

            // Each run gets its own fresh temp directory (a GUID in "N" format, 32 hex digits).
            // The Host constructor creates it and sets PluginContext's Log, Operations,
            // Notifications and Integration, so it must run before the plug-in is loaded.
            var host = new Host(Path.Combine(Path.GetTempPath(), "veldedex-example-" + Guid.NewGuid().ToString("N")));
            // "СБП" is tied to the payment-system key "AlsarenSbp", and the host's Processor
            // matches a registered processor by that key. "Наличные" has a null key, so it is a
            // plain type and is marked processed at close without any processor.
            host.AddPaymentType("СБП", "AlsarenSbp");
            host.AddPaymentType("Наличные");
            // The cashier is set first because OpenCafeSession takes the manager and PrintBill
            // raises BeforeOrderBill with Cashier.
            host.Cashier = host.AddUser("Кассир", pin, "Кассир");
            host.OpenCafeSession(host.Cashier);
            // The plug-in is created after the session is opened. The CafeSessionOpening and
            // CafeSessionChanged notifications from the line above are raised before it can
            // subscribe.
            host.LoadPlugin(typeof(Brarovo.Front.Api.VeldeDex.VeldeDex));

            Order order = host.CreateOrder(sum);
            // PrintBill raises BeforeOrderBill and appends every BillChequePrinting footer. The
            // first "qrcode" element anywhere in the printed document is taken, or null when no
            // footer has one.
            string payload = host.PrintBill(order).Descendants("qrcode").FirstOrDefault()?.Value;
            if (payload == null)
            {
                Console.WriteLine("The bill of order " + order.Number + " for " + sum + " has no QR: nothing to wait for.");
                return 1;
            }
            Console.WriteLine("The bill of order " + order.Number + " for " + sum + " carries the QR " + payload);
            Console.WriteLine("Pay it: curl -X POST -d '' http://localhost:9150/customer/pay/" + new Uri(payload).Segments.Last());
            // The loop polls every 200 ms with no timeout. The status becomes Closed only when
            // another thread runs the host's Close on this order, which sets Closed as its last
            // step before OrderChanged.
            while (order.Status != OrderStatus.Closed)
            {
                Thread.Sleep(200);
            }
            // Exit code 0 means paid and closed, and 1 means no QR. Each payment item is listed as
            // its type name and sum.
            Console.WriteLine("Order " + order.Number + " was paid and closed: " + string.Join(", ", order.Items.Select(i => i.Type.Name + " " + i.Sum)));
            return 0;
        }
    }
}
