// Stand-in for the point-of-sale host's plug-in API (assembly Brarovo.Front.Api): the host's
// services, devices, dialogs and exceptions as the plug-in calls them, no behaviour.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Licensing
{
    /// <summary>The host's licensing; the plug-in names only its module id (Attributes).</summary>
    internal static class NamespaceDoc
    {
    }
}

namespace Brarovo.Front.Api.Extensions
{
    /// <summary>The host's extension methods; the plug-in calls none of them.</summary>
    internal static class NamespaceDoc
    {
    }
}

namespace Brarovo.Front.Api.Fiscalization
{
    public enum FiscalPaymentTypeGroup
    {
        NonFiscal
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    [Serializable]
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }
}

namespace Brarovo.Front.Api.Editors
{
    public interface IEditSession
    {
        void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrder order, IUser cashier);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string originalData, IPaymentType paymentType, IOrder order, IUser cashier);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth, string okButtonText = null);
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textSelector, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.FloatableToContent);
        string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool onlyDigits, string regex, string placeholder);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes type, int? initialValue, string hint, string okButtonText);
        void ShowOkPopup(string title, string message, string okButtonText = null);
        bool ShowYesNoPopup(string title, string message, string yesButtonText, string noButtonText);
        void ShowErrorPopup(string message, string title = null);
    }
}

namespace Brarovo.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, UI.IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, UI.IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, UI.IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, UI.IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, UI.IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, UI.IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, UI.IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, UI.IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, UI.IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, UI.IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, UI.IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, UI.IViewManager viewManager);
    }
}
