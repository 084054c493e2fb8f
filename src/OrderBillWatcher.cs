using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using System;

namespace Brarovo.Front.Api.VeldeDex
{
    /// <summary>
    /// Receives orders whose bill changed and asks AlsarenSbp to cancel or refund the QR payment
    /// for that order id.
    /// </summary>
    public class OrderBillWatcher : IObserver<IOrder>
    {
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
            PluginContext.Log.Error(error.ToString());
        }

        public void OnNext(IOrder value)
        {
            AlsarenSbp.CancelAndReturn(value.Id);
        }
    }
}
