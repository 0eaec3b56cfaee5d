/*
 * Stand-in for the POS host's plug-in API: only the types and members that DalneDex.cs uses, in
 * the namespaces it imports. The host itself is not rebuilt; PluginContext.Operations can be set,
 * so that the example and the tests can do the host's part.
 */
using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
    }

    public interface IOperationService
    {
        /// <summary>
        /// Disposing the returned registration removes the payment system again.
        /// </summary>
        IDisposable RegisterPaymentSystem(
            IPaymentProcessor paymentProcessor,
            bool canProcessPaymentsSilently,
            FiscalPaymentTypeGroup fiscalPaymentTypeGroup);
    }

    public interface IReceiptPrinter
    {
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }

        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);

        void CollectData(Guid orderId, Guid paymentId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);

        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);

        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);

        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentId, IPaymentDataContext context);

        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context);

        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);

        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);

        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context);

        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentId,
            Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context);

        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// The host checks this module id against its licence before it creates a plug-in; this
    /// stand-in only carries it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; private set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    /// <summary>
    /// Declares no members, unlike the host's enum, which names its payment groups; against this
    /// stub, code can only pass default(FiscalPaymentTypeGroup), the value 0.
    /// </summary>
    public enum FiscalPaymentTypeGroup
    {
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}
