/*
 * Holds the outcome of a sale reported back under its basketID. It records whether the sale
 * finished and succeeded, its status, receipt and Z numbers, the raw JSON and each payment line.
 * paymentItems has no initializer and stays null until set.
 */
using System;
using System.Collections.Generic;

namespace Renrelix.OKC.Bridge.Models
{
    internal class SaleCallbackResult
    {
        public string basketID { get; set; }
        public string message { get; set; }
        public string rawJson { get; set; }
        public bool completed { get; set; }
        public bool success { get; set; }
        public int status { get; set; }
        public int receiptNo { get; set; }
        public int zNo { get; set; }
        public DateTime updateTime { get; set; }
        public List<SalePaymentResult> paymentItems { get; set; }
    }

    internal class SalePaymentResult
    {
        public int type { get; set; }
        public string description { get; set; }
        public int amount { get; set; }
    }
}
