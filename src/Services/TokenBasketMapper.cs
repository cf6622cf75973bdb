/*
 * Turns a SaleRequest into the device Basket. The invoice flag and document type come from the
 * request's bridge settings, free text is reduced to ASCII, phone numbers are reshaped, and money
 * and quantities are scaled to integers. Each product takes its section and tax rate from
 * TokenBridgeService.PlusList by barcode, or else from TokenBridgeService.Sections by rounded VAT
 * rate. LoadFiscalInfo refills the sections once before an unmatched rate throws. Payment items
 * are appended last, and progress is logged to the console throughout.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Renrelix.OKC.Bridge.Models;

namespace Renrelix.OKC.Bridge.Services
{
    internal static class TokenBasketMapper
    {
        /// <summary>
        /// Throws on a null request, and on any product whose VAT rate matches no device section
        /// even after a reload, so callers get either a full basket or nothing.
        /// </summary>
        public static Basket ToTokenBasket(SaleRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var settings = request.bridgeSettings;

            Console.WriteLine("MAPPER GELEN DOCUMENT TYPE: " + (settings == null ? "SETTINGS NULL" : settings.DocumentType.ToString()));
            Console.WriteLine("MAPPER GELEN SERI NO: " + (settings?.InfoReceiptSerialNo ?? "NULL"));

            // Without bridge settings the faturalimi flag decides both values: true gives
            // createInvoice true and documentType 2, false gives false and 0.
            bool createInvoice = settings != null ? settings.CreateInvoice : request.faturalimi;
            int documentType = settings != null ? settings.DocumentType : (request.faturalimi ? 2 : 0);

            // A blank odemeRefNo gets a fresh GUID as basket ID, so repeating such a request
            // yields a different ID each time; isVoid is true whenever the payment type text
            // contains IADE.
            var basket = new Basket
            {
                basketID = string.IsNullOrWhiteSpace(request.odemeRefNo)
                    ? Guid.NewGuid().ToString()
                    : request.odemeRefNo,
                createInvoice = createInvoice,
                documentType = documentType,
                taxFreeAmount = 0,
                isVoid = IsRefund(request.odemeTuru),
                isWayBill = false,
                note = string.IsNullOrWhiteSpace(request.not)
                    ? ""
                    : TokenMetniTemizle(request.not)
            };

            // Customer data is attached only when present. Name and address fields are flattened
            // to ASCII letters, while taxID, taxScheme, buildingNumber and email pass through
            // unchanged; null becomes an empty string, and a blank country defaults to TURKIYE.
            if (request.customerInfo != null)
            {
                basket.customerInfo = new CustomerInfo
                {
                    name = TokenMetniTemizle(request.customerInfo.name ?? ""),
                    taxID = request.customerInfo.taxID ?? "",
                    taxScheme = request.customerInfo.taxScheme ?? "",
                    cityName = TokenMetniTemizle(request.customerInfo.cityName ?? ""),
                    citySubdivisonName = TokenMetniTemizle(request.customerInfo.citySubdivisonName ?? ""),
                    street = TokenMetniTemizle(request.customerInfo.street ?? ""),
                    buildingNumber = request.customerInfo.buildingNumber ?? "",
                    telephone = TelefonuHazirla(request.customerInfo.telephone),
                    email = request.customerInfo.email ?? "",
                    country = TokenMetniTemizle(string.IsNullOrWhiteSpace(request.customerInfo.country) ? "TURKIYE" : request.customerInfo.country)
                };
            }

            Console.WriteLine("SETTINGS DOCUMENTTYPE = " + settings?.DocumentType);
            Console.WriteLine("SETTINGS SERIAL = " + settings?.InfoReceiptSerialNo);
            Console.WriteLine("BASKET DOCUMENTTYPE = " + basket.documentType);
            Console.WriteLine("INFO NULL = " + (basket.infoReceiptInfo == null));

            if (request.bridgeSettings != null &&
                !string.IsNullOrWhiteSpace(request.bridgeSettings.InfoReceiptSerialNo))
            {
                basket.infoReceiptInfo = new InfoReceiptInfo
                {
                    serialNo = request.bridgeSettings.InfoReceiptSerialNo
                };
            }

            // A null or empty product list leaves the basket without items, but payments are still
            // added below.
            if (request.urunler != null && request.urunler.Count > 0)
            {
                int urunSirasi = 1;

                foreach (var urun in request.urunler)
                {
                    // The request rate is rounded half away from zero to a whole percent and
                    // multiplied by 100 so it can be compared with section taxPercent values: 7.5
                    // becomes 8 and then 800, and 20 becomes 2000.
                    int kdvToken =
                        Convert.ToInt32(Math.Round(urun.kdvOrani, MidpointRounding.AwayFromZero)) * 100;

                    string tokenUrunAdi = TokenUrunAdiHazirla(urun.urunAdi);
                    string tokenBarkod = TokenBarkodHazirla(urun.barkod, urunSirasi);

                    Console.WriteLine("TOKEN URUN KONTROL => Sira: " + urunSirasi +
                                      " | Barkod: " + urun.barkod +
                                      " -> " + tokenBarkod +
                                      " | Ad: " + urun.urunAdi +
                                      " -> " + tokenUrunAdi +
                                      " | Ad Uzunluk: " + tokenUrunAdi.Length);

                    // 1) Önce urunlerim / plu barkodunu ara
                    var plu = TokenBridgeService.PlusList.FirstOrDefault(x =>
                        !string.IsNullOrWhiteSpace(x.barcode) &&
                        x.barcode == tokenBarkod);

                    int sectionNo;
                    int taxPercent;

                    // A PLU match wins outright: its section and tax percent are used even when
                    // they differ from the rate in the request.
                    if (plu != null)
                    {
                        sectionNo = plu.sectionNo;
                        taxPercent = plu.taxPercent;

                        Console.WriteLine("PLU MATCH => Barkod: " + plu.barcode + " | SectionNo: " + sectionNo + " | TaxPercent: " + taxPercent);
                    }
                    else
                    {
                        // 2) PLU bulunamazsa cihazdaki Section / Kisim listesinde ara
                        var section = TokenBridgeService.Sections.FirstOrDefault(x =>
                            x.taxPercent == kdvToken);

                        // Eğer ilk yüklemede gelmediyse bir kez daha cihazdan kısımları çek
                        if (section == null)
                        {
                            Console.WriteLine("SECTION ILK ARAMADA BULUNAMADI => KDV: %" + urun.kdvOrani +
                                              " | TokenKdv: " + kdvToken +
                                              " | Fiscal bilgiler yeniden yukleniyor...");

                            // The reload happens at most once per unmatched product, so several
                            // unmatched products can trigger several reloads in one basket.
                            TokenBridgeService.LoadFiscalInfo();

                            section = TokenBridgeService.Sections.FirstOrDefault(x =>
                                x.taxPercent == kdvToken);
                        }

                        if (section == null)
                        {
                            string mevcutKisimlar = TokenBridgeService.Sections == null
                                ? "Sections NULL"
                                : string.Join(", ",
                                    TokenBridgeService.Sections.Select(x =>
                                        "No:" + x.sectionNo + " KDV:" + x.taxPercent));

                            // Throwing here discards the whole basket; the message lists every
                            // known section number and tax percent so the missing rate can be
                            // spotted.
                            throw new Exception(
                                "Cihazda bu KDV oranına ait kısım bulunamadı! Ürün: " +
                                urun.urunAdi +
                                " | KDV: %" + urun.kdvOrani +
                                " | TokenKdv: " + kdvToken +
                                " | Mevcut Kısımlar: " + mevcutKisimlar
                            );
                        }

                        sectionNo = section.sectionNo;
                        taxPercent = section.taxPercent;

                        Console.WriteLine("SECTION MATCH => Barkod: " + urun.barkod +
                                          " | GelenKdv: " + urun.kdvOrani +
                                          " | TokenKdv: " + kdvToken +
                                          " | SectionNo: " + sectionNo +
                                          " | TaxPercent: " + taxPercent);
                    }

                    // Price is stored in hundredths and quantity in thousandths: 2.5 units at
                    // 10.00 become quantity 2500 and price 1000.
                    basket.items.Add(new Item
                    {
                        barcode = tokenBarkod,
                        name = tokenUrunAdi,
                        pluNo = 0,
                        price = ToMinor(urun.satisFiyat),
                        sectionNo = sectionNo,
                        taxPercent = taxPercent,
                        type = 0,
                        unit = "Adet",
                        vatID = 0,
                        limit = 0,
                        quantity = ToQuantity(urun.miktar),
                        paymentType = -1
                    });

                    urunSirasi++;
                }
            }

            // This dump runs before AddPaymentItems, so the printed JSON shows the basket without
            // its payment items.
            Console.WriteLine();
            Console.WriteLine("######## KABLOLU E-BELGE BASKET ########");
            Console.WriteLine(JsonConvert.SerializeObject(basket, Formatting.Indented));
            Console.WriteLine("########################################");
            Console.WriteLine();

            AddPaymentItems(basket, request);

            return basket;
        }

        /// <summary>
        /// Keeps only the digits and reshapes them into +90 followed by ten digits. Blank or
        /// all-zero input, and anything it cannot reshape, gets one fixed fallback number. Example:
        /// "0 512 345 67 89" gives 05123456789, which drops its leading 0, gains 90 and returns
        /// +905123456789.
        /// </summary>
        private static string TelefonuHazirla(string telefon)
        {
            string rakamlar = "";

            if (!string.IsNullOrWhiteSpace(telefon))
            {
                foreach (char ch in telefon)
                {
                    if (char.IsDigit(ch))
                        rakamlar += ch;
                }
            }

            if (string.IsNullOrWhiteSpace(rakamlar) || rakamlar.All(x => x == '0'))
            {
                return "+905300000000";
            }

            if (rakamlar.StartsWith("00"))
                rakamlar = rakamlar.Substring(2);

            if (rakamlar.StartsWith("0") && rakamlar.Length == 11)
            {
                rakamlar = "90" + rakamlar.Substring(1);
            }

            // A bare ten-digit mobile number starting with 5 gets the 90 country code.
            if (rakamlar.Length == 10 && rakamlar.StartsWith("5"))
            {
                rakamlar = "90" + rakamlar;
            }

            if (rakamlar.StartsWith("90") && rakamlar.Length == 12)
            {
                return "+" + rakamlar;
            }

            // Any digit string that did not become 90 plus ten digits ends here with the same
            // fallback as empty input.
            return "+905300000000";
        }

        /// <summary>
        /// Matches by substring after flattening Turkish letters and upper-casing, so İade, iade
        /// and KART IADE all count as refunds.
        /// </summary>
        private static bool IsRefund(string odemeTuru)
        {
            var value = TokenMetniTemizle(odemeTuru ?? "")
                .Trim()
                .ToUpperInvariant();

            return value.Contains("IADE");
        }

        private static void AddPaymentItems(Basket basket, SaleRequest request)
        {
            // When no payment type was chosen the basket gets no payment items at all, whatever
            // amounts the request carries.
            if (request.odemeTipiSecilmedi)
            {
                basket.paymentItems.Clear();
                return;
            }

            // The tip is converted once and attached only to a card payment, never added as a
            // separate item.
            int bahsisMinor = ToMinor(request.bahsisTutari);

            // Each positive split amount adds its own item, so a mixed sale of 50 cash and 30 card
            // yields two items of 5000 and 3000; zero or negative amounts add nothing.
            if (request.nakitTutar > 0)
            {
                basket.paymentItems.Add(new PaymentItem
                {
                    description = "NAKIT",
                    amount = ToMinor(request.nakitTutar),
                    type = 1
                });
            }

            if (request.kartTutar > 0)
            {
                var kartOdeme = new PaymentItem
                {
                    description = "KREDI KARTI",
                    amount = ToMinor(request.kartTutar),
                    type = 3,
                    operatorID = 0
                };

                if (bahsisMinor > 0)
                {
                    kartOdeme.tipAmount = bahsisMinor;
                }

                basket.paymentItems.Add(kartOdeme);
            }

            // Meal card payments carry the request's operatorId and no description, unlike the
            // card item, whose operatorID is fixed at 0.
            if (request.yemekKartiTutar > 0)
            {
                basket.paymentItems.Add(new PaymentItem
                {
                    amount = ToMinor(request.yemekKartiTutar),
                    type = 7,
                    operatorID = request.operatorId
                });
            }

            if (request.veresiyeTutar > 0)
            {
                basket.paymentItems.Add(new PaymentItem
                {
                    description = "ACIK HESAP",
                    amount = ToMinor(request.veresiyeTutar),
                    type = 17
                });
            }

            // If no split amount was positive, one payment for the whole toplam is built from
            // odemeTuru; for example, Nakit gives type 1 with description NAKIT.
            if (basket.paymentItems.Count == 0)
            {
                var tekOdeme = new PaymentItem
                {
                    description = MapPaymentDescription(request.odemeTuru),
                    amount = ToMinor(request.toplam),
                    type = MapPaymentType(request.odemeTuru)
                };

                // The tip rides on this single payment only when it maps to card type 3, which
                // includes every unrecognized payment text.
                if (bahsisMinor > 0 && tekOdeme.type == 3)
                {
                    tekOdeme.tipAmount = bahsisMinor;
                }

                basket.paymentItems.Add(tekOdeme);
            }
        }

        /// <summary>
        /// Rounds half away from zero: 12.345 becomes 1234.5 and then 1235. The int cast throws
        /// OverflowException for results beyond the int range.
        /// </summary>
        private static int ToMinor(decimal tutar)
        {
            return (int)Math.Round(
                tutar * 100m,
                MidpointRounding.AwayFromZero
            );
        }

        /// <summary>
        /// Same rounding with three decimals: 1.2345 becomes 1234.5 and then 1235.
        /// </summary>
        private static int ToQuantity(decimal miktar)
        {
            return (int)Math.Round(
                miktar * 1000m,
                MidpointRounding.AwayFromZero
            );
        }

        private static int GetDefaultSectionNo()
        {
            if (TokenBridgeService.Sections != null && TokenBridgeService.Sections.Count > 0)
            {
                return TokenBridgeService.Sections.First().sectionNo;
            }

            return 1;
        }

        /// <summary>
        /// Unrecognized or empty text maps to card type 3. Turkish letters are flattened first, so
        /// Yemek Kartı reaches the YEMEK KARTI case and gives 7.
        /// </summary>
        private static int MapPaymentType(string odemeTuru)
        {
            var value = TokenMetniTemizle(odemeTuru ?? "")
                .Trim()
                .ToUpperInvariant();

            switch (value)
            {
                case "NAKIT":
                    return 1;

                case "KART":
                    return 3;

                case "YEMEK KARTI":
                case "YEMEKKARTI":
                    return 7;

                default:
                    return 3;
            }
        }

        /// <summary>
        /// Swaps only the twelve Turkish letters for ASCII ones and keeps case and every other
        /// character; null or whitespace-only input becomes empty.
        /// </summary>
        private static string TokenMetniTemizle(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin))
                return string.Empty;

            return metin
                .Replace("Ç", "C")
                .Replace("Ğ", "G")
                .Replace("İ", "I")
                .Replace("Ö", "O")
                .Replace("Ş", "S")
                .Replace("Ü", "U")
                .Replace("ç", "c")
                .Replace("ğ", "g")
                .Replace("ı", "i")
                .Replace("ö", "o")
                .Replace("ş", "s")
                .Replace("ü", "u");
        }

        /// <summary>
        /// Builds a product name of at most 16 characters drawn from A to Z, digits and single
        /// spaces, and uses URUN when nothing survives. Example: "Çay (büyük)" upper-cases to ÇAY
        /// (BÜYÜK), flattens to CAY (BUYUK), loses its parentheses and returns CAY BUYUK.
        /// </summary>
        private static string TokenUrunAdiHazirla(string urunAdi)
        {
            if (string.IsNullOrWhiteSpace(urunAdi))
                return "URUN";

            // TR karakterleri önce düzelt
            string sonuc = urunAdi.Trim().ToUpper(new CultureInfo("tr-TR"));
            // The Turkish culture upper-cases i to İ and ı to I, so after this step both end up as
            // plain I.
            sonuc = sonuc
                .Replace("Ç", "C")
                .Replace("Ğ", "G")
                .Replace("İ", "I")
                .Replace("Ö", "O")
                .Replace("Ş", "S")
                .Replace("Ü", "U");

            // Unicode normalize edip aksan/özel karakterleri ayıkla
            sonuc = sonuc.Normalize(NormalizationForm.FormD);

            var sb = new StringBuilder();

            foreach (char ch in sonuc)
            {
                // After decomposition, a letter such as É splits into E plus a non-spacing mark,
                // and dropping the mark keeps the base letter.
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);

                // Aksan/diakritik işaretlerini silme, ayrı bırakma
                if (category == UnicodeCategory.NonSpacingMark)
                    continue;

                // Control karakterleri ve görünmezleri temizle
                if (char.IsControl(ch))
                {
                    sb.Append(' ');
                    continue;
                }

                // Token'in desteklemediği tüm özel karakterleri temizle
                // Sadece A-Z, 0-9 ve boşluk bırak
                bool harfMi = (ch >= 'A' && ch <= 'Z');
                bool rakamMi = (ch >= '0' && ch <= '9');
                bool bosluk = (ch == ' ');

                // Everything else, such as punctuation or letters outside A to Z, turns into a
                // space that the collapse below removes.
                if (harfMi || rakamMi || bosluk)
                    sb.Append(ch);
                else
                    sb.Append(' ');
            }

            sonuc = sb.ToString().Normalize(NormalizationForm.FormC);

            // Birden fazla boşluğu tek boşluğa indir
            sonuc = Regex.Replace(sonuc, @"\s+", " ").Trim();

            if (string.IsNullOrWhiteSpace(sonuc))
                sonuc = "URUN";

            // The cut can end on a space, hence the second Trim: TAVUK GOGSU SIS KG cuts to "TAVUK
            // GOGSU SIS " and trims to TAVUK GOGSU SIS.
            if (sonuc.Length > 16)
            {
                sonuc = sonuc.Substring(0, 16).Trim();
            }

            return sonuc;
        }

        /// <summary>
        /// Keeps only the digits, up to the first 20. If none are left, it builds 20 followed by
        /// the product position padded to eleven digits, so a third product without digits gets
        /// 2000000000003.
        /// </summary>
        private static string TokenBarkodHazirla(string barkod, int urunSirasi)
        {
            string rakamlar = Regex.Replace(barkod ?? string.Empty, @"\D", string.Empty);

            if (rakamlar.Length > 20)
            {
                rakamlar = rakamlar.Substring(0, 20);
            }

            if (string.IsNullOrWhiteSpace(rakamlar))
            {
                rakamlar = "20" + urunSirasi.ToString("D11");
            }

            return rakamlar;
        }

        /// <summary>
        /// Like MapPaymentType, this flattens Turkish letters first, so NAKİT is described as NAKIT.
        /// </summary>
        private static string MapPaymentDescription(string odemeTuru)
        {
            // The default KREDI KARTI matches MapPaymentType's type 3 default, so a fallback
            // payment's description and type agree.
            var value = TokenMetniTemizle(odemeTuru ?? "").Trim().ToUpperInvariant();

            switch (value)
            {
                case "NAKIT":
                    return "NAKIT";

                case "KART":
                    return "KREDI KARTI";

                case "YEMEK KARTI":
                case "YEMEKKARTI":
                    return "YEMEK KARTI";

                default:
                    return "KREDI KARTI";
            }
        }
    }
}
