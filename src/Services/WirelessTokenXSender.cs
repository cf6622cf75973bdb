/*
 * Builds a JSON sale basket from a SaleRequest, posts it over HTTP to a cloud fiscal-register
 * service, and follows the final outcome in the background. SendSale loads and checks the
 * settings, gets a bearer token with Basic credentials, then loads the terminal's tax sections
 * into static fields on TokenBridgeService; that step must come before the items are built,
 * because each item's sectionNo is looked up from those fields. Payments are split into cash,
 * card, meal-card and credit items in kuruş, with any change taken out of cash. After a first
 * reply with status 0 the method returns at once, while a background task polls the status
 * endpoint and records the outcome through TokenBridgeService.SaveSaleResult. Static wrappers
 * expose the token, send and wait steps on their own, and a separate static method builds a basket
 * for account collections.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Renrelix.OKC.Bridge.Services;
using Renrelix.OKC.Bridge.Models;
using Newtonsoft.Json.Linq;

using System.Net.Http.Headers;

namespace Renrelix.OKC.Bridge.Services
{
    internal class WirelessTokenXSender : IOkcSaleSender
    {

        /// <summary>
        /// Used whenever settings.ApplicationResource is blank; the value is sent in the
        /// x-application-resource header.
        /// </summary>
        private const string DefaultApplicationResource = "RENRELIX";
        /// <summary>
        /// Holds the tip for the call in progress. It is written from sale.bahsisTutari just before
        /// each point where it is read, so whatever it holds between calls is never used.
        /// </summary>
        decimal bahsisTutari = 0;
        /// <summary>
        /// Returns success=false with completed=true when the request fails, when the first reply
        /// has a non-zero status, or when any exception is thrown; exceptions end in the catch with
        /// status 999. Returns success=true with completed=false when the service accepts the
        /// basket; the final status is saved later by the background task. In both cases basketID
        /// in the result is the sale's odemeRefNo, not the GUID sent to the service.
        /// </summary>
        public OkcSendResult SendSale(SaleRequest sale)
        {
            try
            {
                // Settings carried on the sale take priority; the stored settings are loaded only
                // when the sale carries none.
                BridgeSettings settings = sale.bridgeSettings ?? BridgeSettingsManager.Load();

                string clientId = settings.ClientId;
                string clientSecret = settings.ClientSecret;
                string tokenUrl = settings.TokenUrl;
                // Trailing slashes are trimmed from BaseUrl so that the joined path has exactly
                // one separator, whether or not BaseUrl ends in "/".
                string instantBasketUrl = settings.BaseUrl.TrimEnd('/') + "/v1/instant-basket";
                string terminalId = !string.IsNullOrWhiteSpace(settings.TerminalId)
                    ? settings.TerminalId
                    : "";

                string applicationResource =
                    !string.IsNullOrWhiteSpace(settings.ApplicationResource)
                        ? settings.ApplicationResource
                        : DefaultApplicationResource;

                // Throws on the first blank required setting; the outer catch turns that into a
                // failed result with status 999 and the exception message.
                KontrolEt(settings);

                // 1️⃣ Token al
                string accessToken = GetAccessToken(
                    clientId,
                    clientSecret,
                    tokenUrl
                );

                // 2️⃣ GET FISCAL PARAMETERS
                string fiscalParametersUrl =
    settings.BaseUrl.TrimEnd('/') + "/v1/fiscal-parameters";

                // Must run before the item loop below. It stores the terminal's sections in
                // TokenBridgeService.WirelessSections, and GetSectionNoByKdv reads them for every
                // item. It throws on an HTTP error, a non-zero status, a terminal mismatch or an
                // empty section list.
                LoadWirelessFiscalParameters(
                    accessToken,
                    terminalId,
                    applicationResource,
                    fiscalParametersUrl
                );

                // 3️⃣ JSON oluştur
                string basketID = Guid.NewGuid().ToString();

                // If the sale gives no positive total, the line totals are summed instead. For
                // example, toplam 0 with lines of 30 and 12.5 gives 42.5.
                decimal satisToplami = sale.toplam;

                if (satisToplami <= 0 && sale.urunler != null && sale.urunler.Count > 0)
                {
                    satisToplami = sale.urunler.Sum(x => x.toplam);
                }

                // Used only by the single fallback payment item built when every split amount is
                // zero; 42.5 becomes 4250.
                int amountKurus = ToKurus(satisToplami);
                int paymentType = GetPaymentType(sale.odemeTuru);
                // This is an exact, case-insensitive match on "YemekKarti". GetPaymentType uses
                // substring tests instead, so the two can classify the same text differently.
                bool sistemYemekKartiOdemesi =
                    string.Equals(sale.odemeTuru, "YemekKarti", StringComparison.OrdinalIgnoreCase);


                // A positive DocumentType in the settings always wins. Otherwise invoiced sales
                // get 9005 and all other sales get 0.
                int documentType = settings.DocumentType > 0
                                    ? settings.DocumentType
                                    : (sale.faturalimi
                                        ? 9005
                                        : 0);


                // Kept as the literal text true or false because it is spliced into the JSON
                // without quotes.
                string createInvoice =
     (settings.CreateInvoice || sale.faturalimi)
         ? "true"
         : "false";

                // Stays empty when there is no customer, so the basket then has no customerInfo
                // key. When filled, it begins with a comma so that it follows the infoReceiptInfo
                // object.
                string customerInfoJson = "";

                if (sale.customerInfo != null)
                {
                    // Each value passes through EscapeJson so that quotes and line breaks cannot
                    // break the hand-built JSON. The phone number is first normalised by FixPhone,
                    // which always returns a value, so telephone is never empty.
                    customerInfoJson = $@"
  ,""customerInfo"": {{
    ""name"": ""{EscapeJson(sale.customerInfo?.name)}"",
    ""taxID"": ""{EscapeJson(sale.customerInfo?.taxID)}"",
    ""taxScheme"": ""{EscapeJson(sale.customerInfo?.taxScheme)}"",
    ""cityName"": ""{EscapeJson(sale.customerInfo?.cityName)}"",
    ""citySubdivisonName"": ""{EscapeJson(sale.customerInfo?.citySubdivisonName)}"",
    ""street"": ""{EscapeJson(sale.customerInfo?.street)}"",
    ""buildingNumber"": ""{EscapeJson(sale.customerInfo?.buildingNumber)}"",
    ""telephone"": ""{EscapeJson(FixPhone(sale.customerInfo?.telephone))}"",
    ""email"": ""{EscapeJson(sale.customerInfo?.email)}"",
    ""country"": ""{EscapeJson(sale.customerInfo?.country)}""
  }}";
                }


                decimal nakitTutar = sale.nakitTutar;
                decimal kartTutar = sale.kartTutar;
                decimal yemekKartiTutar = sale.yemekKartiTutar;
                decimal veresiyeTutar = sale.veresiyeTutar;

                // The four split amounts as entered by the caller, before any change is taken out.
                // Both the shortfall check and the change calculation use this sum.
                decimal alinanToplam = nakitTutar + kartTutar + yemekKartiTutar + veresiyeTutar;

                bool odemeSecilmemis = sale.odemeTipiSecilmedi;

                // When no payment type was chosen there is no change and no balance check, and the
                // paymentItems section is left out of the basket further down. When every split
                // amount is zero there is no check either: the whole total goes out as one item.
                decimal paraUstu = odemeSecilmemis
                    ? 0
                    : alinanToplam - satisToplami;

                // A shortfall is rejected. For example, a total of 100 paid with 60 cash and 30
                // card gives paraUstu -10, and the method throws.
                if (!odemeSecilmemis && alinanToplam != 0)
                {
                    if (paraUstu < 0)
                    {
                        throw new Exception(
                            "Ödeme tutarı eksik. Satış toplamı: " +
                            satisToplami.ToString("0.00") +
                            " | Alınan toplam: " +
                            alinanToplam.ToString("0.00")
                        );
                    }
                }


                decimal okcNakitTutar = nakitTutar;

                // Change is paid back only out of cash, so the cash sent to the register is
                // reduced by the change. For example, a total of 100 paid with 20 cash and 100
                // card gives paraUstu 20; cash drops to 0 and no cash item is sent.
                if (paraUstu > 0)
                {
                    // With 5 cash and 110 card against a total of 100, paraUstu is 15, which is
                    // more than the cash of 5, so the method throws.
                    if (okcNakitTutar < paraUstu)
                    {
                        throw new Exception(
                            "Para üstü nakit ödemeden büyük olamaz. " +
                            "Para üstü: " +
                            paraUstu.ToString("0.00") +
                            " | Nakit: " +
                            okcNakitTutar.ToString("0.00")
                        );
                    }

                    okcNakitTutar = okcNakitTutar - paraUstu;
                }

                decimal okcKartTutar = kartTutar;
                // A negative tip, or a tip with no card amount, is rejected before any JSON is
                // built.
                bahsisTutari = sale.bahsisTutari;
                if (bahsisTutari < 0)
                    throw new Exception("Bahşiş tutarı negatif olamaz.");

                if (bahsisTutari > 0 && okcKartTutar <= 0)
                {
                    throw new Exception(
                        "Bahşiş yalnızca kredi kartı/Debit kart ödemesinde alınabilir."
                    );
                }
                decimal okcYemekKartiTutar = yemekKartiTutar;
                decimal okcVeresiyeTutar = veresiyeTutar;

                // The register-side total is the split after the change has been removed.
                decimal okcToplamOdeme =
                    okcNakitTutar +
                    okcKartTutar +
                    okcYemekKartiTutar +
                    okcVeresiyeTutar;


                // The 0.001 tolerance absorbs decimal noise. As with the shortfall check, it is
                // skipped when no payment type was chosen or all entered amounts are zero.
                if (!odemeSecilmemis && alinanToplam != 0)
                {
                    if (Math.Abs(okcToplamOdeme - satisToplami) > 0.001m)
                    {
                        throw new Exception(
                            "ÖKC ödeme toplamı satış toplamına eşit değil. " +
                            "Satış toplamı: " +
                            satisToplami.ToString("0.00") +
                            " | ÖKC ödeme toplamı: " +
                            okcToplamOdeme.ToString("0.00")
                        );
                    }
                }


                Console.WriteLine("######## ODEME DAGILIMI ########");
                Console.WriteLine("Satış toplamı       : " + satisToplami);
                Console.WriteLine("Alınan toplam       : " + alinanToplam);
                Console.WriteLine("Para üstü           : " + paraUstu);
                Console.WriteLine("ÖKC nakit           : " + okcNakitTutar);
                Console.WriteLine("ÖKC kart            : " + okcKartTutar);
                Console.WriteLine("ÖKC yemek kartı     : " + okcYemekKartiTutar);
                Console.WriteLine("ÖKC veresiye        : " + okcVeresiyeTutar);
                Console.WriteLine("################################");

                // Every object appended below ends with a comma; the trailing comma of the last
                // one is trimmed after all the objects have been added.
                string paymentItemsJson = "";

                Console.WriteLine("WIRELESS ODEME SECILMEDI = " + sale.odemeTipiSecilmedi);

                // Cash goes out with type 1, after the change has been removed.
                if (okcNakitTutar > 0)
                {
                    paymentItemsJson +=
$@"
    {{
      ""amount"": {ToKurus(okcNakitTutar)},
      ""type"": 1
    }},";
                }

                if (okcKartTutar > 0)
                {
                    bahsisTutari = sale.bahsisTutari;
                    if (bahsisTutari < 0)
                        throw new Exception("Bahşiş tutarı negatif olamaz.");

                    // A positive tip is added to the card item as tipAmount in kuruş; a tip of 5
                    // gives 500.
                    string tipJson = bahsisTutari > 0
                        ? $@",{Environment.NewLine}      ""tipAmount"": {ToKurus(bahsisTutari)}"
                        : "";

                    // The card item goes out with type 3.
                    paymentItemsJson +=
    $@"
    {{
      ""amount"": {ToKurus(okcKartTutar)},
      ""type"": 3{tipJson}
    }},";
                }
                else if (sale.bahsisTutari > 0)
                {
                    throw new Exception(
                        "Bahşiş alınabilmesi için kredi kartı ödeme tutarı bulunmalıdır."
                    );
                }

                if (okcYemekKartiTutar > 0)
                {
                    // The meal-card item uses the sale's operatorId when it is positive, and 1005
                    // otherwise.
                    int yemekKartiOperatorId = sale.operatorId > 0
                        ? sale.operatorId
                        : 1005;

                    paymentItemsJson +=
$@"
    {{
      ""amount"": {ToKurus(okcYemekKartiTutar)},
      ""type"": 7,
      ""operatorId"": {yemekKartiOperatorId}
    }},";
                }

                // The credit (veresiye) amount goes out with type 17.
                if (okcVeresiyeTutar > 0)
                {
                    paymentItemsJson +=
$@"
    {{
      ""amount"": {ToKurus(okcVeresiyeTutar)},
      ""type"": 17
    }},";
                }

                // Removes only the final comma, because every object ends with "},". For example
                // "{...},{...}," becomes "{...},{...}".
                paymentItemsJson =
                    paymentItemsJson.TrimEnd(',');

                Console.WriteLine("PAYMENT ITEMS BOS = " +
                    string.IsNullOrWhiteSpace(paymentItemsJson));

                // Fallback used when a payment type was chosen but every split amount is zero. The
                // whole sale total is then sent as a single item, whose type comes from odemeTuru.
                if (string.IsNullOrWhiteSpace(paymentItemsJson)
                    && !odemeSecilmemis)
                {
                    if (sistemYemekKartiOdemesi)
                    {
                        // Same default of 1005 as the split meal-card item.
                        int operatorId = sale.operatorId > 0
                            ? sale.operatorId
                            : 1005;

                        paymentItemsJson =
$@"
    {{
      ""amount"": {amountKurus},
      ""type"": 7,
      ""operatorID"": {operatorId}
    }}";
                    }
                    else
                    {
                        // For non-meal payments the operator defaults to 67, but it is written
                        // only into card (type 3) items.
                        int operatorId = sale.operatorId > 0
                            ? sale.operatorId
                            : 67;

                        if (paymentType == 3 && sale.bahsisTutari > 0)
                        {
                            paymentItemsJson =
    $@"
    {{
      ""amount"": {amountKurus},
      ""type"": 3,
      ""operatorID"": {operatorId},
      ""tipAmount"": {ToKurus(sale.bahsisTutari)}
    }}";
                        }
                        else if (paymentType == 3)
                        {
                            paymentItemsJson =
    $@"
    {{
      ""amount"": {amountKurus},
      ""type"": 3,
      ""operatorID"": {operatorId}
    }}";
                        }
                        else
                        {
                            // Other types carry only the amount and the type code. For example,
                            // "Nakit" with a total of 42.5 gives amount 4250 and type 1.
                            paymentItemsJson =
    $@"
    {{
      ""amount"": {amountKurus},
      ""type"": {paymentType}
    }}";
                        }
                    }
                }

                string itemsJson = "";

                // A null product list throws here, and the outer catch turns that into a failed
                // result.
                foreach (var item in sale.urunler)
                {
                    decimal kdv = item.kdvOrani;
                    // The rate is given in percent. For example 20 becomes taxPercent 2000 and 1
                    // becomes 100. Convert.ToInt32 rounds to the nearest integer, with
                    // ties going to even.
                    int taxPercent = Convert.ToInt32(kdv * 100m);

                    // Throws when no section on the device has this tax rate; the message lists
                    // the sections the device does have.
                    int sectionNo =
                        GetSectionNoByKdv(kdv);

                    // The price is in kuruş and the quantity in thousandths, so a quantity of 2 is
                    // sent as 2000.
                    itemsJson += $@"
    {{
      ""name"": ""{EscapeJson(item.urunAdi)}"",
      ""price"": {ToKurus(item.satisFiyat)},
      ""sectionNo"": {sectionNo},
      ""taxPercent"": {taxPercent},
      ""quantity"": {Convert.ToInt32(item.miktar * 1000)}
    }},";
                }

                itemsJson = itemsJson.TrimEnd(',');

                string paymentItemsSection = "";

                // When no payment type was chosen, the basket carries no paymentItems key at all.
                // When it is present, the leading comma follows the closing bracket of the items
                // array.
                if (!odemeSecilmemis)
                {
                    paymentItemsSection = $@",
  ""paymentItems"": [
{paymentItemsJson}
  ]";
                }



                // A return receipt is flagged only by "IADE" appearing anywhere in odemeTuru,
                // compared without regard to case; the flag goes out as isVoid.
                bool iadeFisi = !string.IsNullOrWhiteSpace(sale.odemeTuru) &&
                sale.odemeTuru.ToUpperInvariant().Contains("IADE");

                // An empty or whitespace-only note becomes an empty string; any other note is
                // trimmed.
                string wirelessNote =
     string.IsNullOrWhiteSpace(sale.@not)
         ? ""
         : sale.@not.Trim();

                // When there is change, the receipt note replaces the caller's note rather than
                // adding to it. For example, 150 cash with 50 change gives "ALINAN NAKIT: 150.00
                // TL" and "PARA USTU: 50.00 TL" on two lines; EscapeJson turns the CR LF into \r\n
                // escapes.
                if (paraUstu > 0)
                {
                    wirelessNote =
                        "ALINAN NAKIT: " +
                        nakitTutar.ToString("0.00") +
                        " TL\r\n" +
                        "PARA USTU: " +
                        paraUstu.ToString("0.00") +
                        " TL";
                }
                // Optional sections are spliced in as prepared above. isWayBill is always false,
                // and the serial number comes from the settings.
                string jsonBasket = $@"
{{
  ""basketID"": ""{basketID}"",
  ""createInvoice"": {createInvoice},
  ""documentType"": {documentType},
  ""isWayBill"": false,
  ""isVoid"": {(iadeFisi ? "true" : "false")},
  ""note"": ""{EscapeJson(wirelessNote)}"",
  ""infoReceiptInfo"": {{
    ""serialNo"": ""{EscapeJson(settings.InfoReceiptSerialNo)}""
  }}{customerInfoJson},
  ""items"": [
{itemsJson}
  ]{paymentItemsSection}
}}";

                Console.WriteLine("KABLOSUZ TOKENX CLOUD MODU");
                Console.WriteLine(jsonBasket);

                // 4️⃣ TOKENX'e gönder
                string jsonResult =
                    SendInstantBasket(
                        accessToken,
                        jsonBasket,
                        terminalId,
                        applicationResource,
                        instantBasketUrl
                    );

                Console.WriteLine("TOKENX ILK RESPONSE:");
                Console.WriteLine(jsonResult);

                // 5️⃣ İlk Status=0 cevabı
                JObject firstJson = JObject.Parse(jsonResult);

                // A reply without a status is treated as status 999, which is a failure.
                int firstStatus =
                    firstJson["status"] == null
                        ? 999
                        : firstJson["status"].Value<int>();

                // Falls back to the whole raw reply when there is no description field.
                string firstMessage =
                    firstJson["description"]?.ToString() ?? jsonResult;

                // Status 1108 has its message replaced with a fixed Turkish text about the
                // item-count limit.
                if (firstStatus == 1108)
                {
                    firstMessage = "En fazla 150 kalem satış yapılabilir.";
                }

                // Yazarkasa isteği kabul etmediyse hemen false dön.
                // Örn: mali gün kapalı, yazarkasa meşgul, configuration problemi, terminal/token problemi.
                if (firstStatus != 0)
                {
                    // Rejections are saved under the sale's reference number with the raw reply,
                    // just as the background task does for final outcomes.
                    TokenBridgeService.SaveSaleResult(
                        sale.odemeRefNo,
                        firstStatus,
                        firstMessage,
                        jsonResult
                    );

                    return new OkcSendResult
                    {
                        success = false,
                        completed = true,
                        basketID = sale.odemeRefNo,
                        status = firstStatus,
                        message = firstMessage,
                        rawJson = jsonResult
                    };
                }

                // 6️⃣ Status=0 geldiyse beklemeden dönülür.
                // Callback veya /status sorgusu final sonuç gelene kadar arka planda bekleyecek.
                string yerelBasketId = basketID;
                // The lambda below captures these locals, not the sale object.
                string yerelRefNo = sale.odemeRefNo;

                // Fire-and-forget. Nothing awaits this task, and it reports only through
                // SaveSaleResult and the console.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Allows up to 1000 polls, with at least a one-second pause after each
                        // one.
                        string statusResult = WaitTokenXResult(yerelBasketId, 1000);

                        // Parses the normalised JSON that WaitTokenXResult builds, which always
                        // has status and message on success and at least status and message on
                        // timeout.
                        dynamic jsonResultObj =
                            Newtonsoft.Json.JsonConvert.DeserializeObject(statusResult);

                        int status =
                            jsonResultObj.status == null
                                ? 999
                                : (int)jsonResultObj.status;

                        string message =
                            jsonResultObj.message == null
                                ? ""
                                : jsonResultObj.message.ToString();

                        TokenBridgeService.SaveSaleResult(
                            yerelRefNo,
                            status,
                            message,
                            statusResult
                        );

                        Console.WriteLine("TokenX ARKA PLAN RESPONSE:");
                        Console.WriteLine(statusResult);
                    }
                    catch (Exception tokenxEx)
                    {
                        // A failure while waiting is saved with status 999, so the sale always
                        // gets a stored outcome unless saving itself throws.
                        TokenBridgeService.SaveSaleResult(
                            yerelRefNo,
                            999,
                            tokenxEx.Message,
                            tokenxEx.ToString()
                        );

                        Console.WriteLine("TokenX arka plan sonuç bekleme hatası:");
                        Console.WriteLine(tokenxEx);
                    }
                });

                // Accepted, but not yet final. The caller has to read the saved result later to
                // learn the receipt outcome.
                return new OkcSendResult
                {
                    success = true,
                    completed = false,
                    basketID = sale.odemeRefNo,
                    status = 0,
                    message = firstMessage,
                    rawJson = jsonResult
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("WirelessTokenXSender hata:");
                Console.WriteLine(ex.ToString());

                // sale?. is used because sale itself may be the null that caused the failure.
                return new OkcSendResult
                {
                    success = false,
                    completed = true,
                    basketID = sale?.odemeRefNo,
                    status = 999,
                    message = ex.Message,
                    rawJson = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first blank value throws, so one call reports only
        /// one missing setting.
        /// </summary>
        private void KontrolEt(BridgeSettings settings)
        {
            if (settings == null)
                throw new Exception("Bridge ayarları boş.");

            if (string.IsNullOrWhiteSpace(settings.ClientId))
                throw new Exception("ClientId boş olamaz.");

            if (string.IsNullOrWhiteSpace(settings.ClientSecret))
                throw new Exception("ClientSecret boş olamaz.");

            if (string.IsNullOrWhiteSpace(settings.TokenUrl))
                throw new Exception("TokenUrl boş olamaz.");

            if (string.IsNullOrWhiteSpace(settings.BaseUrl))
                throw new Exception("Get Fiscal Parameters URL'si boş. BridgeSettings.BaseUrl kontrol edilmelidir.");


            if (string.IsNullOrWhiteSpace(settings.BasketUrl))
                throw new Exception("BasketUrl boş olamaz.");

            if (string.IsNullOrWhiteSpace(settings.TerminalId))
                throw new Exception("TerminalId boş olamaz.");

            if (string.IsNullOrWhiteSpace(settings.BranchId))
                throw new Exception("BranchId boş olamaz.");
        }

        /// <summary>
        /// KDV'ye göre Token cihazındaki kablosuz kısım numarasını bulur.
        /// </summary>
        private int GetSectionNoByKdv(decimal kdvOrani)
        {
            // Turns the percent rate into hundredths of a percent, with halves rounded away
            // from zero. For example 10 gives 1000, the unit the device sections use for
            // taxPercent.
            int taxPercent = Convert.ToInt32(
                Math.Round(kdvOrani * 100m, MidpointRounding.AwayFromZero)
            );

            // The sections come from the last LoadWirelessFiscalParameters call. If that call has
            // not run, the list is empty or null and this throws.
            if (TokenBridgeService.WirelessSections == null ||
                TokenBridgeService.WirelessSections.Count == 0)
            {
                throw new Exception(
                    "Kablosuz kısım listesi yüklenmemiş."
                );
            }

            // If several sections share a rate, the first one in the device's order wins.
            var section = TokenBridgeService.WirelessSections
                .FirstOrDefault(x => x.taxPercent == taxPercent);

            if (section == null)
            {
                // Builds a list such as "Kısım 1=%20", where taxPercent 2000 is divided by 100 and
                // shown as 20.
                string bulunanKisimlar = string.Join(
                    ", ",
                    TokenBridgeService.WirelessSections.Select(
                        x => "Kısım " + x.sectionNo +
                             "=%" +
                             (x.taxPercent / 100m).ToString("0.##")
                    )
                );

                throw new Exception(
                    "%" +
                    kdvOrani.ToString("0.##") +
                    " KDV için " +
                    TokenBridgeService.WirelessSectionsTerminalId +
                    " terminalinde eşleşen kısım bulunamadı. " +
                    "Cihazdaki kısımlar: " +
                    bulunanKisimlar
                );
            }

            Console.WriteLine(
                "KDV/KISIM EŞLEŞMESİ => KDV: %" +
                kdvOrani.ToString("0.##") +
                " | taxPercent: " +
                taxPercent +
                " | sectionNo: " +
                section.sectionNo +
                " | sectionName: " +
                section.name
            );

            return section.sectionNo;
        }
        /// <summary>
        /// Keeps only digits, then reduces them to 90 followed by ten digits. An 11-digit number
        /// starting with 0 loses that 0 and gains 90. A 10-digit number starting with 5 gains 90. A
        /// leading 00 is stripped first, so 00 90 followed by ten digits also passes. Every other
        /// result, and empty or all-zero input, gets the same fixed fallback number. For example, 0
        /// 5XX XXX XX XX becomes +905XXXXXXXXX.
        /// </summary>
        private string FixPhone(string phone)
        {
            string num = "";

            if (!string.IsNullOrWhiteSpace(phone))
            {
                foreach (char ch in phone)
                {
                    if (char.IsDigit(ch))
                        num += ch;
                }
            }

            // TokenX tarafı bazen var olan müşteriyi telefondan bulmaya çalışıyor.
            // Her satışta aynı geçerli telefon gönderildiğinde aynı müşteri kaydını kullanıyor.
            if (string.IsNullOrWhiteSpace(num) ||
                num.All(x => x == '0'))
                return "+905300000000";

            // Başa 00 geldiyse temizle
            if (num.StartsWith("00"))
                num = num.Substring(2);

            // 05XXXXXXXXX -> 905XXXXXXXXX
            if (num.StartsWith("0") && num.Length == 11)
                num = "90" + num.Substring(1);

            // 5XXXXXXXXX -> 905XXXXXXXXX
            if (num.Length == 10 && num.StartsWith("5"))
                num = "90" + num;

            // Şimdi sadece 905XXXXXXXXX kabul edelim, başına + koyalım
            if (num.StartsWith("90") && num.Length == 12)
                return "+" + num;

            return "+905300000000";
        }
        /// <summary>
        /// Polls the status URL up to maxSecond times, sleeping one second after each poll. Each
        /// request may take up to 10 seconds, so the real wait can exceed maxSecond seconds; the
        /// logged elapsed time counts polls, not seconds. It returns normalised JSON as soon as
        /// found is true, or a status 999 JSON object when all polls are used up.
        /// </summary>
        private string WaitTokenXResult(string basketID, int maxSecond)
        {
            // StatusUrl is read from freshly loaded settings, not from the settings carried on the
            // sale.
            string statusUrl =
                BridgeSettingsManager.Load().StatusUrl + "?basketID=" +
                Uri.EscapeDataString(basketID);

            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10);

                for (int i = 0; i < maxSecond; i++)
                {
                    try
                    {
                        string response = client.GetStringAsync(statusUrl).Result;

                        // The raw reply is logged on every tenth poll only, to keep the log small.
                        if ((i + 1) % 10 == 0)
                        {
                            Console.WriteLine(
                                "TOKENX STATUS HAM CEVAP => " +
                                basketID +
                                " | " +
                                response
                            );
                        }

                        JObject statusJson = JObject.Parse(response);

                        // A missing found flag counts as not found, and polling continues.
                        bool found =
                            statusJson["found"] == null
                                ? false
                                : statusJson["found"].Value<bool>();

                        if (found)
                        {
                            JToken dataToken = statusJson["data"];

                            // The callback payload sits three levels deep, at data.data.data.
                            // Missing levels become null, so the lookups below fall back instead
                            // of throwing.
                            JToken callbackToken =
                                dataToken != null
                                    ? dataToken["data"]
                                    : null;

                            JToken innerDataToken =
                                callbackToken != null
                                    ? callbackToken["data"]
                                    : null;

                            // The nested status is preferred, then the outer data.status, then
                            // 999.
                            int status =
                                innerDataToken?["status"] != null
                                    ? innerDataToken["status"].Value<int>()
                                    : (dataToken?["status"] != null
                                        ? dataToken["status"].Value<int>()
                                        : 999);

                            // The message falls back in the same order, ending with an empty
                            // string.
                            string message =
                                innerDataToken?["message"]?.ToString()
                                ?? dataToken?["message"]?.ToString()
                                ?? "";

                            // Missing numeric fields become 0, and missing text fields become
                            // empty strings.
                            int paymentCount =
                                innerDataToken?["paymentCount"] != null
                                    ? innerDataToken["paymentCount"].Value<int>()
                                    : 0;

                            int receiptNo =
                                innerDataToken?["receiptNo"] != null
                                    ? innerDataToken["receiptNo"].Value<int>()
                                    : 0;

                            int zNo =
                                innerDataToken?["zNo"] != null
                                    ? innerDataToken["zNo"].Value<int>()
                                    : 0;

                            JToken paymentItemsToken =
                                innerDataToken != null
                                    ? innerDataToken["paymentItems"]
                                    : null;

                            string uuid =
                                innerDataToken?["UUID"]?.ToString()
                                ?? "";

                            string invoiceId =
                                innerDataToken?["invoiceID"]?.ToString()
                                ?? "";

                            Console.WriteLine(
                                "TOKENX CALLBACK BULUNDU => " +
                                basketID +
                                " | Geçen süre: " + (i + 1) + " saniye" +
                                " | Status: " + status +
                                " | Message: " + message +
                                " | PaymentCount: " + paymentCount +
                                " | ReceiptNo: " + receiptNo +
                                " | ZNo: " + zNo
                            );

                            // The whole status reply is kept under data, so callers still have the
                            // raw payload.
                            return Newtonsoft.Json.JsonConvert.SerializeObject(new
                            {
                                status = status,
                                message = message,
                                paymentCount = paymentCount,
                                paymentItems = paymentItemsToken,
                                receiptNo = receiptNo,
                                zNo = zNo,
                                UUID = uuid,
                                invoiceID = invoiceId,
                                data = statusJson
                            });
                        }

                        // A waiting notice is logged every 30 polls.
                        if ((i + 1) % 30 == 0)
                        {
                            Console.WriteLine(
                                "TOKENX CALLBACK BEKLENIYOR => " +
                                basketID +
                                " | Geçen süre: " + (i + 1) + " saniye"
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        // Servis geçici olarak yoğun/bağlantısız olabilir.
                        // Tek hatada vazgeçmiyoruz; maksimum süre dolana kadar tekrar deniyoruz.
                        Console.WriteLine(
                            "TOKENX DURUM SORGULAMA GECICI HATASI => " +
                            basketID +
                            " | Deneme: " + (i + 1) +
                            " | Hata: " + ex.Message
                        );
                    }

                    // Runs after a failed poll too, so errors do not speed up the loop.
                    System.Threading.Thread.Sleep(1000);
                }
            }

            // Reached only when every poll ended without found being true.
            Console.WriteLine(
                "TOKENX CALLBACK ZAMAN ASIMI => " +
                basketID +
                " | Maksimum süre: " + maxSecond + " saniye"
            );

            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                status = 999,
                message =
                    "TokenX callback zaman aşımı. Maksimum bekleme süresi: "
                    + maxSecond + " saniye."
            });
        }
        /// <summary>
        /// Gets the terminal's fiscal parameters and replaces the shared section list used by
        /// GetSectionNoByKdv. It runs on every sale, so the list always reflects the terminal's
        /// latest reply. It throws, and leaves the previous list unchanged, on any HTTP, status,
        /// terminal or empty-list problem.
        /// </summary>
        private void LoadWirelessFiscalParameters(
    string accessToken,
    string terminalId,
    string applicationResource,
    string fiscalParametersUrl)
        {

            if (string.IsNullOrWhiteSpace(fiscalParametersUrl))
            {
                throw new Exception(
                    "Get Fiscal Parameters API adresi boş. " +
                    "BridgeSettings.BaseUrl kontrol edilmelidir."
                );
            }

            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                // The terminal-id header tells the service which device's parameters to return.
                client.DefaultRequestHeaders.Add(
                    "terminal-id",
                    terminalId
                );

                // The header is added only when there is a value; SendSale always passes one,
                // either from the settings or the default.
                if (!string.IsNullOrWhiteSpace(applicationResource))
                {
                    client.DefaultRequestHeaders.Add(
                        "x-application-resource",
                        applicationResource
                    );
                }

                Console.WriteLine("");
                Console.WriteLine("######## GET FISCAL PARAMETERS ########");
                Console.WriteLine(
                    "Terminal : " +
                    terminalId
                );
                Console.WriteLine(
                    "URL      : " +
                    fiscalParametersUrl
                );
                Console.WriteLine("#######################################");

                HttpResponseMessage httpResponse =
                    client.GetAsync(
                        fiscalParametersUrl
                    ).Result;

                string response =
                    httpResponse.Content.ReadAsStringAsync().Result;

                Console.WriteLine(
                    "GET FISCAL PARAMETERS RESPONSE:"
                );
                Console.WriteLine(response);

                // The body is logged before this check, so the error text is visible even when
                // parsing would fail.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    throw new Exception(
                        "Mali parametreler alınamadı. " +
                        "HTTP " +
                        (int)httpResponse.StatusCode +
                        " | " +
                        response
                    );
                }

                JObject json =
                    JObject.Parse(response);

                // A missing status counts as 999 and is rejected below.
                int status =
                    json["status"] == null
                        ? 999
                        : json["status"].Value<int>();

                string desc =
                    json["description"]?.ToString()
                    ?? "";

                if (status != 0)
                {
                    throw new Exception(
                        "Mali parametreler alınamadı. " +
                        "Status: " +
                        status +
                        " | Mesaj: " +
                        desc
                    );
                }

                string terminalFromResponse =
                    json["result"]?["terminal"]?.ToString()
                    ?? "";

                if (string.IsNullOrWhiteSpace(
                        terminalFromResponse))
                {
                    throw new Exception(
                        "Get Fiscal Parameters cevabında terminal bilgisi bulunamadı."
                    );
                }

                // The reply must name the terminal that was requested, compared without regard to
                // case; otherwise sections from another device could be used for the rate lookup.
                if (!string.Equals(
                        terminalFromResponse,
                        terminalId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception(
                        "Mali kısım listesi farklı terminale ait. " +
                        "Beklenen terminal: " +
                        terminalId +
                        " | Gelen terminal: " +
                        terminalFromResponse
                    );
                }

                JToken sectionsToken =
                    json["result"]?["sections"];

                // A missing sections key produces an empty list, which is rejected just below.
                var sections =
                    sectionsToken != null
                        ? sectionsToken
                            .ToObject<System.Collections.Generic.List<SectionInfo>>()
                        : new System.Collections.Generic.List<SectionInfo>();

                if (sections == null ||
                    sections.Count == 0)
                {
                    throw new Exception(
                        "Terminalden aktif kısım listesi alınamadı."
                    );
                }

                // These static fields are shared by every sender instance. The terminal id stored
                // with them appears in the lookup error message.
                TokenBridgeService.WirelessSections =
                    sections;

                TokenBridgeService.WirelessSectionsTerminalId =
                    terminalFromResponse;

                Console.WriteLine("");
                Console.WriteLine("######## KABLOSUZ KISIMLAR ########");

                foreach (var section in sections)
                {
                    Console.WriteLine(
                        "Kısım No: " +
                        section.sectionNo +
                        " | Ad: " +
                        section.name +
                        " | KDV: " +
                        section.taxPercent +
                        " | Limit: " +
                        section.limit
                    );
                }

                Console.WriteLine("###################################");
                Console.WriteLine("");
            }
        }

        /// <summary>
        /// Sends a POST with no body, authenticated with Basic credentials built from base64 of
        /// "clientId:clientSecret". It reads result.accessToken from the reply. It updates the
        /// connection indicator through KablosuzBaglantiBildirimiGoster on both success and
        /// failure, and rethrows every error with its stack kept.
        /// </summary>
        private string GetAccessToken(string clientId, string clientSecret, string authUrl)
        {
            try
            {
                string creds = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)
                );

                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(10);

                    httpClient.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", creds);

                    // The token endpoint receives only the Authorization header.
                    HttpResponseMessage resp = httpClient.PostAsync(authUrl, null).Result;
                    string json = resp.Content.ReadAsStringAsync().Result;

                    if (!resp.IsSuccessStatusCode)
                    {
                        TokenBridgeService.KablosuzBaglantiBildirimiGoster(false);
                        throw new Exception("Token servisine bağlanılamadı. HTTP " + (int)resp.StatusCode + " | " + json);
                    }

                    JObject tokenData = JObject.Parse(json);
                    string accessToken = tokenData["result"]?["accessToken"]?.ToString();

                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        TokenBridgeService.KablosuzBaglantiBildirimiGoster(false);
                        throw new Exception("Access token alınamadı: " + json);
                    }

                    // The indicator shows connected only after a non-empty token has been read.
                    TokenBridgeService.KablosuzBaglantiBildirimiGoster(true);
                    return accessToken;
                }
            }
            catch (Exception ex)
            {
                TokenBridgeService.KablosuzBaglantiBildirimiGoster(false);
                Console.WriteLine("Kablosuz Token bağlantı hatası: " + ex.Message);
                // A bare throw keeps the original exception and its stack, so callers see the real
                // cause.
                throw;
            }
        }

        /// <summary>
        /// Posts the basket with bearer, terminal-id and x-application-resource headers and returns
        /// the reply body as it is. No HTTP status check is made here, so the caller decides from
        /// the status field inside the body. No timeout is set, so the HttpClient default applies.
        /// </summary>
        private string SendInstantBasket(string accessToken, string jsonBasket, string terminalId, string applicationResource, string instantBasketUrl)
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                client.DefaultRequestHeaders.Add("terminal-id", terminalId);
                client.DefaultRequestHeaders.Add("x-application-resource", applicationResource);

                StringContent content =
                    new StringContent(jsonBasket, Encoding.UTF8, "application/json");

                HttpResponseMessage resp =
                    client.PostAsync(instantBasketUrl, content).Result;

                return resp.Content.ReadAsStringAsync().Result;
            }
        }


        /// <summary>
        /// The backslash is replaced first; otherwise the backslashes added for quotes and control
        /// characters would be doubled again. For example, a"b becomes a\"b. Null or empty input
        /// gives an empty string.
        /// </summary>
        private string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }
        /// <summary>
        /// Each wrapper uses a new instance, so the instance tip field is never shared through
        /// these calls.
        /// </summary>
        public static string WaitTokenXResultStatic(string basketID, int maxSecond)
        {
            WirelessTokenXSender sender = new WirelessTokenXSender();
            return sender.WaitTokenXResult(basketID, maxSecond);
        }
        /// <summary>
        /// Checks the settings before asking for a token, so blank credentials fail with a clear
        /// message.
        /// </summary>
        public static string GetAccessTokenStatic(BridgeSettings settings)
        {
            WirelessTokenXSender sender = new WirelessTokenXSender();
            sender.KontrolEt(settings);

            return sender.GetAccessToken(
                settings.ClientId,
                settings.ClientSecret,
                settings.TokenUrl
            );
        }
        /// <summary>
        /// Uses the same URL and header defaults as SendSale, but the caller supplies both the
        /// token and the finished JSON.
        /// </summary>
        public static string SendInstantBasketStatic(
            string accessToken,
            string jsonBasket,
            BridgeSettings settings)
        {
            WirelessTokenXSender sender = new WirelessTokenXSender();
            sender.KontrolEt(settings);

            string applicationResource =
                !string.IsNullOrWhiteSpace(settings.ApplicationResource)
                    ? settings.ApplicationResource
                    : DefaultApplicationResource;

            string instantBasketUrl =
                settings.BaseUrl.TrimEnd('/') + "/v1/instant-basket";

            return sender.SendInstantBasket(
                accessToken,
                jsonBasket,
                settings.TerminalId,
                applicationResource,
                instantBasketUrl
            );
        }
        /// <summary>
        /// Returns the first keyword match in the listed order and defaults to 1 (cash) for blank
        /// or unmatched text. Order matters: "Yemek Kartı" contains "kart" and returns 3 before the
        /// "yemek" test is reached, and "Nakit İade" returns 1.
        /// </summary>
        private int GetPaymentType(string odemeTuru)
        {
            if (string.IsNullOrWhiteSpace(odemeTuru))
                return 1;

            string p = odemeTuru.ToLowerInvariant();

            if (p.Contains("nakit")) return 1;
            if (p.Contains("çek") || p.Contains("cek")) return 2;
            if (p.Contains("kart") || p.Contains("kredi")) return 3;
            if (p.Contains("yemek")) return 7;
            if (p.Contains("ödemesiz") || p.Contains("odemesiz")) return 8;
            if (p.Contains("ikram")) return 9;
            if (p.Contains("puan")) return 11;
            if (p.Contains("epos") || p.Contains("vpos")) return 12;
            if (p.Contains("mobil")) return 13;
            if (p.Contains("e-para") || p.Contains("epara")) return 14;
            if (p.Contains("bağış") || p.Contains("bagis")) return 15;
            if (p.Contains("bond") || p.Contains("senet")) return 16;
            if (p.Contains("veresiye") || p.Contains("açık") || p.Contains("acik") || p.Contains("müşteri") || p.Contains("musteri")) return 17;
            if (p.Contains("havale") || p.Contains("eft") || p.Contains("banka") || p.Contains("transfer")) return 18;
            if (p.Contains("ulaşım") || p.Contains("ulasim")) return 19;
            if (p.Contains("hediye")) return 20;

            return 1;
        }
        /// <summary>
        /// Builds an account-collection basket from a JSON request body. It always uses document
        /// type 9002 and no invoice, and returns the new GUID through basketID. Missing customer or
        /// receipt fields get defaults: an empty name, a fixed tax id, the current date as
        /// dd-MM-yyyy, and an empty document number.
        /// </summary>
        public static string ConvertCariTahsilatToCloudJson(
    string body,
    out string basketID)
        {
            dynamic request =
                Newtonsoft.Json.JsonConvert.DeserializeObject(body);

            basketID = Guid.NewGuid().ToString();

            // taxFreeAmount is cast to int, so it must already be an integer value in the request.
            int taxFreeAmount =
                request.taxFreeAmount != null
                    ? (int)request.taxFreeAmount
                    : 0;

            string ad =
                request.customerInfo != null &&
                request.customerInfo.name != null
                    ? request.customerInfo.name.ToString()
                    : "";

            string vkn =
                request.customerInfo != null &&
                request.customerInfo.taxID != null
                    ? request.customerInfo.taxID.ToString()
                    : "11111111111";

            string belgeTarihi =
                request.infoReceiptInfo != null &&
                request.infoReceiptInfo.documentDate != null
                    ? request.infoReceiptInfo.documentDate.ToString()
                    : DateTime.Now.ToString("dd-MM-yyyy");

            string belgeNo =
                request.infoReceiptInfo != null &&
                request.infoReceiptInfo.documentNo != null
                    ? request.infoReceiptInfo.documentNo.ToString()
                    : "";

            // paymentItems from the request are copied into the basket as they are; if the request
            // has none, this produces the JSON literal null.
            string paymentItems =
                Newtonsoft.Json.JsonConvert.SerializeObject(
                    request.paymentItems
                );

            // Only the name, tax id, date and document number are escaped; paymentItems is already
            // valid JSON from the serializer.
            string jsonBasket = $@"
{{
  ""basketID"": ""{basketID}"",
  ""createInvoice"": false,
  ""documentType"": 9002,
  ""taxFreeAmount"": {taxFreeAmount},
  ""customerInfo"": {{
    ""name"": ""{EscapeJsonStatic(ad)}"",
    ""taxID"": ""{EscapeJsonStatic(vkn)}""
  }},
  ""infoReceiptInfo"": {{
    ""documentDate"": ""{EscapeJsonStatic(belgeTarihi)}"",
    ""documentNo"": ""{EscapeJsonStatic(belgeNo)}""
  }},
  ""paymentItems"": {paymentItems}
}}";

            return jsonBasket;
        }
        /// <summary>
        /// Same escaping as EscapeJson, but whitespace-only input also becomes an empty string. It
        /// is static so that the static converter can use it.
        /// </summary>
        private static string EscapeJsonStatic(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }
        /// <summary>
        /// Converts lira to kuruş, rounding halves away from zero: 12.345 becomes 1234.5 and then
        /// 1235. Amounts above the int range, about 21.47 million lira, make Convert.ToInt32 throw
        /// an OverflowException.
        /// </summary>
        private int ToKurus(decimal tutar)
        {
            return Convert.ToInt32(
                Math.Round(
                    tutar * 100m,
                    MidpointRounding.AwayFromZero
                )
            );
        }
    }
}
