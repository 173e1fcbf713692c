// Stand-in for the point-of-sale front's own side of its plug-in API: plain in-memory classes that
// the example and the tests use to play the front.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5.InMemory
{
    /// <summary>
    /// Holds the open orders and the registered payment systems by their key.
    /// </summary>
    public sealed class OperationService : IOperationService
    {
        public List<Order> Orders { get; } = new List<Order>();

        public Dictionary<string, IExternalPaymentProcessor> PaymentSystems { get; } = new Dictionary<string, IExternalPaymentProcessor>();

        public IOrder GetOrderById(Guid orderId)
        {
            var order = Orders.FirstOrDefault(o => o.Id == orderId);
            if (order == null)
            {
                throw new KeyNotFoundException("No order has the id " + orderId);
            }
            return order;
        }

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem)
        {
            PaymentSystems.Add(paymentSystem.PaymentSystemKey, paymentSystem);
            return new Registration(() => PaymentSystems.Remove(paymentSystem.PaymentSystemKey));
        }

        private sealed class Registration : IDisposable
        {
            private readonly Action unregister;

            public Registration(Action unregister)
            {
                this.unregister = unregister;
            }

            public void Dispose()
            {
                unregister();
            }
        }
    }

    public sealed class Order : IOrder
    {
        public Order(int number, int tableNumber)
        {
            Number = number;
            Tables = new[] { new Table(tableNumber) };
        }

        public Guid Id { get; } = Guid.NewGuid();

        public int Number { get; }

        public DateTime OpenTime { get; } = DateTime.Now;

        public IReadOnlyList<ITable> Tables { get; }
    }

    public sealed class Table : ITable
    {
        public Table(int number)
        {
            Number = number;
        }

        public int Number { get; }
    }

    /// <summary>
    /// Writes each slip's document to the writer and keeps the slips.
    /// </summary>
    public sealed class ReceiptPrinter : IReceiptPrinter
    {
        private readonly TextWriter writer;

        public ReceiptPrinter(TextWriter writer)
        {
            this.writer = writer;
        }

        public List<ReceiptSlip> Slips { get; } = new List<ReceiptSlip>();

        public void Print(ReceiptSlip slip)
        {
            Slips.Add(slip);
            writer.WriteLine(slip.Doc);
        }
    }

    /// <summary>
    /// Answers each yes/no popup with the next line of the reader: y is yes, anything else no.
    /// </summary>
    public sealed class ViewManager : IViewManager
    {
        private readonly TextReader reader;

        public ViewManager(TextReader reader)
        {
            this.reader = reader;
        }

        public bool ShowYesNoPopup(string title, string message)
        {
            return reader.ReadLine()?.Trim().ToLowerInvariant() == "y";
        }
    }

    /// <summary>
    /// Keeps what the payment system gives it.
    /// </summary>
    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public string RollbackData { get; private set; }

        public object CustomData { get; private set; }

        public void SetRollbackData(string data)
        {
            RollbackData = data;
        }

        public string GetRollbackData()
        {
            return RollbackData;
        }

        public void SetCustomData(object data)
        {
            CustomData = data;
        }
    }

    /// <summary>
    /// Writes each message to the writer and keeps it.
    /// </summary>
    public sealed class ProgressBar : IProgressBar
    {
        private readonly TextWriter writer;

        public ProgressBar(TextWriter writer)
        {
            this.writer = writer;
        }

        public List<string> Messages { get; } = new List<string>();

        public void ChangeMessage(string message)
        {
            Messages.Add(message);
            writer.WriteLine("[progress] " + message);
        }
    }

    public sealed class Log : ILog
    {
        private readonly TextWriter writer;

        public Log(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Info(string message)
        {
            writer.WriteLine("INFO  " + message);
        }

        public void InfoFormat(string format, params object[] args)
        {
            Info(string.Format(format, args));
        }

        public void Error(string message)
        {
            writer.WriteLine("ERROR " + message);
        }
    }
}
