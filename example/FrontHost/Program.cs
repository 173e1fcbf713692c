// The front's part for a try of the plug-in, with the stand-ins of stubs/: one order, the plug-in
// created as the front creates it, and the cashier's commands read from standard input.
using System;
using System.Globalization;
using com.ingenico.cli.comconcert;
using Newtonsoft.Json;
using Resto.Front.Api.GlobalPayPlugin;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.InMemory;

namespace FrontHost
{
    public static class Program
    {
        /// <summary>
        /// Usage: FrontHost ORDER_NUMBER TABLE_NUMBER; commands on standard input, one a line:
        /// pay SUM, return SUM, cancel, card approve|signature|decline|cancel
        /// </summary>
        public static void Main(string[] args)
        {
            // Order number and table number come from the arguments, each 1 when missing; a
            // non-numeric argument makes int.Parse throw before anything starts.
            var order = new Order(args.Length > 0 ? int.Parse(args[0]) : 1, args.Length > 1 ? int.Parse(args[1]) : 1);
            var operations = new OperationService();
            operations.Orders.Add(order);
            // Both PluginContext members must be set before TerminalPlugin is created below, since
            // its constructor registers the payment system through PluginContext.Operations.
            PluginContext.Log = new Log(Console.Error);
            PluginContext.Operations = operations;
            var printer = new ReceiptPrinter(Console.Out);
            var progressBar = new ProgressBar(Console.Out);
            // The popups read the same standard input as the command loop, so an answer such as y
            // must be on the line right after the command that asks for it.
            var viewManager = new ViewManager(Console.In);
            // Holds the context of the last pay that returned without an exception; cancel reuses
            // it, so the reversal gets that payment's rollback data.
            var lastPayment = new PaymentDataContext();

            // Disposing the plug-in at the end of input unregisters the payment system and stops
            // its listener.
            using (new TerminalPlugin())
            {
                // A Dictionary indexer, so this throws KeyNotFoundException when nothing was
                // registered under this key.
                var processor = operations.PaymentSystems["GlobalPay"];
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }
                    if (words[0] == "card" && words.Length > 1)
                    {
                        COMConcertLibrary.CardHolder = (COMConcertLibrary.CardHolderAction)Enum.Parse(typeof(COMConcertLibrary.CardHolderAction), words[1], true);
                        continue;
                    }
                    Console.WriteLine("> " + line);
                    var context = words[0] == "cancel" ? lastPayment : new PaymentDataContext();
                    // Sums use the invariant culture, so 12.34 is read with a point; a missing sum
                    // is 0, as for cancel.
                    var sum = words.Length > 1 ? decimal.Parse(words[1], CultureInfo.InvariantCulture) : 0m;
                    try
                    {
                        switch (words[0])
                        {
                            case "pay":
                                processor.Pay(sum, order.Id, Guid.Empty, Guid.NewGuid(), null, null, printer, viewManager, context, progressBar);
                                // When Pay throws, this is skipped and an earlier payment stays
                                // the one that cancel reverses.
                                lastPayment = context;
                                break;
                            case "return":
                                processor.ReturnPayment(sum, order.Id, Guid.Empty, Guid.NewGuid(), null, null, printer, viewManager, context, progressBar);
                                break;
                            case "cancel":
                                processor.EmergencyCancelPayment(sum, order.Id, Guid.Empty, Guid.NewGuid(), null, null, printer, viewManager, context, progressBar);
                                break;
                            default:
                                Console.WriteLine("unknown command; use pay SUM, return SUM, cancel or card approve|signature|decline|cancel");
                                // continue skips the result line below; the catch takes only
                                // PaymentActionFailedException, so any other exception ends the
                                // program.
                                continue;
                        }
                        Console.WriteLine("done; rollback data: {0}; custom data: {1}", context.RollbackData, JsonConvert.SerializeObject(context.CustomData));
                    }
                    catch (PaymentActionFailedException e)
                    {
                        Console.WriteLine("failed: " + e.Message);
                    }
                }
            }
        }
    }
}
