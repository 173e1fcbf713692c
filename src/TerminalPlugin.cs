using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.UI;
using Resto.Front.Api.GlobalPayPlugin.Properties;

namespace Resto.Front.Api.GlobalPayPlugin
{
    /// <summary>
    /// The plug-in's entry class: registers the GlobalPay payment system and shows the terminal's
    /// broadcast messages on the progress bar of the exchange in progress
    /// </summary>
    public sealed class TerminalPlugin : MarshalByRefObject, IFrontPlugin
    {
        private static volatile IProgressBar progressBar;
        private readonly IDisposable paymentSystem;
        private readonly TcpListener listener;

        public TerminalPlugin()
        {
            paymentSystem = PluginContext.Operations.RegisterPaymentSystem(new GlobalPayPaymentProcessor());
            // In broadcast mode the terminal sends its display messages as text lines to this port.
            listener = new TcpListener(IPAddress.Loopback, int.Parse(Settings.Default.LocalPort));
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Holds the cashier's progress bar for one terminal exchange
        /// </summary>
        /// <param name="pb">the progress bar</param>
        public static void SetProgressBar(IProgressBar pb)
        {
            progressBar = pb;
        }

        public static void UnsetProgressBar()
        {
            progressBar = null;
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    // One connection an exchange: each line goes to the progress bar held now, or
                    // is dropped when none is, and the connection closes once the sender is done.
                    using (var client = listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    {
                        try
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                progressBar?.ChangeMessage(line);
                            }
                        }
                        catch (IOException)
                        {
                            // The sender broke the connection off: the next one is still served.
                        }
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The listener is stopped by Dispose.
            }
        }

        public void Dispose()
        {
            paymentSystem.Dispose();
            listener.Stop();
        }
    }
}
