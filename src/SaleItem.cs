namespace Renrelix.OKC.Bridge
{
    class SaleItem
    {
        public string barkod { get; set; }
        public string urunAdi { get; set; }
        public double satisFiyat { get; set; }
        public double miktar { get; set; }
        public double toplam { get; set; }
    }
}
