/*
 * Plain data holder with two string and four decimal properties; nothing here computes toplam from
 * the other values.
 */
namespace Renrelix.OKC.Bridge
{
    class SaleItem
    {
        public string barkod { get; set; }
        public string urunAdi { get; set; }
        public decimal satisFiyat { get; set; }
        public decimal miktar { get; set; }
        public decimal toplam { get; set; }
        public decimal kdvOrani { get; set; }
    }
}
