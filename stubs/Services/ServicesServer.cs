// Stand-in for the outside HTTP services the plug-in talks to, on an HttpListener on this machine:
// the bank's fast-payment API (the paths of src/AlsarenSbp.cs), the customer's bank app that pays
// or declines a QR, the customer display service and the courier notification server. State is
// kept in memory and every answer is made from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Services
{
    public class ServicesServer : IDisposable
    {
        public class Qr
        {
            public string QrId { get; set; }
            public string QrType { get; set; }
            public string SbpMerchantId { get; set; }
            public string Order { get; set; }
            public decimal Amount { get; set; }
            public string AdditionalInfo { get; set; }
            public string Payload { get; set; }
            public string QrUrl { get; set; }
            public string PaymentStatus { get; set; } = "NO_INFO";
            public string TransactionId { get; set; }
            public DateTime? TransactionDate { get; set; }
            public DateTime CreateDate { get; set; } = DateTime.Now;
            public decimal Refunded { get; set; }
        }

        public class PaymentOrder
        {
            public string Id { get; set; }
            public string QrId { get; set; }
            public decimal Amount { get; set; }
            public string Comment { get; set; }
            public string AdditionalInfo { get; set; }
            public JToken Extra { get; set; }
            public string Status { get; set; } = "NEW";
            public DateTime StatusDate { get; set; } = DateTime.Now;
            public DateTime ExpirationDate { get; set; } = DateTime.Now.AddDays(1);
            public decimal Refunded { get; set; }
        }

        public class DisplayEvent
        {
            public string Action { get; set; }
            public string Name { get; set; }
            public string Text { get; set; }
            public decimal Sum { get; set; }
            public int GifSize { get; set; }
        }

        public class CourierNotice
        {
            public Guid DriverId { get; set; }
            public int OrderNumber { get; set; }
            public string OrderType { get; set; }
        }

        private readonly object sync = new object();
        private readonly List<Qr> qrs = new List<Qr>();
        private readonly List<PaymentOrder> orders = new List<PaymentOrder>();
        private readonly List<DisplayEvent> display = new List<DisplayEvent>();
        private readonly List<CourierNotice> notices = new List<CourierNotice>();
        private readonly string token;
        private readonly string courierKey;
        private HttpListener listener;
        private long nextTransactionId = 1000;

        public ServicesServer(string token, string courierKey)
        {
            this.token = token;
            this.courierKey = courierKey;
        }

        public string Prefix { get; private set; }
        public IReadOnlyList<Qr> Qrs { get { lock (sync) return qrs.ToList(); } }
        public IReadOnlyList<PaymentOrder> PaymentOrders { get { lock (sync) return orders.ToList(); } }
        public IReadOnlyList<DisplayEvent> Display { get { lock (sync) return display.ToList(); } }
        public IReadOnlyList<CourierNotice> CourierNotices { get { lock (sync) return notices.ToList(); } }

        /// <summary>Called with each courier notice as it arrives, before it is answered.</summary>
        public Action<CourierNotice> CourierNotified { get; set; }

        /// <summary>Starts on a free port of this machine, for tests that run it in-process.</summary>
        public static ServicesServer StartOnFreePort(string token, string courierKey)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new ServicesServer(token, courierKey);
            server.Start("http://localhost:" + port + "/");
            return server;
        }

        public void Start(string prefix)
        {
            Prefix = prefix;
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener?.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            object answer;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                lock (sync)
                {
                    (status, answer) = Route(context.Request.HttpMethod, path, body, context.Request.Headers["Authorization"]);
                }
            }
            catch (JsonException ex)
            {
                (status, answer) = Error(400, "ERROR.BAD_REQUEST", ex.Message);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (ObjectDisposedException)
            {
                // The listener already answered (Mono answers a POST with no Content-Length itself).
            }
        }

        private (int, object) Route(string method, string path, string body, string authorization)
        {
            Match m;
            if (method == "POST" && (m = Regex.Match(path, "^/customer/(pay|decline)/([^/]+)$")).Success)
            {
                return Customer(m.Groups[2].Value, m.Groups[1].Value == "pay");
            }
            if (method == "POST" && (m = Regex.Match(path, "^/api/qr/(show|hide)$")).Success)
            {
                return ShowOnDisplay(m.Groups[1].Value, JObject.Parse(body));
            }
            if (method == "POST" && path == "/api/v1/notifications/order/paid")
            {
                return NotifyCourier(authorization, JObject.Parse(body));
            }
            if (authorization != "Bearer " + token)
            {
                return Error(401, "ERROR.UNAUTHORIZED", "Bearer token required");
            }
            if (method == "POST" && path == "/api/sbp/v2/qrs")
            {
                return CreateQr(JObject.Parse(body));
            }
            if (method == "GET" && (m = Regex.Match(path, "^/api/sbp/v2/qrs/([^/]+)$")).Success)
            {
                Qr qr = FindQr(m.Groups[1].Value);
                return qr == null ? QrNotFound(m.Groups[1].Value) : (200, QrAnswer(qr));
            }
            if (method == "GET" && (m = Regex.Match(path, "^/api/sbp/v1/qr/([^/]+)/payment-info$")).Success)
            {
                Qr qr = FindQr(m.Groups[1].Value);
                return qr == null ? QrNotFound(m.Groups[1].Value) : (200, PaymentInfo(qr));
            }
            if (method == "POST" && path == "/api/sbp/v1/refund")
            {
                return RefundQr(JObject.Parse(body));
            }
            if (method == "POST" && (m = Regex.Match(path, "^/api/sbp/v1/qr-drafts/([^/]+)$")).Success)
            {
                return BindDraft(m.Groups[1].Value, JObject.Parse(body));
            }
            if (method == "POST" && path == "/api/payment/v1/orders")
            {
                return CreateOrder(JObject.Parse(body));
            }
            if ((m = Regex.Match(path, "^/api/payment/v1/orders/([^/]+)$")).Success && (method == "GET" || method == "DELETE"))
            {
                PaymentOrder order = orders.FirstOrDefault(o => o.Id == m.Groups[1].Value);
                if (order == null)
                {
                    return Error(404, "ERROR.ORDER_NOT_FOUND", "Order " + m.Groups[1].Value + " not found");
                }
                return method == "GET" ? (200, OrderAnswer(order)) : CancelOrder(order);
            }
            if (method == "POST" && (m = Regex.Match(path, "^/api/payments/v1/orders/([^/]+)/refunds/([^/]+)$")).Success)
            {
                return RefundOrder(m.Groups[1].Value, JObject.Parse(body));
            }
            return Error(404, "ERROR.NOT_FOUND", method + " " + path);
        }

        private (int, object) CreateQr(JObject request)
        {
            string type = (string)request["qrType"];
            decimal amount = (decimal?)request["amount"] ?? 0m;
            if (type != "QRDynamic" && type != "QRVariable")
            {
                return Error(400, "ERROR.QR_TYPE", "qrType must be QRDynamic or QRVariable");
            }
            if (type == "QRDynamic" && amount <= 0m)
            {
                return Error(400, "ERROR.AMOUNT", "A dynamic QR needs a positive amount");
            }
            var qr = NewQr(type, "AD" + NewId(30), (string)request["sbpMerchantId"]);
            qr.Order = (string)request["order"];
            qr.AdditionalInfo = (string)request["additionalInfo"];
            if (type == "QRDynamic")
            {
                qr.Amount = amount;
                qr.Payload += "&sum=" + ((long)(amount * 100m)).ToString(CultureInfo.InvariantCulture);
            }
            Console.WriteLine("bank: " + type + " " + qr.QrId + (type == "QRDynamic" ? " made for " + amount.ToString("0.00", CultureInfo.InvariantCulture) : " made"));
            return (200, QrAnswer(qr));
        }

        private (int, object) BindDraft(string qrId, JObject request)
        {
            if (FindQr(qrId) != null)
            {
                return Error(400, "ERROR.QR_ALREADY_BOUND", "QR " + qrId + " is already bound");
            }
            var qr = NewQr("QRVariable", qrId, null);
            Console.WriteLine("bank: draft " + qrId + " bound");
            return (200, QrAnswer(qr));
        }

        private Qr NewQr(string type, string qrId, string merchant)
        {
            var qr = new Qr
            {
                QrId = qrId,
                QrType = type,
                SbpMerchantId = merchant,
                Payload = "https://qr.nspk.ru/" + qrId + "?type=" + (type == "QRDynamic" ? "02" : "01") + "&cur=RUB",
                QrUrl = Prefix + "api/sbp/v2/qrs/" + qrId
            };
            qrs.Add(qr);
            return qr;
        }

        private (int, object) RefundQr(JObject request)
        {
            string order = (string)request["order"];
            Qr qr = qrs.FirstOrDefault(q => q.Order != null && q.Order == order);
            if (qr == null)
            {
                return Error(404, "ERROR.ORDER_NOT_FOUND", "No QR for order " + order);
            }
            if (qr.PaymentStatus != "SUCCESS")
            {
                return Error(400, "ERROR.NOT_PAID", "QR " + qr.QrId + " was not paid");
            }
            return Refund(qr.QrId, (decimal?)request["amount"] ?? 0m, qr.Amount - qr.Refunded, refunded => qr.Refunded += refunded);
        }

        private (int, object) RefundOrder(string id, JObject request)
        {
            PaymentOrder order = orders.FirstOrDefault(o => o.Id == id);
            if (order == null)
            {
                return Error(404, "ERROR.ORDER_NOT_FOUND", "Order " + id + " not found");
            }
            if (order.Status != "PAID")
            {
                return Error(400, "ERROR.NOT_PAID", "Order " + id + " was not paid");
            }
            return Refund(id, (decimal?)request["amount"] ?? 0m, order.Amount - order.Refunded, refunded => order.Refunded += refunded);
        }

        private static (int, object) Refund(string what, decimal amount, decimal refundable, Action<decimal> book)
        {
            if (amount <= 0m || amount > refundable)
            {
                return Error(400, "ERROR.REFUND_AMOUNT", "At most " + refundable.ToString("0.00", CultureInfo.InvariantCulture) + " can be refunded");
            }
            book(amount);
            Console.WriteLine("bank: refund of " + amount.ToString("0.00", CultureInfo.InvariantCulture) + " for " + what);
            return (200, new { code = "SUCCESS", amount, refundStatus = "COMPLETED" });
        }

        private (int, object) CreateOrder(JObject request)
        {
            string qrId = (string)request["qr"]?["id"];
            Qr qr = FindQr(qrId);
            if (qr == null || qr.QrType != "QRVariable")
            {
                return Error(404, "ERROR.QR_NOT_FOUND", "No cash link " + qrId);
            }
            var order = new PaymentOrder
            {
                Id = (string)request["orderId"] ?? NewId(32),
                QrId = qrId,
                Amount = (decimal?)request["amount"] ?? 0m,
                Comment = (string)request["comment"],
                AdditionalInfo = (string)request["qr"]["additionalInfo"],
                Extra = request["extra"]
            };
            if (order.Amount <= 0m || orders.Any(o => o.Id == order.Id))
            {
                return Error(400, "ERROR.ORDER", "An order needs a new id and a positive amount");
            }
            orders.Add(order);
            Console.WriteLine("bank: payment order " + order.Id + " for " + order.Amount.ToString("0.00", CultureInfo.InvariantCulture) + " on cash link " + qrId);
            return (200, OrderAnswer(order));
        }

        private (int, object) CancelOrder(PaymentOrder order)
        {
            if (order.Status != "NEW")
            {
                return Error(400, "ERROR.ORDER_STATUS", "Order " + order.Id + " is " + order.Status);
            }
            SetStatus(order, "CANCELLED");
            return (200, OrderAnswer(order));
        }

        private (int, object) Customer(string qrId, bool pay)
        {
            Qr qr = FindQr(qrId);
            if (qr == null)
            {
                return QrNotFound(qrId);
            }
            if (qr.QrType == "QRDynamic")
            {
                if (qr.PaymentStatus != "NO_INFO")
                {
                    return Error(409, "ERROR.NOTHING_PENDING", "QR " + qrId + " is " + qr.PaymentStatus);
                }
                qr.PaymentStatus = pay ? "SUCCESS" : "DECLINED";
                if (pay)
                {
                    qr.TransactionId = (nextTransactionId++).ToString(CultureInfo.InvariantCulture);
                    qr.TransactionDate = DateTime.Now;
                }
                Console.WriteLine("customer: QR " + qrId + " " + qr.PaymentStatus);
                return (200, PaymentInfo(qr));
            }
            PaymentOrder order = orders.LastOrDefault(o => o.QrId == qrId && o.Status == "NEW");
            if (order == null)
            {
                return Error(409, "ERROR.NOTHING_PENDING", "No new payment order on cash link " + qrId);
            }
            SetStatus(order, pay ? "PAID" : "CANCELLED");
            Console.WriteLine("customer: order " + order.Id + " on cash link " + qrId + " " + order.Status);
            return (200, OrderAnswer(order));
        }

        private (int, object) ShowOnDisplay(string action, JObject request)
        {
            var shown = new DisplayEvent { Action = action, Name = (string)request["Name"] };
            JToken data = request["Data"];
            if (action == "show")
            {
                shown.Text = (string)data?["Text"];
                shown.Sum = (decimal?)data?["Sum"] ?? 0m;
                string file = (string)data?["File"] ?? "";
                shown.GifSize = Convert.FromBase64String(file.Substring(file.IndexOf(',') + 1)).Length;
            }
            display.Add(shown);
            Console.WriteLine(action == "show"
                ? "display " + shown.Name + ": show \"" + shown.Text + "\", sum " + shown.Sum.ToString("0.00", CultureInfo.InvariantCulture) + ", GIF of " + shown.GifSize + " bytes"
                : "display " + shown.Name + ": hide");
            return (200, new { result = "OK" });
        }

        private (int, object) NotifyCourier(string authorization, JObject request)
        {
            if (authorization != courierKey)
            {
                return Error(401, "ERROR.UNAUTHORIZED", "Wrong API key");
            }
            var notice = request.ToObject<CourierNotice>();
            notices.Add(notice);
            CourierNotified?.Invoke(notice);
            Console.WriteLine("courier: order " + notice.OrderNumber + " paid (" + notice.OrderType + "), driver " + notice.DriverId);
            return (200, new { result = "OK" });
        }

        private Qr FindQr(string qrId)
        {
            return qrs.FirstOrDefault(q => q.QrId == qrId);
        }

        private static void SetStatus(PaymentOrder order, string status)
        {
            order.Status = status;
            order.StatusDate = DateTime.Now;
        }

        private static object QrAnswer(Qr qr)
        {
            return new { code = "SUCCESS", qrId = qr.QrId, payload = qr.Payload, qrUrl = qr.QrUrl };
        }

        private static object PaymentInfo(Qr qr)
        {
            return new
            {
                additionalInfo = qr.AdditionalInfo,
                amount = qr.Amount,
                code = "SUCCESS",
                createDate = Date(qr.CreateDate),
                currency = "RUB",
                order = qr.Order,
                paymentStatus = qr.PaymentStatus,
                qrId = qr.QrId,
                sbpMerchantId = qr.SbpMerchantId,
                transactionDate = qr.TransactionDate.HasValue ? Date(qr.TransactionDate.Value) : null,
                transactionId = qr.TransactionId
            };
        }

        private static object OrderAnswer(PaymentOrder order)
        {
            return new
            {
                id = order.Id,
                amount = order.Amount,
                comment = order.Comment,
                extra = order.Extra,
                status = new { value = order.Status, date = Date(order.StatusDate) },
                expirationDate = Date(order.ExpirationDate),
                qr = new { id = order.QrId, additionalInfo = order.AdditionalInfo }
            };
        }

        private static (int, object) QrNotFound(string qrId)
        {
            return Error(404, "ERROR.QR_NOT_FOUND", "QR " + qrId + " not found");
        }

        private static (int, object) Error(int status, string code, string message)
        {
            return (status, new { code, message });
        }

        private static string Date(DateTime date)
        {
            return date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static string NewId(int length)
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant().Substring(0, length);
        }
    }
}
