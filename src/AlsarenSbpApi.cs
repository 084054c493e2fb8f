/*
 * Plain data classes for the QR payment exchange: creating a payment QR and receiving its code,
 * asking the state of a QR by its id, refunding part or all of an order, and requesting a
 * prepayment link. They hold no logic, and their property names are used as they stand when the
 * objects are written to or read from JSON.
 */
using System;
using System.Windows;

namespace Brarovo.Front.Api.VeldeDex
{
    public class RefundRequest
    {
        public decimal amount { get; set; }
        public string order { get; set; }
        public string refundId { get; set; }
    }
    public class RefundResponse
    {
        public string code { get; set; }
        public decimal amount { get; set; }
        public string refundStatus { get; set; }
    }
    public class StateRequest
    {
        public string qrId { get; set; }
    }

    public class StateResponse
    {
        public string additionalInfo { get; set; }
        public string paymentPurpose { get; set; }
        public double amount { get; set; }
        public string code { get; set; }
        /// <summary>
        /// Dates and times here stay strings and are never parsed into DateTime, so their format is
        /// whatever the other side sends.
        /// </summary>
        public string createDate { get; set; }
        public string currency { get; set; }
        public string merchantId { get; set; }
        public string order { get; set; }
        public string paymentStatus { get; set; }
        public string qrId { get; set; }
        public string sbpMerchantId { get; set; }
        public string transactionDate { get; set; }
        public string transactionId { get; set; }
    }

    public class QrRequest
    {
        public string account { get; set; }
        public string additionalInfo { get; set; }
        public decimal amount { get; set; }
        public string currency { get; set; }
        public string order { get; set; }
        public string paymentDetails { get; set; }
        public string qrType { get; set; }
        /// <summary>
        /// The expiration date is a plain string, so its format is set entirely by the caller who
        /// fills it in.
        /// </summary>
        public string qrExpirationDate { get; set; }
        public string sbpMerchantId { get; set; }
    }

    public class GetSbpPrepaymentPaymentUrlRequest
    {
        /// <summary>
        /// Identifies the order by its Guid and carries a decimal sum, unlike QrRequest, which
        /// names the order with a string.
        /// </summary>
        public Guid orderId { get; set; }
        public decimal sum { get; set; }
    }

    public class QrResponse
    {
        public string code { get; set; }
        public string qrId { get; set; }
        public string payload { get; set; }
        public string qrUrl { get; set; }
    }
}
