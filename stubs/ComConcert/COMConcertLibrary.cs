// Stand-in for the ComConcert terminal library and the Ingenico card terminal behind it (a device
// that can't be had here). It keeps the terminal's journal in memory and answers each exchange
// from what it is sent; what the card holder does next is set through CardHolder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace com.ingenico.cli.comconcert
{
    public static class COMConcertLibrary
    {
        public enum ConcertErrMsg
        {
            CONCERT_ERR_NONE,
            CONCERT_ERR_CANNOT_OPEN_PORT,
            CONCERT_ERR_WRONG_PARAM,
            CONCERT_ERR_PORT_NOT_OPEN,
            CONCERT_ERR_CORRUPTED_DATA,
            CONCERT_ERR_SEND_FAILURE,
            CONCERT_ERR_SEND_ABORTED,
            CONCERT_ERR_RECEIVE_FAILURE,
            CONCERT_ERR_TIMEOUT
        }

        public enum ConcertTxnStatus
        {
            TRANSACTION_STATUS_COMPLETE,
            TRANSACTION_STATUS_FAILED,
            TRANSACTION_STATUS_USER_CANCELLED,
            TRANSACTION_STATUS_REQUEST_RECEIVED
        }

        /// <summary>
        /// What the card holder does at the terminal in a purchase or refund.
        /// </summary>
        public enum CardHolderAction
        {
            Approve,
            Signature,
            Decline,
            Cancel
        }

        /// <summary>
        /// What the card holder does in the next purchase or refund; back to Approve after it.
        /// </summary>
        public static CardHolderAction CardHolder = CardHolderAction.Approve;

        public sealed class SerialPortSend
        {
            public readonly int eposNumber;
            public readonly int amount;
            public readonly byte paymentType;
            public readonly int currency;
            public readonly string privateData;

            public SerialPortSend(int eposNumber, int amount, bool needResponse, byte paymentMode, byte paymentType, int currency, string privateData, bool immediateAnswer, bool forceOnline)
            {
                this.eposNumber = eposNumber;
                this.amount = amount;
                this.paymentType = paymentType;
                this.currency = currency;
                this.privateData = privateData;
            }
        }

        public sealed class SerialPortReceive
        {
            public string nonConcertData;
            internal int amount;
            internal int currency;
            internal ConcertTxnStatus status;

            public int getAmount()
            {
                return amount;
            }

            public int getCurrency()
            {
                return currency;
            }

            public ConcertTxnStatus getTransactionStatus()
            {
                return status;
            }
        }

        private sealed class Transaction
        {
            public string Number;
            public bool Refund;
            public int Amount;
            public int Currency;
            public string AuthCode;
            public bool Signed;
            public bool Reversed;
        }

        private const byte Purchase = 48;
        private const byte Refund = 49;
        // The card that the card holder presents: the slip shows its first six and last four digits.
        private const string CardNumber = "4761739001010119";
        private static readonly uint[] lineSpeeds = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        private static readonly List<Transaction> journal = new List<Transaction>();
        private static readonly Random authCodes = new Random();
        private static Transaction last;
        private static bool portOpen;
        private static string logPath;
        private static bool logOn;
        private static string broadcastPort;

        public static void LoadLibrary(string name)
        {
            // The stand-in is the library itself: there is nothing to load.
        }

        public static ConcertErrMsg ConcertStart_(uint port, uint speed, uint dataBits, uint parity, uint stopBits, uint handshake)
        {
            // A port that a start holds open until its stop can't be opened again.
            if (port < 1 || port > 255 || portOpen)
            {
                return ConcertErrMsg.CONCERT_ERR_CANNOT_OPEN_PORT;
            }
            if (!lineSpeeds.Contains(speed))
            {
                return ConcertErrMsg.CONCERT_ERR_WRONG_PARAM;
            }
            portOpen = true;
            return ConcertErrMsg.CONCERT_ERR_NONE;
        }

        public static ConcertErrMsg ConcertStop_()
        {
            if (!portOpen)
            {
                return ConcertErrMsg.CONCERT_ERR_PORT_NOT_OPEN;
            }
            portOpen = false;
            return ConcertErrMsg.CONCERT_ERR_NONE;
        }

        public static void ConcertLog_SetPath_(string path)
        {
            logPath = path;
        }

        public static void ConcertLog_(int level)
        {
            logOn = level != 0;
        }

        /// <summary>
        /// Mode 1 sends the terminal's display messages as text lines over TCP to 127.0.0.1 at port.
        /// </summary>
        public static void ConcertBroadCastMode_(int mode, string port)
        {
            broadcastPort = mode == 1 ? port : null;
        }

        public static ConcertErrMsg ConcertTransaction_(ref SerialPortSend send, ref SerialPortReceive receive, uint timeout)
        {
            if (!portOpen)
            {
                return ConcertErrMsg.CONCERT_ERR_PORT_NOT_OPEN;
            }
            string data = send.privateData ?? "";
            if (data == "TICKET")
            {
                receive.nonConcertData = last == null ? "" : Slip(last);
                receive.amount = last?.Amount ?? 0;
                receive.currency = last?.Currency ?? 0;
                receive.status = ConcertTxnStatus.TRANSACTION_STATUS_COMPLETE;
            }
            else if (data.StartsWith("REV"))
            {
                var transaction = journal.FirstOrDefault(t => t.Number == data.Substring(3) && !t.Reversed);
                Display("REVERSAL", transaction == null ? "REFUSED" : "APPROVED");
                if (transaction != null)
                {
                    transaction.Reversed = true;
                    last = transaction;
                }
                receive.nonConcertData = transaction == null ? "REV_REFUSED" : "REV_DONE";
                receive.amount = transaction?.Amount ?? 0;
                receive.currency = transaction?.Currency ?? 0;
                receive.status = transaction == null ? ConcertTxnStatus.TRANSACTION_STATUS_FAILED : ConcertTxnStatus.TRANSACTION_STATUS_COMPLETE;
            }
            else if (send.paymentType == Purchase || send.paymentType == Refund)
            {
                var action = CardHolder;
                CardHolder = CardHolderAction.Approve;
                receive.nonConcertData = "";
                receive.amount = send.amount;
                receive.currency = send.currency;
                switch (action)
                {
                    case CardHolderAction.Decline:
                        Display("PRESENT CARD", "DECLINED");
                        receive.status = ConcertTxnStatus.TRANSACTION_STATUS_FAILED;
                        break;
                    case CardHolderAction.Cancel:
                        Display("PRESENT CARD", "CANCELLED");
                        receive.status = ConcertTxnStatus.TRANSACTION_STATUS_USER_CANCELLED;
                        break;
                    default:
                        Display("PRESENT CARD", "APPROVED");
                        last = new Transaction
                        {
                            Number = (journal.Count + 1).ToString("D6"),
                            Refund = send.paymentType == Refund,
                            Amount = send.amount,
                            Currency = send.currency,
                            AuthCode = authCodes.Next(1000000).ToString("D6"),
                            Signed = action == CardHolderAction.Signature
                        };
                        journal.Add(last);
                        receive.status = ConcertTxnStatus.TRANSACTION_STATUS_COMPLETE;
                        break;
                }
            }
            else
            {
                return ConcertErrMsg.CONCERT_ERR_WRONG_PARAM;
            }
            WriteLog(string.Format("{0:s} EPOS {1} TYPE {2} AMOUNT {3} CURRENCY {4} DATA {5}: {6}",
                DateTime.Now, send.eposNumber, send.paymentType, send.amount, send.currency, data, receive.status));
            return ConcertErrMsg.CONCERT_ERR_NONE;
        }

        /// <summary>
        /// The slip of a transaction: a MERCHANT and a CUSTOMER copy of the same lines.
        /// </summary>
        private static string Slip(Transaction transaction)
        {
            Func<string, XElement> copy = stype => new XElement("RECEIPT", new XAttribute("STYPE", stype),
                Line("0", "HEADER", 24, stype + " COPY"),
                Line("1", "TRANSACTION TYPE", 24, transaction.Refund ? "REFUND" : "SALE"),
                Line("2", "AMOUNT", 24, (transaction.Amount / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + transaction.Currency),
                Line("3", "PAN", 16, CardNumber.Substring(0, 6) + "*" + CardNumber.Substring(CardNumber.Length - 4)),
                Line("4", "TRANSACTION NUMBER", 24, "TXN " + transaction.Number),
                Line("5", "MESSAGE", 24, "AUTH CODE:" + transaction.AuthCode),
                Line("16", "CVM RESULT", 24, transaction.Signed ? "SIGNATURE VERIFIED" : "PIN VERIFIED"));
            return new XElement("CREDIT_CARD_RECEIPT", copy("MERCHANT"), copy("CUSTOMER")).ToString();
        }

        private static XElement Line(string id, string name, int length, string text)
        {
            return new XElement("LF", new XAttribute("ID", id), new XAttribute("ID_NAME", name), new XAttribute("LEN", length), text);
        }

        private static void WriteLog(string line)
        {
            if (logOn && !string.IsNullOrEmpty(logPath))
            {
                Directory.CreateDirectory(logPath);
                File.AppendAllText(Path.Combine(logPath, "ComConcert.log"), line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Sends the display messages to the broadcast port and waits until the listener closes
        /// the connection; where nothing listens they are dropped.
        /// </summary>
        private static void Display(params string[] messages)
        {
            if (broadcastPort == null)
            {
                return;
            }
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, int.Parse(broadcastPort));
                    var stream = client.GetStream();
                    var bytes = Encoding.ASCII.GetBytes(string.Join("\n", messages) + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                    client.Client.Shutdown(SocketShutdown.Send);
                    while (stream.Read(bytes, 0, bytes.Length) > 0)
                    {
                    }
                }
            }
            catch (SocketException)
            {
                // Nothing listens: the messages are dropped.
            }
        }
    }
}
