/*
 * Bridge configuration: client credentials, token, base, basket and status URLs, terminal and
 * branch ids. It travels inside SaleRequest.bridgeSettings, and WiredTokenSender passes it to
 * TokenBridgeService.EnsureInitialized.
 */
namespace Renrelix.OKC.Bridge.Models
{
    /// <summary>
    /// Saved as bridge-settings.json beside the executable by BridgeSettingsManager.
    /// </summary>
    internal class BridgeSettings
    {
        public string CompanyName { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TokenUrl { get; set; }
        public string BaseUrl { get; set; }
        public string BasketUrl { get; set; }
        /// <summary>
        /// This default stays when the JSON being read has no StatusUrl key. The tests replace it
        /// with their CloudApi server's status path.
        /// </summary>
        public string StatusUrl { get; set; } = "https://renrelix.example/tokenx_status.php";
        public string TerminalId { get; set; }
        public string BranchId { get; set; }
        public string ApplicationResource { get; set; }
        public string InfoReceiptSerialNo { get; set; }
        public int DocumentType { get; set; }
        public bool CreateInvoice { get; set; }
    }
}
