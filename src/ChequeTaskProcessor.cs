/*
 * Reacts to cash-register cheque events, though every hook except AfterDoCheckAction is empty and
 * BeforeDoCheckAction returns null. After a cheque is printed it shows the stored QR payload and
 * sum through Helper.Show, but only when VeldeDex.use_fz54 is set, Storage has a record for the
 * order, the cheque has a card payment named like VeldeDex.PaymentType and the order is not a
 * delivery order. Any exception in that hook is logged and not rethrown.
 */
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;
using System.Linq;
using System;

namespace Brarovo.Front.Api.VeldeDex
{
    class ChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => true;

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
          IViewManager viewManager)
        {
            try
            {
                if (!VeldeDex.use_fz54)
                {
                    return;
                }

                var data = Storage.GetData(chequeTask.OrderId);

                if (data == null)
                {
                    return;
                }

                // Payments are matched by name only, so a cheque whose card payments all use other
                // names is skipped even when a stored record exists.
                if (!chequeTask.CardPayments.Any(payment => payment.Name == VeldeDex.PaymentType.Name))
                {
                    return;
                }

                var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);


                // An order that cannot be found counts as a non-delivery order, so the QR is still
                // shown for it.
                var isDeliveryOrder = order != null && (order is IDeliveryOrder);

                if (!isDeliveryOrder)
                {
                    Helper.Show(data.response.payload, data.sum);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
          CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager) => null;

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier,
          IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut,
          bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
