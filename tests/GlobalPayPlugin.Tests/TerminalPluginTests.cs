using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using com.ingenico.cli.comconcert;
using Resto.Front.Api.GlobalPayPlugin;
using Resto.Front.Api.GlobalPayPlugin.Properties;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.InMemory;
using Xunit;

// PluginContext, the terminal, the progress bar and the listening port are shared static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GlobalPayPlugin.Tests
{
    /// <summary>
    /// Each test plays the front: it creates TerminalPlugin and calls the processor it registered,
    /// with the stand-in terminal behind it.
    /// </summary>
    public sealed class TerminalPluginTests : IDisposable
    {
        private readonly Order order = new Order(7, 3);
        private readonly ReceiptPrinter printer = new ReceiptPrinter(TextWriter.Null);
        private readonly ProgressBar progressBar = new ProgressBar(TextWriter.Null);
        private readonly PaymentDataContext context = new PaymentDataContext();
        private readonly TerminalPlugin plugin;
        private readonly IExternalPaymentProcessor processor;

        /// <summary>
        /// PluginContext must be filled before the plug-in is created, because its constructor
        /// registers the processor through PluginContext.Operations.
        /// </summary>
        public TerminalPluginTests()
        {
            var operations = new OperationService();
            operations.Orders.Add(order);
            PluginContext.Log = new Log(TextWriter.Null);
            PluginContext.Operations = operations;
            plugin = new TerminalPlugin();
            processor = operations.PaymentSystems["GlobalPay"];
        }

        public void Dispose()
        {
            plugin.Dispose();
            COMConcertLibrary.ConcertStop_();
            COMConcertLibrary.CardHolder = COMConcertLibrary.CardHolderAction.Approve;
            // Reload drops the values that tests set on Settings.Default, such as ComPort and
            // PrintTwice.
            Settings.Default.Reload();
        }

        /// <summary>
        /// Each popup takes the next line of answers; with the empty default, ReadLine gives null
        /// and every popup is answered no.
        /// </summary>
        private void Pay(decimal sum, string answers = "")
        {
            processor.Pay(sum, order.Id, Guid.Empty, Guid.NewGuid(), null, null, printer, new ViewManager(new StringReader(answers)), context, progressBar);
        }

        /// <summary>
        /// The right side of the slip's line whose left side is left.
        /// </summary>
        private static string Right(XElement doc, string left)
        {
            // Single throws when no pair, or more than one, has this left side, so the lookup also
            // checks that the line is there once.
            return doc.Elements("pair").Single(p => (string)p.Attribute("left") == left).Attribute("right").Value;
        }

        [Fact]
        public void PayChargesTheCardAndStoresTheTransaction()
        {
            Pay(12.34m);

            Assert.Equal(new[] { "MERCHANT", "CUSTOMER" }, printer.Slips.Select(s => (string)s.Doc.Element("pair").Attribute("left")));
            var slip = printer.Slips[0].Doc;
            Assert.Equal("978", Right(slip, "12.34"));
            Assert.Equal(Right(slip, "TXN"), context.RollbackData);
            // The one left side with a star is the card number; its last four characters,
            // Substring(12) of 16, must match lastFour.
            var pan = slip.Elements("pair").Select(p => (string)p.Attribute("left")).Single(l => l.Contains("*"));
            Assert.Equal(16, pan.Length);
            var authData = Assert.IsType<AuthData>(context.CustomData);
            Assert.Equal("CODE:" + authData.authCode, Right(slip, "AUTH"));
            Assert.Equal(pan.Substring(12), authData.lastFour);
        }

        [Fact]
        public void PayWithTheSignatureRefusedIsReversed()
        {
            COMConcertLibrary.CardHolder = COMConcertLibrary.CardHolderAction.Signature;

            var e = Assert.Throws<PaymentActionFailedException>(() => Pay(20m, "n\n"));

            Assert.Equal("Purchase cancelled. Reversal done", e.Message);
            var voidSlip = printer.Slips.Last().Doc;
            Assert.Equal("", Right(voidSlip, "VOID"));
            Assert.Equal("INVALID", Right(voidSlip, "SIGNATURE"));
        }

        [Theory]
        [InlineData(COMConcertLibrary.CardHolderAction.Decline, "Transaction failed")]
        [InlineData(COMConcertLibrary.CardHolderAction.Cancel, "Transaction cancelled")]
        public void PayNotCompletedPrintsTheErrorSlip(COMConcertLibrary.CardHolderAction cardHolder, string message)
        {
            COMConcertLibrary.CardHolder = cardHolder;

            var e = Assert.Throws<PaymentActionFailedException>(() => Pay(5m));

            Assert.Equal(message, e.Message);
            // 7 and 3 come from the order created in the field above.
            var lines = printer.Slips.Single().Doc.Elements("left").Select(l => l.Value).ToList();
            Assert.Contains("Order: 7", lines);
            Assert.Contains("Table: 3", lines);
            // The port was stopped after the failure, so the next payment opens it.
            Pay(5m);
            Assert.NotNull(context.RollbackData);
        }

        [Fact]
        public void ReturnPaymentRefundsTheCard()
        {
            processor.ReturnPayment(7.5m, order.Id, Guid.Empty, Guid.NewGuid(), null, null, printer, new ViewManager(new StringReader("")), context, progressBar);

            Assert.Equal(2, printer.Slips.Count);
            Assert.All(printer.Slips, s => Assert.Equal("978", Right(s.Doc, "7.50")));
            Assert.All(printer.Slips, s => Assert.Equal("", Right(s.Doc, "REFUND")));
        }

        [Fact]
        public void EmergencyCancelReversesTheStoredTransaction()
        {
            Pay(12.34m);

            // No view manager is passed, so this cancel is expected to go through without asking a
            // popup.
            processor.EmergencyCancelPayment(12.34m, order.Id, Guid.Empty, Guid.NewGuid(), null, null, printer, null, context, progressBar);

            // Two slips from the pay and two from the reversal.
            Assert.Equal(4, printer.Slips.Count);
            Assert.Equal(context.RollbackData, Right(printer.Slips.Last().Doc, "TXN"));
            Assert.Equal("", Right(printer.Slips.Last().Doc, "VOID"));
            var unknown = new PaymentDataContext();
            unknown.SetRollbackData("999999");
            var e = Assert.Throws<PaymentActionFailedException>(() => processor.EmergencyCancelPayment(12.34m, order.Id, Guid.Empty, Guid.NewGuid(), null, null, printer, null, unknown, progressBar));
            Assert.Equal("Reverse failed", e.Message);
            // The port was stopped after the failed reversal, so the next payment opens it.
            Pay(1m);
        }

        [Fact]
        public void ProgressBarShowsTheTerminalMessages()
        {
            Pay(12.34m);

            Assert.Equal(new[] { "PRESENT CARD", "APPROVED" }, progressBar.Messages);
        }

        [Fact]
        public void PayFailsWhenThePortCannotOpen()
        {
            Settings.Default["ComPort"] = 0;

            var e = Assert.Throws<PaymentActionFailedException>(() => Pay(12.34m));

            Assert.Equal(Resources.CannotOpenPort, e.Message);
        }

        [Fact]
        public void PrintTwicePrintsEachSlipTwice()
        {
            Settings.Default["PrintTwice"] = true;

            Pay(12.34m);

            Assert.Equal(new[] { "MERCHANT", "MERCHANT", "CUSTOMER", "CUSTOMER" }, printer.Slips.Select(s => (string)s.Doc.Element("pair").Attribute("left")));
        }
    }
}
