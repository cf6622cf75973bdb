/*
 * Incoming sale request. It names the register and the payment reference, and carries the decimal
 * total and per-payment-kind amounts, the item lines and optional customer and bridge settings.
 * WiredTokenSender maps it to a Basket and falls back to odemeRefNo as the reported basket id when
 * sending throws. Bridge.Sale in the tests writes this JSON with odemeRefNo, toplam, urunler and
 * bridgeSettings.
 */
using System.Collections.Generic;

namespace Renrelix.OKC.Bridge.Models
{
    internal class SaleRequest
    {
        public string kasa { get; set; }
        public string odemeRefNo { get; set; }
        public string odemeTuru { get; set; }
        public string not { get; set; }
        /// <summary>
        /// Amounts here are decimal, while Basket and PaymentItem hold integers.
        /// </summary>
        public decimal toplam { get; set; }
        public decimal nakitTutar { get; set; }
        public decimal kartTutar { get; set; }
        public decimal yemekKartiTutar { get; set; }
        public decimal veresiyeTutar { get; set; }
        public decimal bahsisTutari { get; set; }
        public decimal taxFreeAmount { get; set; }
        public bool odemeTipiSecilmedi { get; set; }
        public bool faturalimi { get; set; }
        public bool avansTahsilat { get; set; }
        public int operatorId { get; set; }
        public List<SaleItem> urunler { get; set; }
        public CustomerInfo customerInfo { get; set; }
        /// <summary>
        /// Optional: Bridge.Sale leaves the key out when it is given no settings.
        /// </summary>
        public BridgeSettings bridgeSettings { get; set; }
    }

    internal class CustomerInfo
    {
        public string name { get; set; }
        public string taxID { get; set; }
        public string taxScheme { get; set; }
        public string cityName { get; set; }
        public string citySubdivisonName { get; set; }
        public string street { get; set; }
        public string buildingNumber { get; set; }
        public string telephone { get; set; }
        public string email { get; set; }
        public string country { get; set; }
    }

    internal class CariTahsilatRequest
    {
        public BridgeSettings bridgeSettings { get; set; }
    }
}
