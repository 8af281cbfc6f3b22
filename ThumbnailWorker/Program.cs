/*
 * Hosts a WCF service on localhost over net.tcp and keeps it open until something signals the
 * static Exited event. The port comes from Utils.Port and the path suffix from the first argument.
 * The main thread then closes the host.
 */
using System;
using System.Threading;
using System.ServiceModel;
using ThumbnailServiceCommon;
using ThumbnailServiceCommon.ThumbnailWorker;
using MAPILab.ExchangeUtils.MailPrintingLib;

namespace ThumbnailWorker
{
    class Program
    {
        /// <summary>
        /// Auto-reset, so one Set from the service's Exit operation releases the single WaitOne in
        /// Main.
        /// </summary>
        internal static AutoResetEvent Exited = new AutoResetEvent(false);

        static void Main(string[] args)
        {
            // args[0] is the address path suffix; without it there is no address to listen on.
            if (args.Length == 0)
            {
                Console.WriteLine("Invalid arguments count.");
                Environment.Exit(1);
            }

            var baseAddress = new Uri(string.Format("net.tcp://localhost:{0}/{1}", Utils.Port, args[0]));
            using (var host = new ServiceHost(typeof(ThumbnailWorkerServer), baseAddress))
            {
                NetTcpBinding binding = new NetTcpBinding("netPipeBinding");
                host.AddServiceEndpoint(typeof(IThumbnailWorkerContract), binding, Utils.AddressName);

                host.Open();

                // Blocks the main thread while the host serves requests on WCF worker threads.
                Exited.WaitOne();

                host.Close();
            }
        }
    }
}
