using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using System.Configuration;
using System.Reflection;
using Stubs.Pos;
using Stubs.Services;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    /// <summary>One plug-in per test process (its Storage, Settings and cash links are static): the
    /// services stand-in on a free port, the host stand-in, and the plug-in created once with
    /// use_cash_links on and fz_54 off.</summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>The plug-in's Settings.Default. Mono cannot read the plug-in's friend assemblies (its
        /// ThemeInfo attribute needs WPF), so the tests reach its internals by reflection.</summary>
        public static readonly SettingsBase Settings = (SettingsBase)typeof(VeldeDex).Assembly
            .GetType("Brarovo.Front.Api.VeldeDex.Properties.Settings").GetProperty("Default").GetValue(null);

        private static readonly MethodInfo GetData = typeof(Storage).GetMethod("GetData", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(Guid) }, null);

        public const string Token = "test-token";
        public const string CourierKey = "test-courier-key";
        public const string Pin = "4321";

        public PluginFixture()
        {
            Server = ServicesServer.StartOnFreePort(Token, CourierKey);
            string url = Server.Prefix.TrimEnd('/');
            Settings["server"] = url;
            Settings["customer_qr_url"] = url;
            Settings["driver_notification_server"] = url;
            Settings["driver_notification_api_key"] = CourierKey;
            Settings["token"] = Token;
            Settings["default_pin"] = Pin;
            Settings["interval"] = TimeSpan.FromMilliseconds(200);
            Settings["qr_display_type"] = 2;
            Settings["use_cash_links"] = true;
            Settings["fz_54"] = false;
            Settings["user_id"] = Guid.Empty;
            Settings["default_cash_link"] = "";

            Host = new Host(Path.Combine(Path.GetTempPath(), "veldedex-tests-" + Guid.NewGuid().ToString("N")));
            Sbp = Host.AddPaymentType("СБП", "AlsarenSbp");
            Cash = Host.AddPaymentType("Наличные");
            Bonus = Host.AddPaymentType("Бонусы");
            Cashier = Host.AddUser("Кассир", Pin, "Кассир");
            Host.Cashier = Cashier;
            Host.Session.IsOpen = true;
            Plugin = Host.LoadPlugin(typeof(VeldeDex));
        }

        public ServicesServer Server { get; }
        public Host Host { get; }
        public IFrontPlugin Plugin { get; }
        public PaymentType Sbp { get; }
        public PaymentType Cash { get; }
        public PaymentType Bonus { get; }
        public User Cashier { get; }

        /// <summary>Sets a plug-in setting until the result is disposed.</summary>
        public IDisposable Set(string name, object value)
        {
            object old = Settings[name];
            Settings[name] = value;
            return new Restore(() => Settings[name] = old);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>The customer's bank app on the QR the plug-in stored for the order.</summary>
        public void Customer(string action, Guid orderId) => Customer(action, Record(orderId).response.qrId);

        /// <summary>The customer's bank app: pays or declines what is pending on the QR.</summary>
        public void Customer(string action, string qrId)
        {
            using (var client = new WebClient())
            {
                client.UploadString(Server.Prefix + "customer/" + action + "/" + qrId, "");
            }
        }

        /// <summary>The plug-in's last stored QR record of the order, or null.</summary>
        public static AlsarenSbpData Record(Guid orderId) => (AlsarenSbpData)GetData.Invoke(null, new object[] { orderId });

        public ServicesServer.Qr QrOf(Guid orderId) => Server.Qrs.Single(q => q.QrId == Record(orderId).response.qrId);

        public bool HasMessage(string text) => Messages(text) > 0;

        /// <summary>How many of the host's messages contain the text (the polling timer adds its own at any time).</summary>
        public int Messages(string text)
        {
            lock (Host.Messages) return Host.Messages.Count(m => m.Contains(text));
        }

        /// <summary>A bill with a dynamic QR that the customer pays; returns the order once the plug-in closed it.</summary>
        public Order PaidOrder(decimal sum)
        {
            Order order = Host.CreateOrder(sum);
            Host.PrintBill(order);
            Customer("pay", order.Id);
            Assert.True(WaitFor(() => order.Status == OrderStatus.Closed), "order " + order.Number + " was not paid");
            return order;
        }

        /// <summary>Presses the cash-link menu button and generates one new link per distinct number.</summary>
        public void GenerateLinks(params string[] numbers)
        {
            Host.ViewManager.Answers.Enqueue(0);
            Host.ViewManager.Answers.Enqueue((int?)numbers.Distinct().Count());
            foreach (string number in numbers)
            {
                Host.ViewManager.Answers.Enqueue(number);
            }
            Host.PressPluginButton(GenerateLinksButton);
        }

        public const string GenerateLinksButton = "Райффайзен: Сгенерировать/ввести кассовые ссылки";
        public const string DefaultLinkButton = "Райффайзен: Кассовая ссылка по умолчанию";

        /// <summary>What the plug-in registered with the host, in one line.</summary>
        public static string Registrations(Host host)
        {
            var n = host.Notifications;
            return string.Join("; ",
                "payment systems: " + string.Join(",", host.PaymentSystems.Select(p => p.processor.PaymentSystemKey + "/" + p.group)),
                "cheque task processors: " + host.ChequeTaskProcessors.Count,
                "operations: " + string.Join(",", host.ExternalOperations.Select(o => o.service + "." + o.operation)),
                "buttons: " + host.PluginButtons.Count,
                "notifications:" + (n.BillChequePrinting.HasHandlers ? " BillChequePrinting" : "") + (n.CashChequePrinting.HasHandlers ? " CashChequePrinting" : "")
                + (n.OrderChanged.HasObservers ? " OrderChanged" : "") + (n.ScreenChanged.HasObservers ? " ScreenChanged" : "")
                + (n.CafeSessionOpening.HasObservers ? " CafeSessionOpening" : "") + (n.CafeSessionChanged.HasObservers ? " CafeSessionChanged" : "")
                + (n.UserSessionChanged.HasObservers ? " UserSessionChanged" : "") + (n.OrderBillCancelled.HasObservers ? " OrderBillCancelled" : "")
                + (n.BeforeDoCheque.HasObservers ? " BeforeDoCheque" : "") + (n.BeforeOrderBill.HasObservers ? " BeforeOrderBill" : ""));
        }

        public void Dispose()
        {
            Server.Dispose();
            try
            {
                Directory.Delete(Host.DataDirectory, true);
            }
            catch (IOException)
            {
                // The polling timer may be writing its records.
            }
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;
            public Restore(Action action) => this.action = action;
            public void Dispose() => action();
        }
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
