// Stand-in for the point-of-sale front's plug-in API (assembly Resto.Front.Api.V5), which can't be
// had here: only the members that the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IExternalPaymentProcessor
    {
        string PaymentSystemKey { get; }

        string PaymentSystemName { get; }

        void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar pb);

        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar pb);

        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar pb);
    }

    /// <summary>
    /// What the front hands to its plug-ins; the front sets both before it creates a plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }

        public static IOperationService Operations { get; set; }
    }

    public interface ILog
    {
        void Info(string message);

        void InfoFormat(string format, params object[] args);

        void Error(string message);
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public interface IOperationService
    {
        /// <summary>
        /// The order with this id; throws KeyNotFoundException where no order has it.
        /// </summary>
        IOrder GetOrderById(Guid orderId);

        /// <summary>
        /// Registers the payment system; disposing the handle unregisters it.
        /// </summary>
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem);
    }
}

namespace Resto.Front.Api.V5.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// The order with this id, or null where no order has it.
        /// </summary>
        public static IOrder TryGetOrderById(this IOperationService operations, Guid orderId)
        {
            try
            {
                return operations.GetOrderById(orderId);
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }
    }
}

namespace Resto.Front.Api.V5.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        DateTime OpenTime { get; }

        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.V5.Data.Payments
{
    public interface IPaymentDataContext
    {
        void SetRollbackData(string data);

        string GetRollbackData();

        void SetCustomData(object data);
    }

    public interface IPaymentItem
    {
    }
}

namespace Resto.Front.Api.V5.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.V5.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.V5.Data.Cheques
{
    public sealed class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.V5.Exceptions
{
    public sealed class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message)
            : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.V5.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message);
    }

    public interface IProgressBar
    {
        void ChangeMessage(string message);
    }
}
