/*
 * Chooses between a manual test window and the bridge service at startup. Passing "test" as the
 * first argument opens the test form and skips everything else. Otherwise it prepares the token
 * bridge, waits seven seconds, then sets a wired or wireless mode from whether a connection was
 * found. Last, it starts the local HTTP server on a fixed loopback prefix.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows.Forms;
using IntegrationHub;
using Renrelix.OKC.Bridge.Server;
using Renrelix.OKC.Bridge.Services;

namespace Renrelix.OKC.Bridge
{
    class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment, so the test window can run on this
        /// thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Console.Title = "Renrelix OKC Bridge";

            // Only an exact, case-sensitive "test" matches, and Application.Run blocks until the
            // form closes.
            if (args.Length > 0 && args[0] == "test")
            {
                Application.Run(new Test());
                return;
            }

            TokenBridgeService.BildirimSisteminiHazirla();
            TokenBridgeService.EnsureInitialized(null);

            // Kablolu cihazın tüm portlarını arayıp buluncaya kadar bekliyoruz.
            Thread.Sleep(7000);
            // The mode is set once, from the state after the wait, so a device attached later does
            // not change it here.
            if (TokenBridgeService.IsConnected)
            {
                OkcBridgeSettings.ConnectionMode = Models.OkcConnectionMode.Wired;
                Console.WriteLine("Kablolu cihaz algılandı. Mod: WIRED");
            }
            else
            {
                OkcBridgeSettings.ConnectionMode = Models.OkcConnectionMode.Wireless;
                Console.WriteLine("Kablolu cihaz algılanmadı. Mod: WIRELESS");
            }

            Console.WriteLine("Bağlantı modu: " + OkcBridgeSettings.ConnectionMode);

            string prefix = "http://127.0.0.1:5055/";

            OkcHttpServer server = new OkcHttpServer(prefix);
            server.Start();

            Console.WriteLine("Bridge başlatıldı : " + prefix);

        }
    }
}
