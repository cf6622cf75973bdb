/*
 * Holds process-wide mutable connection settings as static fields and picks the sale sender from
 * them. OkcSaleSenderFactory.Create reads ConnectionMode at each call, so the mode must be set
 * before senders are created. OkcSendResult is a plain property bag with no behavior.
 */
using Renrelix.OKC.Bridge.Models;

namespace Renrelix.OKC.Bridge.Services
{
    internal static class OkcBridgeSettings
    {
        // PROGRAM ACILDIGI ANDA hangi OKC ile konusulacagi buradan belirlenir.
        public static OkcConnectionMode ConnectionMode = OkcConnectionMode.Wired;

        // Kablolu OKC icin kullanilacak test bilgileri
        public static string AuthUrl = "TEST_AUTH_URL/v1/auth/token";
        public static string ApiBaseUrl = "TEST_URL";
        public static string ClientId = "";
        public static string ClientSecret = "";

        public static string TerminalId = "";
        public static string BranchId = "";
        public static string WebhookUrl = "";
    }

    internal static class OkcSaleSenderFactory
    {
        public static IOkcSaleSender Create()
        {
            // Only Wireless selects the wireless sender; Wired and any other value fall back to
            // the wired sender.
            if (OkcBridgeSettings.ConnectionMode == OkcConnectionMode.Wireless)
                return new WirelessTokenXSender();

            return new WiredTokenSender();
        }
    }

    internal class OkcSendResult
    {
        public bool success { get; set; }
        public bool completed { get; set; }
        public string basketID { get; set; }
        public int status { get; set; }
        public string message { get; set; }
        public string rawJson { get; set; }
    }
}
