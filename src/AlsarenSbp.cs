/*
 * Creates and tracks QR payments through a bank HTTP API, in one of two modes chosen by
 * Settings.Default.use_cash_links. With the flag on, a payment order is attached to a QR already
 * held in CashLinksStorage and is tracked through payment-order endpoints. With it off, a new
 * dynamic QR is made for each payment and is tracked by its QR id. Every call goes through Send
 * (RestSharp, JSON body) or Get (WebClient GET), which join Settings.Default.server with a path,
 * add a bearer token and return the raw body, or null after logging any exception. CancelAndReturn
 * reads and updates records held in Storage.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using RestSharp;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.VeldeDex.Properties;
using System;

namespace Brarovo.Front.Api.VeldeDex
{
    public static class AlsarenSbp
    {
        /// <summary>
        /// The out parameter is set on every path, but its meaning differs: in cash-links mode it
        /// holds only a fresh order id, in dynamic mode the full QR request, and after an exception
        /// it is null. A non-null request with a null result means the bank call or the lookup
        /// failed.
        /// </summary>
        public static QrResponse GenerateQR(Guid orderId, decimal sum, out QrRequest request, string number)
        {
            try
            {
                PluginContext.Log.Info("GenerateQR " + orderId + ", sum: " + sum + ", number: " + number);

                var order = PluginContext.Operations.GetOrderById(orderId);

                if (Settings.Default.use_cash_links)
                {
                    // The stored entry is matched by the caller's number; with no match the method
                    // returns null, though request has already been given a new order id.
                    var data = VeldeDex.CashLinksStorage.GetData().FirstOrDefault(a => a.number == number);
                    request = new QrRequest { order = Guid.NewGuid().ToString() };
                    if (data == null)
                    {
                        return null;
                    }
                    // The payment order is bound to the stored QR's qrId and carries the caller's
                    // sum unchanged. Only a null body counts as failure, because Send returns the
                    // body whatever the HTTP status.
                    var orderRes = Send("/api/payment/v1/orders",
                      new { orderId = request.order, amount = sum, comment = "Order from IIKO " + order.Number, qr = new { id = data.response.qrId, additionalInfo = "Order from IIKO " + order.Number }, extra = new { apiClient = "Brarovo.Front.Api.VeldeDex", apiClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString() } });

                    if (orderRes == null)
                    {
                        return null;
                    }

                    // The stored QR response is returned, not the order response, so the same
                    // payload is reused for every order on that number.
                    return data.response;
                }

                // Each call gets a new Guid as the bank order id, and the QR is a one-off
                // QRDynamic in RUB for the given sum.
                request = new QrRequest
                {
                    additionalInfo = "Order from IIKO " + order.Number,
                    account = Settings.Default.account,
                    amount = sum,
                    currency = "RUB",
                    order = Guid.NewGuid().ToString(),
                    qrType = "QRDynamic",
                    sbpMerchantId = Settings.Default.merchant
                };

                string res = Send("/api/sbp/v2/qrs", request);
                if (res == null)
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<QrResponse>(res);
            }
            catch (Exception e)
            {
                // Any failure, including a missing order from GetOrderById, ends here and is
                // reported to the caller only as null results.
                PluginContext.Log.Error(e.ToString());
                request = null;

                return null;
            }
        }

        /// <summary>
        /// In cash-links mode the order argument is queried and response is used only for logging;
        /// in dynamic mode only response.qrId is used.
        /// </summary>
        public static StateResponse GetState(QrResponse response, string order)
        {
            PluginContext.Log.Info("GetState " + response.qrId);
            if (Settings.Default.use_cash_links)
            {
                string orderRes = Get("/api/payment/v1/orders/" + order);
                if (orderRes == null) return null;
                var orderState = JsonConvert.DeserializeObject<OrderStateResponse>(orderRes);
                // The order-state body is mapped onto StateResponse; null-conditional reads leave
                // qrId, additionalInfo and paymentStatus null when the bank omits qr or status.
                return new StateResponse
                {
                    order = order,
                    additionalInfo = orderState.qr?.additionalInfo,
                    amount = orderState.amount,
                    qrId = orderState.qr?.id,
                    paymentStatus = orderState.status?.value
                };
            }
            string res = Get("/api/sbp/v1/qr/" + response.qrId + "/payment-info");
            if (res == null) return null;
            return JsonConvert.DeserializeObject<StateResponse>(res);

        }

        /// <summary>
        /// The HTTP status is not checked: any body received, error bodies included, is returned,
        /// and null comes back only when an exception is thrown.
        /// </summary>
        private static string Send(string path, object request, Method method = Method.POST)
        {
            try
            {
                var json = JsonConvert.SerializeObject(request);

                // TrimEnd removes a trailing slash from the server setting so it does not double
                // with the path's leading slash.
                var url = Settings.Default.server.TrimEnd('/') + path;
                PluginContext.Log.Info(url);
                PluginContext.Log.Info(json);

                var client = new RestClient(url);

                var r = new RestRequest(method);
                r.AddHeader("authorization", "Bearer " + Settings.Default.token);
                r.AddHeader("content-type", "application/json");
                r.AddParameter("application/json", json, ParameterType.RequestBody);

                var response = client.Execute(r);
                var content = response.Content;
                PluginContext.Log.Info(content);
                return content;
            }
            catch (WebException exception)
            {
                PluginContext.Log.Error(exception.ToString());
                // The error response stream may be absent, for example when no connection was
                // made, so it is read only when present.
                var responseStream = exception.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    var errorResponse = new StreamReader(responseStream).ReadToEnd();
                    PluginContext.Log.Info(errorResponse);
                }
                return null;
            }

            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Unlike Send, this goes through WebClient, whose DownloadString throws WebException on a
        /// non-success status, so HTTP errors come back as null here after the error body is
        /// logged.
        /// </summary>
        private static string Get(string path)
        {
            try
            {
                var client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Authorization", $"Bearer {Settings.Default.token}");

                var url = Settings.Default.server.TrimEnd('/') + path;
                PluginContext.Log.Info(url);

                var response = client.DownloadString(url);

                PluginContext.Log.Info(response);
                return response;
            }
            catch (WebException exception)
            {
                PluginContext.Log.Error(exception.ToString());
                var responseStream = exception.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    var errorResponse = new StreamReader(responseStream).ReadToEnd();
                    PluginContext.Log.Info(errorResponse);
                }
                return null;
            }

            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// NEW orders are deleted at the bank. PAID ones are refunded for the full stored sum.
        /// Either way the status is saved as CANCELED, regardless of the bank's answer. When a
        /// refund Send returns null, the method returns before RemoveData, so the record stays
        /// stored.
        /// </summary>
        internal static void CancelAndReturn(Guid id)
        {
            var data = Storage.GetData(id);
            PluginContext.Log.Info($"CancelAndReturn {id} status: {data?.status}");
            if (data == null)
            {
                PluginContext.Log.InfoFormat("Не найдены данные по orderId : {0}", id);
                return;
            }
            // A NEW order becomes CANCELED here, so the PAID check below no longer matches it and
            // the method goes on to remove the record. Statuses other than NEW and PAID skip both
            // branches and are only removed.
            if (data.status == OrderStatusEnum.NEW)
            {
                Send("/api/payment/v1/orders/" + data?.request.order, new { }, Method.DELETE);

                data.status = OrderStatusEnum.CANCELED;
                Storage.Save();
            }
            if (data?.status == OrderStatusEnum.PAID)
            {
                if (Settings.Default.use_cash_links)
                {
                    var refundRequest = new
                    {
                        amount = data.sum
                    };

                    // Each refund gets a new Guid as its refund id, and the refund is always for
                    // the full stored sum.
                    var res = Send("/api/payments/v1/orders/" + data.request.order + "/refunds/" + Guid.NewGuid(), refundRequest);
                    data.status = OrderStatusEnum.CANCELED;
                    // Status is saved before the answer is checked, so after a failed refund a
                    // later call for the same id finds CANCELED, skips both branches and only
                    // removes the record.
                    Storage.Save();
                    if (res == null)
                    {
                        return;
                    }
                    JsonConvert.DeserializeObject<RefundResponse>(res);
                }
                else
                {
                    var refundRequest = new RefundRequest
                    {
                        amount = data.sum,
                        order = data.request.order,
                        refundId = Guid.NewGuid().ToString()
                    };
                    var res = Send("/api/sbp/v1/refund", refundRequest);
                    data.status = OrderStatusEnum.CANCELED;
                    Storage.Save();
                    if (res == null)
                    {
                        return;
                    }
                    JsonConvert.DeserializeObject<RefundResponse>(res);
                }
            }

            Storage.RemoveData(data.orderId);
        }

        /// <summary>
        /// With a qrId the existing QR is fetched by GET; without one a new QRVariable QR is
        /// created for the configured merchant and account.
        /// </summary>
        internal static QrResponse GenerateCashLinks(string qrId)
        {
            PluginContext.Log.Info("GenerateCashLinks " + qrId);

            if (!string.IsNullOrEmpty(qrId))
            {
                var res = Get("/api/sbp/v2/qrs/" + qrId);

                if (res == null)
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<QrResponse>(res);
            }
            var request = new
            {
                account = Settings.Default.account,
                qrType = "QRVariable",
                sbpMerchantId = Settings.Default.merchant
            };
            string newQrRes = Send("/api/sbp/v2/qrs", request);

            if (newQrRes == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<QrResponse>(newQrRes);
        }

        /// <summary>
        /// Posts to the draft endpoint for qrId with the configured account in the body and returns
        /// the parsed QR, or null when Send returns null.
        /// </summary>
        internal static QrResponse LinkDraft(string qrId)
        {
            var request = new { qrId = Settings.Default.account };
            string res = Send("/api/sbp/v1/qr-drafts/" + qrId, request);

            if (res == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<QrResponse>(res);
        }
    }
}
