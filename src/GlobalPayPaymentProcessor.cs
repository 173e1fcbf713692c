using System;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.Extensions;
using Resto.Front.Api.V5.UI;
using Newtonsoft.Json;

using com.ingenico.cli.comconcert;
using static com.ingenico.cli.comconcert.COMConcertLibrary;
using Resto.Front.Api.GlobalPayPlugin.Properties;

namespace Resto.Front.Api.GlobalPayPlugin
{
    /// <summary>
    /// Derives from MarshalByRefObject so it can be called through a remoting proxy. It keeps no
    /// instance fields, so each call reads its terminal settings from Settings.Default again and
    /// works only on its own arguments.
    /// </summary>
    public sealed class GlobalPayPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so a proxy to it is not
        /// disconnected by lease expiry while its app domain lives.
        /// </summary>
        public sealed override Object InitializeLifetimeService()
        {
            return null;
        }

        #region IExternalPaymentProcessor Members

        /// <summary>
        /// Key and name hold the same text, and both properties return these constants unchanged.
        /// </summary>
        private const string paymentSystemKey = "GlobalPay";
        private const string paymentSystemName = "GlobalPay";

        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        /// <summary>
        /// Наш огромный метод - Оплата картой
        /// </summary>
        /// <param name="sum">сумма</param>
        /// <param name="orderid">id заказа</param>
        /// <param name="paymentTypeId">форма оплаты</param>
        /// <param name="transactionId">транзакция</param>
        /// <param name="printer">принтер</param>
        /// <param name="pb">прогресс бар</param>
        public void Pay(decimal sum, Guid? orderid, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar pb)
        {
            // orderid.Value throws InvalidOperationException when no order id is passed, so Pay
            // needs an id. The null-conditional reads below still cover a lookup that yields no
            // order.
            IOrder foundOrder = PluginContext.Operations.GetOrderById(orderid.Value);
            var order = foundOrder?.Number ?? 1; // номер заказа
            // The sum is sent to the terminal in minor units. Decimal.ToInt32 truncates toward
            // zero, so 12.345 becomes 1234.5 and then 1234. A result outside the int range throws
            // OverflowException.
            int amount = Decimal.ToInt32(sum * 100); // в центах
            // The currency code is read from settings on every call and passed unchanged into the
            // terminal request.
            int currency_code = Settings.Default.Currency; // код валюты
            var date = foundOrder?.OpenTime ?? DateTime.Now; // время открытия ордера
            // Only the first table of the order is used. With no order or no table, the text "1"
            // goes to the {table} placeholder of the error slip template, which is the only place
            // table is read.
            var table = foundOrder?.Tables.FirstOrDefault()?.Number.ToString() ?? "1"; // номер стола
            bool signatureVerifiedSuccesfully;
            // With refund set to false, PayOrRefund performs the sale. Any exception it throws
            // leaves Pay unchanged, so the code below runs only after a completed transaction
            // whose slip was printed.
            string txn = PayOrRefund(order, amount, currency_code, printer, date, table, pb, false, out signatureVerifiedSuccesfully, context);
            PluginContext.Log.InfoFormat("TXN:{0}", txn);
            // The transaction number is stored before the signature question. This lets
            // EmergencyCancelPayment read it with GetRollbackData and reverse this same
            // transaction later.
            context.SetRollbackData(txn);

            // The flag is true only if some slip line had ID 16 and the text SIGNATURE VERIFIED.
            // Otherwise no question is asked and the payment stands.
            if (signatureVerifiedSuccesfully)
            {
                // здесь может вывести новое окно
                bool signed = viewManager.ShowYesNoPopup("Signed?", "Signed");
                // A No answer starts the reversal loop. Each pass calls Reversal with the stored
                // transaction number, and a success ends Pay with PaymentActionFailedException. If
                // Reversal fails, the cashier is asked whether to retry; answering No leaves the
                // loop, and Pay returns normally.
                if (!signed)
                {
                    do
                    {
                        if (Reversal(txn, order, printer, pb, Settings.Default.Currency))
                        {
                            throw new PaymentActionFailedException("Purchase cancelled. Reversal done");
                        }
                        // произошел сбой отмены
                    } while (viewManager.ShowYesNoPopup("Reversal error", "Press Yes to continue trying"));
                }
            }
        }
        #endregion
        /// <summary>
        /// Asks the terminal to reverse transaction txn, then fetches and prints the reversal slip.
        /// It returns true only when both exchanges end with CONCERT_ERR_NONE and the first reply
        /// contains REV_DONE. Every exception is logged and turned into false, so callers decide
        /// whether to retry or throw. The order argument is not read in this method.
        /// </summary>
        private bool Reversal(string txn, int order, IReceiptPrinter printer, IProgressBar pb, int currency)
        {
            try
            {
                // The wait for a reversal is a fixed number. PayOrRefund instead passes the whole
                // seconds of the Timeout setting for the same ConcertTransaction_ argument.
                uint timeout = 240000;
                COMConcertLibrary.LoadLibrary("ComConcert.dll");
                // Opens the configured port with the same fixed line settings as PayOrRefund. Any
                // result other than CONCERT_ERR_NONE is thrown below, and the catch then returns
                // false.
                ConcertErrMsg errMSG = COMConcertLibrary.ConcertStart_((uint)Settings.Default.ComPort, 9600, 7, 2, 0, 1);

                switch (errMSG)
                {
                    case ConcertErrMsg.CONCERT_ERR_NONE:
                        PluginContext.Log.Info("Open COM OK");
                        break;
                    case ConcertErrMsg.CONCERT_ERR_CANNOT_OPEN_PORT:
                        PluginContext.Log.Info(Resources.CannotOpenPort);
                        throw new PaymentActionFailedException(Resources.CannotOpenPort);
                    case ConcertErrMsg.CONCERT_ERR_WRONG_PARAM:
                        PluginContext.Log.Info(Resources.WrongParameter);
                        throw new PaymentActionFailedException(Resources.WrongParameter);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }

                // The EPOS number is read from settings here. The currency arrives as an argument,
                // and both callers pass Settings.Default.Currency.
                int eposnumber = Settings.Default.EposNumber;
                bool needresponse = true;
                byte paymentMode = 0; // if all SourceOfData bytes are  0 - > normal mode
                PluginContext.Log.Info("Reversal");
                // This is the same type code that PayOrRefund sends for a refund.
                byte paymentType = 49;
                bool immediate_answer = false;
                bool force_online = false;
                PluginContext.Log.InfoFormat("REV{0}", txn);
                // The reversal request carries amount 0. The field PayOrRefund fills with its
                // invoice text instead gets REV followed by the transaction number, so txn 000123
                // is sent as REV000123.
                COMConcertLibrary.SerialPortSend dataSend = new COMConcertLibrary.SerialPortSend
                (eposnumber, 0, needresponse, paymentMode, paymentType, currency, "REV"+txn, immediate_answer, force_online);

                
                // Terminal library logging is switched on and pointed at the LogPath setting
                // before the first exchange, in the same order as PayOrRefund.
                COMConcertLibrary.ConcertLog_SetPath_(Settings.Default.LogPath);
                COMConcertLibrary.ConcertLog_(1);
                
                //TCP
                string localPort = Settings.Default.LocalPort;
                COMConcertLibrary.ConcertBroadCastMode_(1, localPort);
                
                // The progress bar is registered with TerminalPlugin only around the exchanges.
                // The finally block unregisters it on every exit path, including the false return
                // from the catch.
                TerminalPlugin.SetProgressBar(pb);
                COMConcertLibrary.SerialPortReceive dataReceive = new COMConcertLibrary.SerialPortReceive();
                // dataReceive is passed by ref and filled by the library. The switch below turns
                // every code other than CONCERT_ERR_NONE into a PaymentActionFailedException with
                // a resource message.
                errMSG = COMConcertLibrary.ConcertTransaction_(ref dataSend, ref dataReceive, timeout);

                switch (errMSG)
                {
                    case ConcertErrMsg.CONCERT_ERR_NONE:
                        PluginContext.Log.Info(Resources.None);
                        break;
                    case ConcertErrMsg.CONCERT_ERR_PORT_NOT_OPEN:
                        PluginContext.Log.Info(Resources.PortNotOpen);
                        throw new PaymentActionFailedException(Resources.PortNotOpen);
                    case ConcertErrMsg.CONCERT_ERR_CORRUPTED_DATA:
                        PluginContext.Log.Info(Resources.CorruptedData);
                        throw new PaymentActionFailedException(Resources.CorruptedData);
                    case ConcertErrMsg.CONCERT_ERR_SEND_FAILURE:
                        PluginContext.Log.Info(Resources.SendFailed);
                        throw new PaymentActionFailedException(Resources.SendFailed);
                    case ConcertErrMsg.CONCERT_ERR_SEND_ABORTED:
                        PluginContext.Log.Info(Resources.SendAborted);
                        throw new PaymentActionFailedException(Resources.SendAborted);
                    case ConcertErrMsg.CONCERT_ERR_RECEIVE_FAILURE:
                        PluginContext.Log.Info(Resources.ReceiveFailed);
                        throw new PaymentActionFailedException(Resources.ReceiveFailed);
                    case ConcertErrMsg.CONCERT_ERR_TIMEOUT:
                        PluginContext.Log.Info(Resources.TimeoutError);
                        throw new PaymentActionFailedException(Resources.TimeoutError);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }
                PluginContext.Log.InfoFormat("Non concert data:{0}", dataReceive.nonConcertData);
                // A transport success is not enough: the reply text must contain REV_DONE.
                // Otherwise the thrown exception is caught, and the method returns false without
                // requesting a slip.
                if (!dataReceive.nonConcertData.Contains("REV_DONE"))
                {
                    throw new PaymentActionFailedException("Reversal failed");
                }
                // The second exchange asks the terminal for the reversal slip. It reuses
                // dataReceive, so the slip XML replaces the REV_DONE reply.
                dataSend = new COMConcertLibrary.SerialPortSend
                (eposnumber, 0, needresponse, paymentMode,paymentType, currency, "TICKET", immediate_answer, force_online);
                
                errMSG = COMConcertLibrary.ConcertTransaction_(ref dataSend, ref dataReceive, timeout);

                // The slip is printed before the result code is checked, so PrintReciept gets
                // whatever dataReceive holds after this call. Its signature result is ignored
                // here, and an unparsable reply only logs an error inside it.
                PrintReciept(printer, dataReceive);

                // A failing slip exchange still makes Reversal return false, even though the first
                // reply already contained REV_DONE.
                switch (errMSG)
                {
                    case ConcertErrMsg.CONCERT_ERR_NONE:
                        PluginContext.Log.Info(Resources.None);
                        break;
                    case ConcertErrMsg.CONCERT_ERR_PORT_NOT_OPEN:
                        PluginContext.Log.Info(Resources.PortNotOpen);
                        throw new PaymentActionFailedException(Resources.PortNotOpen);
                    case ConcertErrMsg.CONCERT_ERR_CORRUPTED_DATA:
                        PluginContext.Log.Info(Resources.CorruptedData);
                        throw new PaymentActionFailedException(Resources.CorruptedData);
                    case ConcertErrMsg.CONCERT_ERR_SEND_FAILURE:
                        PluginContext.Log.Info(Resources.SendFailed);
                        throw new PaymentActionFailedException(Resources.SendFailed);
                    case ConcertErrMsg.CONCERT_ERR_SEND_ABORTED:
                        PluginContext.Log.Info(Resources.SendAborted);
                        throw new PaymentActionFailedException(Resources.SendAborted);
                    case ConcertErrMsg.CONCERT_ERR_RECEIVE_FAILURE:
                        PluginContext.Log.Info(Resources.ReceiveFailed);
                        throw new PaymentActionFailedException(Resources.ReceiveFailed);
                    case ConcertErrMsg.CONCERT_ERR_TIMEOUT:
                        PluginContext.Log.Info(Resources.TimeoutError);
                        throw new PaymentActionFailedException(Resources.TimeoutError);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }


                // The port is closed here on the success path. Every throw above goes straight to
                // the catch, which closes it too.
                ConcertErrMsg stopErrMSG = COMConcertLibrary.ConcertStop_();
                // A stop failure on the success path is only logged, and the method still returns
                // true.
                if (stopErrMSG == ConcertErrMsg.CONCERT_ERR_NONE)
                    PluginContext.Log.Info("Close COM OK");
                else
                    PluginContext.Log.Info("UNKNOWN ERROR");

            }
            catch (Exception err)
            {
                // Only the exception message is logged here, not the full text with stack trace
                // that PayOrRefund logs.
                PluginContext.Log.Error(err.Message);
                // Every failure stops the port too, so a retry or the next payment can open it.
                COMConcertLibrary.ConcertStop_();
                return false;
            }
            finally
            {
                TerminalPlugin.UnsetProgressBar();
            }
            return true;
        }

        /// <summary>
        /// Turns the reversal slip XML in nonConcertData into printed slips, one per RECEIPT that
        /// has LF lines, and returns whether any line reported SIGNATURE VERIFIED. Unlike
        /// PrintCheque, it rewrites the transaction type to VOID and the CVM result to SIGNATURE
        /// INVALID. It catches every exception itself and returns false.
        /// </summary>
        private static bool PrintReciept(IReceiptPrinter printer, COMConcertLibrary.SerialPortReceive dataReceive)
        {
            try
            {
                string recieptXML = dataReceive.nonConcertData;
                // A null or empty reply prints nothing and returns false.
                if (recieptXML != null && recieptXML != String.Empty)
                {
                    PluginContext.Log.Info("Receipt: " + recieptXML);

                    XmlSerializer serializer = new XmlSerializer(typeof(CREDIT_CARD_RECEIPT));
                    CREDIT_CARD_RECEIPT xml;
                    try
                    {
                        // A reply that does not deserialize as CREDIT_CARD_RECEIPT is logged here
                        // and rethrown. The outer catch then logs it again with its stack trace
                        // and returns false.
                        xml = (CREDIT_CARD_RECEIPT)serializer.Deserialize(new StringReader(recieptXML));
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.Message);
                        throw;
                    }
                    PluginContext.Log.Info("Parsing succesful");

                    bool SignVerOk = false;
                    // Each RECEIPT gets its own slip. SignVerOk is never reset, so one verified
                    // line in any receipt makes the whole result true.
                    foreach (var receipt in xml.RECEIPT)
                    {
                        var receiptSlip = new ReceiptSlip();
                        receiptSlip.Doc = new XElement("doc");
                        PluginContext.Log.Info("We have Slip for " + receipt.STYPE);
                        // Receipts without LF lines are skipped and produce no printout.
                        if (receipt.LF != null)
                        {
                            foreach (var lf in receipt.LF)
                            {
                                // Lines with null text are left off the slip.
                                if (lf.Text != null)
                                {
                                    // поиск строки верификации подписи
                                    if (lf.ID.Trim() == "16" && lf.Text.ToUpper() == "SIGNATURE VERIFIED")
                                    {
                                        SignVerOk = true;
                                    }
                                    // A masked value that has stars and no spaces is widened to
                                    // the LEN field by inserting extra stars at the first star.
                                    // With text 1234**5678 and LEN 16, diff is 6 and the result is
                                    // 1234********5678. A LEN shorter than the text gives a
                                    // negative diff, so PadRight throws and printing ends with
                                    // false.
                                    if (lf.Text.Contains("*") && !lf.Text.Contains(" "))
                                    {
                                        int cnt = lf.Text.IndexOf("*");
                                        int diff = int.Parse(lf.LEN) - lf.Text.Length;
                                        lf.Text = lf.Text.Insert(cnt,"".PadRight(diff, '*'));
                                    }
                                    // These two overrides make the reversal slip read as a void
                                    // with an invalid signature. The terminal's own text for these
                                    // lines is replaced before printing.
                                    if(lf.ID_NAME=="TRANSACTION TYPE")
                                    {
                                        lf.Text = "VOID";
                                    }
                                    if (lf.ID_NAME == "CVM RESULT")
                                    {
                                        lf.Text = "SIGNATURE INVALID";
                                    }
                                    PluginContext.Log.Info("Adding line " + lf.ID_NAME+"-"+lf.Text);
                                    // Each line becomes a pair, with the first space-separated
                                    // word on the left and the rest, joined with single spaces, on
                                    // the right. AMOUNT 12.34 EUR gives left AMOUNT and right
                                    // 12.34 EUR, and a one-word line gets an empty right side.
                                    // Only this slip sets fit to right.
                                    receiptSlip.Doc.Add(new XElement("pair", new XAttribute("left", lf.Text.Split(' ')[0]), new XAttribute("right", lf.Text.Split(' ').Length>1?lf.Text.Split(' ').Skip(1).Aggregate((a,b)=> a+= " "+b):""), new XAttribute("fit", "right")));
                                }
                            }
                            // Each receipt is printed once, after all its lines are added; the
                            // PrintTwice setting is not read here.
                            printer.Print(receiptSlip);
                        }
                    }
                    return SignVerOk;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return false;
        }

        #region IExternalPaymentProcessor Members

        /// <summary>
        /// Метод, проводящий аварийное отменение заказа
        /// </summary>
        /// <param name="sum">сумма</param>
        /// <param name="orderId">id заказа</param>
        /// <param name="paymentTypeId">форма оплаты</param>
        /// <param name="transactionId">транзакция</param>
        /// <param name="pos">точка продажи</param>
        /// <param name="cashier">кассир</param>
        /// <param name="printer">принтер</param>
        /// <param name="viewManager">вью менеджер</param>
        /// <param name="context">контекст события</param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar pb)
        {
            // In this class only Pay calls SetRollbackData, so the value read here is a
            // transaction number that Pay stored.
            string txn = context.GetRollbackData();
            // orderId.Value needs a non-null id. The order number is passed on, but Reversal does
            // not use it. A false result becomes PaymentActionFailedException, and a true result
            // returns with nothing more to do.
            if (Reversal(txn, PluginContext.Operations.GetOrderById(orderId.Value).Number, printer, pb, Settings.Default.Currency))
            {
                // все ок
            }
            else
            {
                throw new PaymentActionFailedException("Reverse failed");
            }
        }

        /// <summary>
        /// Возврат оплаты картой
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pos"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar pb)
        {
            // Unlike Pay, a null order id is replaced by Guid.Empty instead of throwing. The
            // lookup result is read through null-conditional operators with the same fallbacks of
            // number 1, the current time and table 1.
            var foundOrder = PluginContext.Operations.TryGetOrderById(orderId ?? default(Guid));
            var order = foundOrder?.Number ?? 1; // номер заказа
            int amount = Decimal.ToInt32(sum * 100); //в центах
            int currency_code = Settings.Default.Currency; // код валюты
            var date = foundOrder?.OpenTime ?? DateTime.Now; // время открытия ордера
            var table = foundOrder?.Tables.FirstOrDefault()?.Number.ToString() ?? "1"; // номер стола
            bool signatureVerifiedSuccesfully;
            // With refund set to true, PayOrRefund sends the refund type code. Unlike Pay, the
            // returned number is not stored as rollback data.
            string txn = PayOrRefund(order, amount, currency_code, printer, date, table, pb, true, out signatureVerifiedSuccesfully, context);
            if (signatureVerifiedSuccesfully)
            {
                // SIGNED
                // здесь может вывести новое окно

                if (viewManager != null)
                {
                    bool signed = viewManager.ShowYesNoPopup("Signed?", "Signed");
                    if (!signed)
                    {
                        // произошел сбой подписи
                        do
                        {
                            // The refund is reversed with the same loop as Pay. A success ends
                            // with PaymentActionFailedException, and a No to the retry question
                            // returns normally.
                            if (Reversal(txn, order, printer, pb, Settings.Default.Currency))
                            {
                                throw new PaymentActionFailedException("Reverse");
                            }
                            // произошел сбой отмены
                        }
                        while (viewManager.ShowYesNoPopup("Reverse error", "Press Yes to continue trying"));
                    }
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// There is nothing to release: the class holds no fields, and each terminal operation
        /// stops its port before it returns or throws.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region Terminal

        /// <summary>
        /// Собственно ТРАНЗАКЦИЯ
        /// </summary>
        /// <param name="order">номер заказа</param>
        /// <param name="amount">сумма</param>
        /// <param name="currency_code">код валюты</param>
        /// <param name="printer">принтер</param>
        /// <param name="date">время</param>
        /// <param name="table">стол</param>
        /// <param name="pb">прогресс бар</param>
        /// <param name="refund">признак возврата</param>
        /// <param name="signature_verification">успешность верификации подписи</param>
        /// <param name="context">параметры транзакции</param>
        /// <returns>string - уникальный номер транзакции</returns>
        public string PayOrRefund(int order, int amount, int currency_code, IReceiptPrinter printer, DateTime date, string table, IProgressBar pb, bool refund, out bool signature_verification, IPaymentDataContext context)
        {
            // Runs one sale or refund: open the port, send the request and require a complete
            // status, then let PrintCheque fetch and print the slip and pick out its fields. The
            // auth code and the last four card characters go into the payment context as custom
            // data, and the transaction number is returned. Any failure is logged with its stack
            // trace, the port is stopped, and the same exception is rethrown to Pay or
            // ReturnPayment.
            try
            {
                // The Timeout setting is converted to whole seconds for the uint argument, and the
                // fraction is cut off, so 90.7 seconds becomes 90.
                uint timeout = (uint) Settings.Default.Timeout.TotalSeconds;
                COMConcertLibrary.LoadLibrary("ComConcert.dll");
                // Results other than CONCERT_ERR_NONE are thrown below. The catch still calls
                // ConcertStop_ for them.
                ConcertErrMsg errMSG = COMConcertLibrary.ConcertStart_((uint)Settings.Default.ComPort, 9600, 7, 2, 0, 1);

                switch (errMSG)
                {
                    case ConcertErrMsg.CONCERT_ERR_NONE:
                        PluginContext.Log.Info("Open COM OK");
                        break;
                    case ConcertErrMsg.CONCERT_ERR_CANNOT_OPEN_PORT:
                        PluginContext.Log.Info(Resources.CannotOpenPort);
                        throw new PaymentActionFailedException(Resources.CannotOpenPort);
                    case ConcertErrMsg.CONCERT_ERR_WRONG_PARAM:
                        PluginContext.Log.Info(Resources.WrongParameter);
                        throw new PaymentActionFailedException(Resources.WrongParameter);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }

                int eposnumber = Settings.Default.EposNumber;
                bool needresponse = true;
                byte paymentMode = 0; // if all result bytes are  0 - > normal mode
                byte paymentType;
                // The refund flag changes only the payment type code, 49 for a refund and 48 for a
                // sale. The amount and every other field are the same.
                if (refund)
                {
                    PluginContext.Log.Info("REFUND");
                    paymentType = 49;
                }
                else
                {
                    PluginContext.Log.Info("PAY");
                    paymentType = 48;
                }

                // The same fixed invoice text is sent with every sale and refund.
                string invoice_number = "123456789";
                bool immediate_answer = false;
                bool force_online = false;

                COMConcertLibrary.SerialPortSend dataSend = new COMConcertLibrary.SerialPortSend
                (eposnumber, amount, needresponse,
                paymentMode, paymentType, currency_code,
                invoice_number, immediate_answer, force_online);
                
                COMConcertLibrary.ConcertLog_SetPath_(Settings.Default.LogPath);
                COMConcertLibrary.ConcertLog_(1);

                //TCP
                string localPort = Settings.Default.LocalPort;
                COMConcertLibrary.ConcertBroadCastMode_(1, localPort);
                
                TerminalPlugin.SetProgressBar(pb);
                COMConcertLibrary.SerialPortReceive dataReceive = new COMConcertLibrary.SerialPortReceive();
                // Only CONCERT_ERR_NONE continues. Each other code is logged and thrown with its
                // resource message, which leads to the catch, the port stop and a rethrow.
                errMSG = COMConcertLibrary.ConcertTransaction_(ref dataSend, ref dataReceive, timeout);

                switch (errMSG)
                {
                    case ConcertErrMsg.CONCERT_ERR_NONE:
                        PluginContext.Log.Info(Resources.None);
                        break;
                    case ConcertErrMsg.CONCERT_ERR_PORT_NOT_OPEN:
                        PluginContext.Log.Info(Resources.PortNotOpen);
                        throw new PaymentActionFailedException(Resources.PortNotOpen);
                    case ConcertErrMsg.CONCERT_ERR_CORRUPTED_DATA:
                        PluginContext.Log.Info(Resources.CorruptedData);
                        throw new PaymentActionFailedException(Resources.CorruptedData);
                    case ConcertErrMsg.CONCERT_ERR_SEND_FAILURE:
                        PluginContext.Log.Info(Resources.SendFailed);
                        throw new PaymentActionFailedException(Resources.SendFailed);
                    case ConcertErrMsg.CONCERT_ERR_SEND_ABORTED:
                        PluginContext.Log.Info(Resources.SendAborted);
                        throw new PaymentActionFailedException(Resources.SendAborted);
                    case ConcertErrMsg.CONCERT_ERR_RECEIVE_FAILURE:
                        PluginContext.Log.Info(Resources.ReceiveFailed);
                        throw new PaymentActionFailedException(Resources.ReceiveFailed);
                    case ConcertErrMsg.CONCERT_ERR_TIMEOUT:
                        PluginContext.Log.Info(Resources.TimeoutError);
                        throw new PaymentActionFailedException(Resources.TimeoutError);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }
                // The amount and currency reported by the terminal are only logged; they are not
                // compared with what was sent.
                PluginContext.Log.Info("AMOUNT "+dataReceive.getAmount());
                PluginContext.Log.Info("CURRENCY "+dataReceive.getCurrency());
                //If there are no errors, process the result data
                ConcertTxnStatus transactionStatus = dataReceive.getTransactionStatus();
                // Only a complete status continues. Failed, user-cancelled and any other status
                // print the ErrorCheque template from settings and then throw, so no slip is
                // requested and the catch below stops the port.
                switch (transactionStatus)
                {
                    case ConcertTxnStatus.TRANSACTION_STATUS_COMPLETE:
                        PluginContext.Log.Info("Transaction Status - succesful");
                        break;
                    case ConcertTxnStatus.TRANSACTION_STATUS_FAILED:

                        { 
                            XElement doc = new XElement("doc");
                            // The ErrorCheque setting is split on CR and LF separately, so a CRLF
                            // line end leaves an empty entry that the Trim check drops. Each kept
                            // line has {order}, {date} and {table} replaced: Order {order} table
                            // {table} with order 15 and table 3 prints Order 15 table 3. The date
                            // uses DateTime.ToString in the current culture.
                            foreach (string line in Settings.Default.ErrorCheque.Split(new char[] { '\r', '\n' }))
                            {
                                if (!string.IsNullOrEmpty(line.Trim()))
                                    doc.Add(new XElement("left", line.Replace("{order}", order.ToString()).Replace("{date}", date.ToString()).Replace("{table}", table)));
                            }
                            printer.Print(new ReceiptSlip() { Doc = doc });
                            throw new PaymentActionFailedException("Transaction failed");   
                        }
                    case ConcertTxnStatus.TRANSACTION_STATUS_USER_CANCELLED:
                        {
                            XElement doc = new XElement("doc");
                            // This is the same template slip as the failed case; only the
                            // exception text differs.
                            foreach (string line in Settings.Default.ErrorCheque.Split(new char[] { '\r', '\n' }))
                            {
                                if (!string.IsNullOrEmpty(line.Trim()))
                                    doc.Add(new XElement("left", line.Replace("{order}", order.ToString()).Replace("{date}", date.ToString()).Replace("{table}", table)));
                            }
                            printer.Print(new ReceiptSlip() { Doc = doc });
                            throw new PaymentActionFailedException("Transaction cancelled");
                        }
                        
                    default:
                        {
                            //resto print fail slip
                            XElement doc = new XElement("doc");
                            // Any other status also prints the template slip and throws, so only
                            // TRANSACTION_STATUS_COMPLETE reaches PrintCheque.
                            foreach(string line in Settings.Default.ErrorCheque.Split(new char[] { '\r', '\n' }))
                            {
                                if (!string.IsNullOrEmpty(line.Trim()))
                                    doc.Add(new XElement("left", line.Replace("{order}", order.ToString()).Replace("{date}", date.ToString()).Replace("{table}", table)));
                            }
                            printer.Print(new ReceiptSlip() { Doc = doc});
                            throw new PaymentActionFailedException("Transaction is not complete - RequestReceived");
                        }
                }
                
                // The slip request reuses dataReceive, so the payment reply is overwritten by the
                // slip XML. signature_verification is assigned only inside PrintCheque, and a
                // throw there leaves the out value to the exception path.
                string txn = PrintCheque(amount, currency_code, printer, eposnumber, needresponse, 
                                        paymentMode, paymentType, immediate_answer, force_online, 
                                        dataReceive, timeout, 
                                        out signature_verification, out string authCode, out string card);

                // The auth code comes from PrintCheque as the second word of the AUTH CODE line,
                // for example CODE:123456, and removing the CODE: prefix leaves 123456. lastFour
                // keeps the last four characters of the card text, so 1234********5678 gives 5678;
                // a text shorter than four is kept whole.
                var authdata = new AuthData { authCode = authCode.Replace("CODE:",""), 
                                              lastFour = (card.Length < 4)?card:card.Substring(card.Length - 4) };
                
                PluginContext.Log.Info(JsonConvert.SerializeObject(authdata));
                // The auth data is logged as JSON and then stored in the payment context with
                // SetCustomData.
                context.SetCustomData(authdata);

                ConcertErrMsg stopErrMSG = COMConcertLibrary.ConcertStop_();
                // A stop failure on the success path is only logged, and the transaction number is
                // still returned.
                if (stopErrMSG == ConcertErrMsg.CONCERT_ERR_NONE)
                    PluginContext.Log.Info("Close COM OK");
                else
                    PluginContext.Log.Info("UNKNOWN ERROR");
                return txn;
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                // Every failure stops the port too, so the next payment can open it.
                COMConcertLibrary.ConcertStop_();
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
            finally
            {
                // This runs after the catch, so the progress bar is unregistered whether the
                // transaction succeeded or threw.
                TerminalPlugin.UnsetProgressBar();
            }
        }

        /// <summary>
        /// Собственно ПЕЧАТНАЯ МАШИНКА
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="currency_code"></param>
        /// <param name="printer"></param>
        /// <param name="eposnumber"></param>
        /// <param name="needresponse"></param>
        /// <param name="paymentMode"></param>
        /// <param name="paymentType"></param>
        /// <param name="immediate_answer"></param>
        /// <param name="force_online"></param>
        /// <param name="dataReceive"></param>
        /// <param name="timeout"></param>
        /// <param name="signature_verification"></param>
        /// <returns>string - уникальный номер транзакции</returns>
        private static string PrintCheque(
            int amount, int currency_code, IReceiptPrinter printer, int eposnumber, bool needresponse,
            byte paymentMode, byte paymentType, bool immediate_answer, bool force_online,
            COMConcertLibrary.SerialPortReceive dataReceive, uint timeout,
            out bool signature_verification, out string auth_code, out string card)
        {
            // Requests the slip for the transaction just completed by sending TICKET with the same
            // fields as the payment request, and reads the answer into dataReceive. The XML is
            // parsed as CREDIT_CARD_RECEIPT, each receipt with LF lines is printed, and the
            // transaction number, auth code, card text and signature flag are taken from the
            // lines. Transport and XML errors are thrown to PayOrRefund, while an error on a
            // single line drops only that line.
            var dataSend = new COMConcertLibrary.SerialPortSend
               (eposnumber, amount, needresponse,
               paymentMode, paymentType, currency_code,
               "TICKET", immediate_answer, force_online);

            // This uses the same error mapping as the payment exchange; a thrown code reaches
            // PayOrRefund's catch, which stops the port.
            ConcertErrMsg errMSG = COMConcertLibrary.ConcertTransaction_(ref dataSend, ref dataReceive, timeout);

            switch (errMSG)
            {
                case ConcertErrMsg.CONCERT_ERR_NONE:
                    PluginContext.Log.Info(Resources.None);
                    break;
                case ConcertErrMsg.CONCERT_ERR_PORT_NOT_OPEN:
                    PluginContext.Log.Info(Resources.PortNotOpen);
                    throw new PaymentActionFailedException(Resources.PortNotOpen);
                case ConcertErrMsg.CONCERT_ERR_CORRUPTED_DATA:
                    PluginContext.Log.Info(Resources.CorruptedData);
                    throw new PaymentActionFailedException(Resources.CorruptedData);
                case ConcertErrMsg.CONCERT_ERR_SEND_FAILURE:
                    PluginContext.Log.Info(Resources.SendFailed);
                    throw new PaymentActionFailedException(Resources.SendFailed);
                case ConcertErrMsg.CONCERT_ERR_SEND_ABORTED:
                    PluginContext.Log.Info(Resources.SendAborted);
                    throw new PaymentActionFailedException(Resources.SendAborted);
                case ConcertErrMsg.CONCERT_ERR_RECEIVE_FAILURE:
                    PluginContext.Log.Info(Resources.ReceiveFailed);
                    throw new PaymentActionFailedException(Resources.ReceiveFailed);
                case ConcertErrMsg.CONCERT_ERR_TIMEOUT:
                    PluginContext.Log.Info(Resources.TimeoutError);
                    throw new PaymentActionFailedException(Resources.TimeoutError);
                default:
                    PluginContext.Log.Info("UNKNOWN ERROR");
                    throw new PaymentActionFailedException("UNKNOWN ERROR");
            }
            // Unlike PrintReciept, a null or empty reply is not checked here. The StringReader or
            // the deserializer throws, and the error is logged and rethrown below.
            string recieptXML = dataReceive.nonConcertData;
            PluginContext.Log.Info("Receipt: " + recieptXML);

            XmlSerializer serializer = new XmlSerializer(typeof(CREDIT_CARD_RECEIPT));
            CREDIT_CARD_RECEIPT xml;
            try
            {
                xml = (CREDIT_CARD_RECEIPT)serializer.Deserialize(new StringReader(recieptXML));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
                throw;
            }

            string txn = "";
            PluginContext.Log.Info("Parsing succesful");
            // The out values are set to false and empty strings only after parsing succeeds, so
            // PayOrRefund never receives a null auth code or card text.
            signature_verification = false;
            auth_code = "";
            card = "";
            // The picked-out values are not reset between receipts, so a later line with the same
            // name overwrites an earlier value.
            foreach (var receipt in xml.RECEIPT)
            {
                var receiptSlip = new ReceiptSlip();
                receiptSlip.Doc = new XElement("doc");

                PluginContext.Log.Info("We have Slip for " + receipt.STYPE);
                if (receipt.LF != null)
                {
                    foreach (var lf in receipt.LF)
                    {
                        // The per-line try means a line that fails is logged and left off the
                        // slip, while the remaining lines are still printed. An example is a
                        // masked value whose LEN is missing or shorter than the text.
                        try
                        {
                            if (lf.Text != null)
                            {
                                PluginContext.Log.Info("Adding line " + lf.ID_NAME + "-" + lf.Text);
                                // поиск строки верификации подписи
                                if (lf.ID.Trim() == "16" && lf.Text.ToUpper() == "SIGNATURE VERIFIED")
                                {
                                    signature_verification = true;
                                }

                                if (lf.Text.Contains("*") && !lf.Text.Contains(" "))
                                {
                                    int cnt = lf.Text.IndexOf("*");
                                    int diff = int.Parse(lf.LEN) - lf.Text.Length;
                                    lf.Text = lf.Text.Insert(cnt, "".PadRight(diff, '*'));
                                }

                                if (lf.ID_NAME == "TRANSACTION NUMBER")
                                {
                                    // The transaction number is the second space-separated word,
                                    // so TXN 000123 gives 000123. A one-word line throws here and
                                    // is skipped. If no such line is read, the empty string is
                                    // returned, and Pay stores it as rollback data.
                                    txn = lf.Text.Split(' ')[1];
                                }
                                // Only a MESSAGE line whose text before the first colon is AUTH
                                // CODE counts. Its second space-separated word is kept, for
                                // example CODE:123456 from AUTH CODE:123456, and PayOrRefund
                                // removes the CODE: prefix.
                                if (lf.ID_NAME == "MESSAGE" && lf.Text.Split(':')[0] == "AUTH CODE")
                                {
                                    auth_code = lf.Text.Split(' ')[1];
                                }
                                if (lf.ID_NAME == "PAN")
                                {
                                    // The PAN text is taken after the star widening above, so the
                                    // card value already has its full masked length.
                                    card = lf.Text;
                                }
                                // This uses the same left and right split as PrintReciept, without
                                // the fit attribute.
                                receiptSlip.Doc.Add(new XElement("pair", new XAttribute("left", lf.Text.Split(' ')[0]), new XAttribute("right", lf.Text.Split(' ').Length > 1 ? lf.Text.Split(' ').Skip(1).Aggregate((a, b) => a += " " + b) : "")));
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error(ex.ToString());
                        }
                    }
                    printer.Print(receiptSlip);

                    // With PrintTwice set, each receipt slip is printed a second time right after
                    // the first.
                    if (Settings.Default.PrintTwice)
                    {
                        printer.Print(receiptSlip);
                    }
                }
            }
            return txn;
        }

        #endregion


        #region IExternalPaymentProcessor Members

        /// <summary>
        /// Возврат без заказа не поддерживается
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>

        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        #endregion


        #region IExternalPaymentProcessor Members

        #region Внедренный компонент

        /// <summary>
        /// Тихая оплата не поддерживается
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="context"></param>
        public void PaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Тихая отмена оплаты не поддерживается
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="context"></param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Возможна ли тихая оплата? Всегда нет.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Returns false for every input without reading the arguments.
            return false;
        }

        #endregion

        #region Устаревшие методы

        /// <summary>
        /// Устаревший вариант тихой оплаты, не поддерживается
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="context"></param>

        public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }
        /// <summary>
        /// Предварительное редактирование оплаты
        /// </summary>
        /// <param name="order">открытый заказ</param>
        /// <param name="paymentItem">тип оплаты</param>
        /// <param name="cashier">сам кассир</param>
        /// <param name="operationService">операционный сервис</param>
        /// <param name="printer">принтер чеков</param>
        /// <param name="viewManager">контроллер окон</param>
        /// <param name="context">контекст обработки (используется для сохранения пользовательских данных, которые будут предоставлены чуть позже вызова данного метода)</param>
        /// <returns>false, если плагин не хочет встраиваться в механизм оплаты ресторана; true, если плагин хочет встраиваться в механизм оплаты</returns>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// This overload, which also takes a progress bar, gives the same false answer and reads
        /// none of its arguments.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            return false;
        }



        /// <summary>
        /// Вызывается после добавления оплаты, не используется.
        /// </summary>
        /// <param name="order">открытый заказ</param>
        /// <param name="paymentItem">форма (?) оплаты</param>
        /// <param name="cashier">кассир</param>
        /// <param name="operations">операционный сервис</param>
        /// <param name="printer">принтер чеков</param>
        /// <param name="viewManager">контроллер окон</param>
        /// <param name="context">контекст обработки (используется для сохранения пользовательских данных, которые будут предоставлены позже после данного метода)</param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar pb) { }

        /// <summary>
        /// Сбор данных перед оплатой, не используется.
        /// </summary>
        /// <param name="orderId">id заказа</param>
        /// <param name="printer">принтер чеков</param>
        /// <param name="viewManager">контроллер окон</param>
        /// <param name="context">контекст обработки</param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar pb) { }

        #endregion

        #endregion
    }
}
