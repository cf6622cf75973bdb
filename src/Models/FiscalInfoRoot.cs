/*
 * Deserialization target for the register's fiscal information: its tax sections, its PLU entries
 * with barcodes, a receipt limit and a section count. Neither list has an initializer, so each
 * stays null when the JSON lacks it, unlike Basket's lists.
 */
using System.Collections.Generic;

namespace Renrelix.OKC.Bridge.Models
{
    /// <summary>
    /// What the wired register's getFiscalInfo returns.
    /// </summary>
    internal class FiscalInfoRoot
    {
        public List<SectionInfo> sections { get; set; }
        public List<PlusInfo> plus { get; set; }
        public int receiptLimit { get; set; }
        public int sectionCount { get; set; }
    }

    internal class SectionInfo
    {
        public int sectionNo { get; set; }
        public string name { get; set; }
        public int taxPercent { get; set; }
        public int limit { get; set; }
    }

    internal class PlusInfo
    {
        public string barcode { get; set; }
        public int sectionNo { get; set; }
        public int taxPercent { get; set; }
    }
}
