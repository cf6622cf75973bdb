/*
 * Tests the wireless mode, where sales and customer collections go to the cloud service and the
 * final result is stored under the sale ref. The constructor clears the register with
 * Bridge.Device(null) and sets ConnectionMode to Wireless before each test. The Sale helper puts
 * Bridge.Settings() into each body. Refusal expects a 500 with status error, and Receipt digs the
 * printed receipt out of the stored result. Sales built by Bridge.Sale total 100, as the card-only
 * line of 10000 shows.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renrelix.OKC.Bridge.Models;
using Renrelix.OKC.Bridge.Services;
using Xunit;

namespace Renrelix.OKC.Bridge.Tests
{
    public class WirelessTests
    {
        public WirelessTests()
        {
            Bridge.Device(null);
            OkcBridgeSettings.ConnectionMode = OkcConnectionMode.Wireless;
        }

        [Fact]
        public void Wireless_sale_goes_to_the_cloud_and_its_final_result_is_stored_under_the_ref()
        {
            string refNo = Bridge.NewRef();

            // Cash 50 and card 80 together pay 130 against a total of 100.
            JObject sent = Bridge.Post("api/satis", Sale(refNo, "\"nakitTutar\":50,\"kartTutar\":80"), 200);

            Assert.Equal("ok", (string)sent["status"]);
            Assert.Equal(refNo, (string)sent["basketID"]);

            JObject receipt = Receipt(refNo);
            // The change of 30 leaves cash at 50 - 30 = 20, so the lines read 2000 and 8000.
            Assert.True((int)receipt["receiptNo"] > 0);
            // The change of 30 comes out of the cash only.
            Assert.Equal(new[] { 2000, 8000 }, receipt["paymentItems"].Select(x => (int)x["amount"]));
        }

        [Fact]
        public void Wireless_sale_is_refused_when_paid_short_for_an_unknown_VAT_or_without_a_client_id()
        {
            // Cash 50 alone is short of 100. Cash 10 with card 120 would need change of 30 from a
            // cash payment of only 10. Both are refused.
            Assert.Contains("Ödeme tutarı eksik", Refusal(Sale(Bridge.NewRef(), "\"nakitTutar\":50")));
            Assert.Contains("Para üstü nakit ödemeden büyük olamaz", Refusal(Sale(Bridge.NewRef(), "\"nakitTutar\":10,\"kartTutar\":120")));

            // The body is written out in full because it needs a VAT rate of 8, which matches no
            // section.
            string eightPercent = "{\"toplam\":10,\"nakitTutar\":10,\"urunler\":[{\"urunAdi\":\"X\",\"satisFiyat\":10,\"miktar\":1,\"toplam\":10,\"kdvOrani\":8}]," +
                                  "\"bridgeSettings\":" + JsonConvert.SerializeObject(Bridge.Settings()) + "}";
            Assert.Contains("eşleşen kısım bulunamadı", Refusal(eightPercent));

            BridgeSettings noClient = Bridge.Settings();
            noClient.ClientId = "";
            // An empty ClientId is refused with this exact message, checked by equality.
            Assert.Equal("ClientId boş olamaz.", Refusal(Bridge.Sale(Bridge.NewRef(), "\"nakitTutar\":100", noClient)));
        }

        [Fact]
        public void Sale_without_bridge_settings_uses_the_saved_ones()
        {
            string refNo = Bridge.NewRef();

            // The two-argument Bridge.Sale is not given Bridge.Settings(), yet the sale must still
            // succeed.
            Bridge.Post("api/satis", Bridge.Sale(refNo, "\"nakitTutar\":100"), 200);

            Assert.True((bool)Bridge.FinalResult(refNo)["success"]);
        }

        [Fact]
        public void Tip_rides_on_the_card_line_and_is_refused_without_a_card_amount()
        {
            string refNo = Bridge.NewRef();

            // Card 100 with a tip of 15 gives one card line of type 3 whose tipAmount is 1500.
            Bridge.Post("api/satis", Sale(refNo, "\"kartTutar\":100,\"bahsisTutari\":15"), 200);

            JToken card = Receipt(refNo)["paymentItems"].Single();
            Assert.Equal(3, (int)card["type"]);
            Assert.Equal(1500, (int)card["tipAmount"]);

            // The same tip on a cash-only sale is refused here, while the wired mapper only drops
            // it.
            Assert.Contains("Bahşiş yalnızca kredi kartı", Refusal(Sale(Bridge.NewRef(), "\"nakitTutar\":100,\"bahsisTutari\":15")));
        }

        [Fact]
        public void Single_payment_line_takes_its_type_from_odemeTuru_and_IADE_sends_a_return_receipt()
        {
            string treat = Bridge.NewRef();
            // Ikram with a total of 0 yields one line of type 9. The body is written out because
            // it has a zero total and a zero-price item.
            Bridge.Post("api/satis", "{\"odemeRefNo\":\"" + treat + "\",\"odemeTuru\":\"Ikram\",\"toplam\":0," +
                                     "\"urunler\":[{\"urunAdi\":\"Çay\",\"satisFiyat\":0,\"miktar\":1,\"toplam\":0,\"kdvOrani\":10}]," +
                                     "\"bridgeSettings\":" + JsonConvert.SerializeObject(Bridge.Settings()) + "}", 200);
            Assert.Equal(9, (int)Receipt(treat)["paymentItems"].Single()["type"]);

            string card = Bridge.NewRef();
            // Kart alone puts the whole 100 on one type 3 line of 10000.
            Bridge.Post("api/satis", Sale(card, "\"odemeTuru\":\"Kart\""), 200);
            JToken line = Receipt(card)["paymentItems"].Single();
            Assert.Equal(3, (int)line["type"]);
            Assert.Equal(10000, (int)line["amount"]);

            string refund = Bridge.NewRef();
            // IADE, here without the dotted capital, makes the final result report a return
            // receipt.
            Bridge.Post("api/satis", Sale(refund, "\"odemeTuru\":\"IADE\",\"nakitTutar\":100"), 200);
            Assert.Equal("return receipt printed", (string)Bridge.FinalResult(refund)["message"]);
        }

        [Fact]
        public void Wireless_customer_collection_answers_with_the_final_status_and_needs_bridge_settings()
        {
            // Unlike the wired collection, this one answers with the final status directly and
            // runs with no register.
            JObject done = Bridge.Post("api/caritahsilat",
                "{\"taxFreeAmount\":5000,\"customerInfo\":{\"name\":\"Ali Veli\",\"taxID\":\"1234567890\"}," +
                "\"paymentItems\":[{\"type\":1,\"amount\":5000}],\"bridgeSettings\":" + JsonConvert.SerializeObject(Bridge.Settings()) + "}", 200);

            Assert.Equal("ok", (string)done["status"]);
            Assert.Equal(0, (int)done["okc_status"]);
            Assert.Equal("receipt printed", (string)done["message"]);

            // Without bridgeSettings the collection is refused with 400 and this message.
            JObject refused = Bridge.Post("api/caritahsilat", "{\"taxFreeAmount\":5000}", 400);
            Assert.Equal("Bridge ayarları boş geldi.", (string)refused["message"]);
        }

        [Fact]
        public void Customer_collection_receipt_is_document_type_9002_with_the_request_payments()
        {
            string basketID;
            // The converter is static and returns the basketID it assigned through the out
            // parameter, since the input has none.
            JObject receipt = JObject.Parse(WirelessTokenXSender.ConvertCariTahsilatToCloudJson(
                "{\"taxFreeAmount\":5000,\"customerInfo\":{\"name\":\"Ali \\\"Veli\\\"\"},\"paymentItems\":[{\"type\":3,\"amount\":5000}]}",
                out basketID));

            Assert.Equal(basketID, (string)receipt["basketID"]);
            Assert.Equal(9002, (int)receipt["documentType"]);
            Assert.Equal(5000, (int)receipt["taxFreeAmount"]);
            // Escaped quotes in the name survive the conversion and parse back unchanged.
            Assert.Equal("Ali \"Veli\"", (string)receipt["customerInfo"]["name"]);
            // A missing taxID is filled with 11111111111.
            Assert.Equal("11111111111", (string)receipt["customerInfo"]["taxID"]);
            // documentDate is today's date in dd-MM-yyyy form.
            Assert.Equal(DateTime.Now.ToString("dd-MM-yyyy"), (string)receipt["infoReceiptInfo"]["documentDate"]);
            Assert.Equal(3, (int)receipt["paymentItems"][0]["type"]);
        }

        private static string Sale(string refNo, string payments)
        {
            // Passes Bridge.Settings() so every sale from this helper carries bridgeSettings in
            // its body.
            return Bridge.Sale(refNo, payments, Bridge.Settings());
        }

        private static string Refusal(string sale)
        {
            // A refusal is a 500 whose status is error. Its message is returned for each caller's
            // own text check.
            JObject refused = Bridge.Post("api/satis", sale, 500);
            Assert.Equal("error", (string)refused["status"]);
            return (string)refused["message"];
        }

        /// <summary>
        /// The status page's record of the printed receipt, as the bridge stored it.
        /// </summary>
        private static JObject Receipt(string refNo)
        {
            JObject result = Bridge.FinalResult(refNo);
            // Checks success first, then unwraps the receipt from the four nested data objects in
            // the stored rawJson.
            Assert.True((bool)result["success"]);
            return (JObject)JObject.Parse((string)result["rawJson"])["data"]["data"]["data"]["data"];
        }
    }
}
