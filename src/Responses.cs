namespace Brarovo.Front.Api.VeldeDex
{
    using System;

    /// <summary>
    /// Same shape as the extra object GenerateQR sends with a cash-link payment order.
    /// </summary>
    public class Extra
    {
        public string apiClient { get; set; }
        public string apiClientVersion { get; set; }
    }

    public class Qr
    {
        public string id { get; set; }
        public string additionalInfo { get; set; }
        public string paymentDetails { get; set; }
    }

    /// <summary>
    /// Payment order state from the cash-link payment API. GetState copies its amount, status value
    /// and qr fields into a StateResponse.
    /// </summary>
    public class OrderStateResponse
    {
        /// <summary>
        /// Идентификатор платежа (Возвращается в результате проведения операции регистрации на стороне банка)
        /// 
        /// 3ed49ub0-7e8d-6ck0-8911-38ce4c655de1
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// Сумма платежа в копейках
        /// 
        /// Example: 10000
        /// </summary>
        public double amount { get; set; }

        public string comment { get; set; }
        public Extra extra { get; set; }
        /// <summary>
        /// May be missing in a response; GetState reads it with a null-conditional.
        /// </summary>
        public Status status { get; set; }

        /// <summary>
        /// Дата экспирации платежа
        /// 
        /// Example: 2023-05-25T17:07:58
        /// </summary>
        public DateTime expirationDate { get; set; }
        /// <summary>
        /// Строка формата QR со всеми данными для совершения платежа на статической ссылке
        /// 
        /// https://qr.nspk.ru/AS1000FANDNLQS1T9QBMLLGCS6DFS3JA?type=01&bank=100000000004&sum=11300&cur=RUB&crc=926D
        /// </summary>
        public Qr qr { get; set; }
    }

    /// <summary>
    /// value becomes StateResponse.paymentStatus.
    /// </summary>
    public class Status
    {
        public string value { get; set; }
        public DateTime date { get; set; }
    }
}
