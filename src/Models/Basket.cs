/*
 * Shapes the JSON document a sale becomes for the wired register. WiredTokenSender gets a Basket
 * from TokenBasketMapper.ToTokenBasket, serializes it with JsonConvert and passes the text to
 * sendBasket. No property carries an attribute, so each property name as written, in its lower
 * camel case, is also its JSON key, and renaming one changes the wire format.
 */
using System.Collections.Generic;

namespace Renrelix.OKC.Bridge.Models
{
    /// <summary>
    /// The basket sent to the wired register; amounts in kuruş, quantities in thousandths.
    /// </summary>
    internal class Basket
    {
        public string basketID { get; set; }
        public string note { get; set; }
        public bool createInvoice { get; set; }
        public bool isVoid { get; set; }
        public bool isWayBill { get; set; }
        public int documentType { get; set; }
        public int taxFreeAmount { get; set; }
        public CustomerInfo customerInfo { get; set; }
        public InfoReceiptInfo infoReceiptInfo { get; set; }
        /// <summary>
        /// Both lists start empty, so a new Basket serializes them as [] and never as null.
        /// </summary>
        public List<Item> items { get; set; } = new List<Item>();
        public List<PaymentItem> paymentItems { get; set; } = new List<PaymentItem>();
    }

    /// <summary>
    /// Wraps the serial number of an information receipt.
    /// </summary>
    internal class InfoReceiptInfo
    {
        public string serialNo { get; set; }
    }

    internal class Item
    {
        public string barcode { get; set; }
        public string name { get; set; }
        public string unit { get; set; }
        public int pluNo { get; set; }
        public int price { get; set; }
        public int sectionNo { get; set; }
        public int taxPercent { get; set; }
        public int type { get; set; }
        public int vatID { get; set; }
        public int limit { get; set; }
        public int quantity { get; set; }
        public int paymentType { get; set; }
    }

    internal class PaymentItem
    {
        public string description { get; set; }
        public int amount { get; set; }
        public int type { get; set; }
        public int operatorID { get; set; }
        public int tipAmount { get; set; }
    }
}
