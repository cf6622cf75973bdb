/*
 * Tests the wired connection mode through api/satis and api/caritahsilat, and also calls
 * OkcSaleSenderFactory and TokenBasketMapper directly. The constructor sets the static
 * OkcBridgeSettings.ConnectionMode before each test. Bridge.Device picks the register: 0 in the
 * X30TR tests, 1 in the 300TR ones, null for none. Its options set a payment delay and whether the
 * register is on its sale screen. Endpoint tests post a sale and then read its stored outcome
 * through Bridge.FinalResult, whose rawJson holds the receipt. Request amounts come back
 * multiplied by 100, so 30 becomes 3000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renrelix.OKC.Bridge.Models;
using Renrelix.OKC.Bridge.Services;
using Xunit;

namespace Renrelix.OKC.Bridge.Tests
{
    public class WiredTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test here starts in wired mode, even
        /// after the factory test switches the shared static setting to wireless.
        /// </summary>
        public WiredTests()
        {
            OkcBridgeSettings.ConnectionMode = OkcConnectionMode.Wired;
        }

        [Fact]
        public void X30TR_sale_is_sent_and_its_receipt_arrives_by_callback()
        {
            Bridge.Device(0);
            // The fresh ref is also the key that FinalResult and satisdurum look up.
            string refNo = Bridge.NewRef();

            JObject sent = Bridge.Post("api/satis",
                Bridge.Sale(refNo, "\"nakitTutar\":30,\"kartTutar\":70"), 200);

            // The POST reply only confirms sending. The receipt comes later, so FinalResult is
            // read on its own.
            Assert.Equal("SALE_SENT", (string)sent["message"]);
            Assert.Equal(refNo, (string)sent["basketID"]);

            JObject result = Bridge.FinalResult(refNo);
            JObject receipt = JObject.Parse((string)result["rawJson"]);
            Assert.True((bool)result["success"]);
            Assert.True((int)receipt["receiptNo"] > 0);
            // Cash 30 and card 70 come back as 3000 and 7000, cash first on this register.
            Assert.Equal(new[] { 3000, 7000 }, receipt["paymentItems"].Select(x => (int)x["amount"]));
        }

        [Fact]
        public void An_item_whose_VAT_has_no_section_is_refused()
        {
            Bridge.Device(0);

            // Register 0 has no section for VAT rate 8, so this sale fails with 500.
            JObject refused = Bridge.Post("api/satis",
                "{\"toplam\":10,\"nakitTutar\":10,\"urunler\":[{\"urunAdi\":\"X\",\"satisFiyat\":10,\"miktar\":1,\"toplam\":10,\"kdvOrani\":8}]}", 500);

            Assert.Contains("kısım bulunamadı", (string)refused["error"]);
        }

        [Fact]
        public void _300TR_sale_sends_its_card_and_cash_as_payments_after_the_basket()
        {
            Bridge.Device(1);
            string refNo = Bridge.NewRef();

            JObject sent = Bridge.Post("api/satis",
                Bridge.Sale(refNo, "\"nakitTutar\":30,\"kartTutar\":70"), 200);

            Assert.Equal("SALE_SENT", (string)sent["message"]);
            JObject receipt = JObject.Parse((string)Bridge.FinalResult(refNo)["rawJson"]);
            // On register 1 the payments are listed card first: type 3 with 7000, then type 1 with
            // 3000. This is the reverse of the X30TR order.
            Assert.Equal(new[] { 3, 1 }, receipt["paymentItems"].Select(x => (int)x["type"]));
            Assert.Equal(new[] { 7000, 3000 }, receipt["paymentItems"].Select(x => (int)x["amount"]));
        }

        [Fact]
        public void _300TR_refused_payment_cancels_the_open_receipt()
        {
            Bridge.Device(1);
            string refNo = Bridge.NewRef();

            // Register 1 refuses this card payment of 150. The reply reports a cancelResult of 1
            // and a non-zero status, and the stored final result is also unsuccessful.
            JObject failed = Bridge.Post("api/satis",
                Bridge.Sale(refNo, "\"kartTutar\":150"), 500);

            Assert.Equal("payment_failed", (string)failed["message"]);
            Assert.False((bool)failed["success"]);
            Assert.Equal(1, (int)failed["cancelResult"]);
            Assert.NotEqual(0, (int)failed["status"]);
            Assert.False((bool)Bridge.FinalResult(refNo)["success"]);
        }

        [Fact]
        public void Advance_collection_goes_as_document_type_9000_and_needs_the_customer_name()
        {
            Bridge.Device(0);

            // The body has no odemeRefNo, so the basketID comes from the reply and is used for the
            // FinalResult lookup. taxFreeAmount 250 is paid as 25000.
            JObject sent = Bridge.Post("api/satis",
                "{\"avansTahsilat\":true,\"taxFreeAmount\":250,\"customerInfo\":{\"name\":\"Ali Veli\",\"taxID\":\"11111111111\"}}", 200);

            Assert.Equal("AVANS_SENT", (string)sent["message"]);
            JObject receipt = JObject.Parse((string)Bridge.FinalResult((string)sent["basketID"])["rawJson"]);
            Assert.Equal(25000, (int)receipt["paymentItems"][0]["amount"]);

            // The same body without a customer name is refused with 500 and this exact message.
            JObject refused = Bridge.Post("api/satis",
                "{\"avansTahsilat\":true,\"taxFreeAmount\":250,\"customerInfo\":{\"taxID\":\"11111111111\"}}", 500);
            Assert.Equal("Avans tahsilatı için müşteri adı gereklidir.", (string)refused["error"]);
        }

        [Fact]
        public void Wired_customer_collection_waits_for_the_register_and_needs_it_connected()
        {
            // paySeconds 3 keeps the register busy long enough for the status and health requests
            // below to run while the POST is still open.
            Bridge.Device(0, paySeconds: 3);
            string basketID = Bridge.NewRef();

            // The collection runs on another task because its POST does not return until the
            // register answers.
            var collection = Task.Run(() => Bridge.Post("api/caritahsilat",
                "{\"basketID\":\"" + basketID + "\",\"customerInfo\":{\"name\":\"Ali\",\"taxID\":\"11111111111\"}," +
                "\"paymentItems\":[{\"type\":1,\"description\":\"NAKIT\",\"amount\":5000}]}", 200));

            // Health and sale status answer while the collection waits for the register.
            Bridge.Until(() => (string)Bridge.Get("api/satisdurum?ref=" + basketID)["message"] == "WAITING");
            Bridge.Get("health");
            // Still incomplete here shows the POST waits for the register and does not answer as
            // soon as the basket is queued.
            Assert.False(collection.IsCompleted);

            JObject done = collection.Result;
            Assert.Equal("ok", (string)done["status"]);
            Assert.Equal(basketID, (string)done["basketID"]);
            Assert.Equal(0, (int)done["okc_status"]);

            // An empty caritahsilat body gives 400, but a truncated JSON object gives 500 with
            // status error. This differs from api/satis, which answers 400 to both.
            Assert.Equal("Cari tahsilat verisi okunamadı.", (string)Bridge.Post("api/caritahsilat", "", 400)["message"]);
            Assert.Equal("error", (string)Bridge.Post("api/caritahsilat", "{\"basketID\":", 500)["status"]);

            // With no register, a wired collection is refused even though its body is valid.
            Bridge.Device(null);
            JObject refused = Bridge.Post("api/caritahsilat", "{\"basketID\":\"" + Bridge.NewRef() + "\"}", 500);
            Assert.Equal("Kablolu cihaz bağlı değil", (string)refused["message"]);
        }

        [Fact]
        public void Sale_waits_while_the_register_is_off_its_sale_screen_and_is_sent_again_on_its_return()
        {
            // Off its sale screen, the register leaves the sale at status 9 and not completed.
            Bridge.Device(0, onSaleScreen: false);
            string refNo = Bridge.NewRef();
            string sale = Bridge.Sale(refNo, "\"nakitTutar\":100");

            Bridge.Post("api/satis", sale, 200);
            Bridge.Until(() => (int)Bridge.Get("api/satisdurum?ref=" + refNo)["status"] == 9);
            Assert.False((bool)Bridge.Get("api/satisdurum?ref=" + refNo)["completed"]);

            // While that basket is pending, a second sale under another ref is refused, not
            // queued.
            JObject second = Bridge.Post("api/satis", sale.Replace(refNo, Bridge.NewRef()), 500);
            Assert.Contains("zaten atanmış bir sepet", (string)second["error"]);

            // The customer pays for three seconds once the register takes the basket; it is not sent again meanwhile.
            Bridge.Device(0, onSaleScreen: true, paySeconds: 3);
            JObject receipt = Bridge.FinalResult(refNo);
            Assert.True((bool)receipt["success"]);
            // Four seconds outlasts the three-second payment by one, so a resend would have had
            // time to replace the stored rawJson.
            Thread.Sleep(4000);
            Assert.Equal((string)receipt["rawJson"], (string)Bridge.Get("api/satisdurum?ref=" + refNo)["rawJson"]);
        }

        [Fact]
        public void Factory_gives_the_wired_sender_which_sends_the_mapped_basket()
        {
            Bridge.Device(0);
            string refNo = Bridge.NewRef();

            // Create reads ConnectionMode when it is called, so the same factory returns the
            // wireless sender once the setting changes.
            IOkcSaleSender sender = OkcSaleSenderFactory.Create();
            OkcSendResult sent = sender.SendSale(new SaleRequest
            {
                odemeRefNo = refNo,
                toplam = 40,
                nakitTutar = 40,
                urunler = new List<SaleItem> { new SaleItem { urunAdi = "Çay", satisFiyat = 40, miktar = 1, toplam = 40, kdvOrani = 10 } }
            });

            Assert.IsType<WiredTokenSender>(sender);
            Assert.True(sent.success);
            Assert.True((bool)Bridge.FinalResult(refNo)["success"]);

            OkcBridgeSettings.ConnectionMode = OkcConnectionMode.Wireless;
            Assert.IsType<WirelessTokenXSender>(OkcSaleSenderFactory.Create());
        }

        [Fact]
        public void Wired_payment_lines_follow_the_split_amounts_with_the_tip_on_the_card_line()
        {
            // Split amounts become lines in this order: cash, card, yemekKarti, veresiye, with
            // types 1, 3, 7 and 17. The tip of 7 goes on the card line as 700, and operatorId 4
            // lands on the third line.
            Basket basket = TokenBasketMapper.ToTokenBasket(new SaleRequest
            {
                nakitTutar = 20, kartTutar = 80, yemekKartiTutar = 10, veresiyeTutar = 5, bahsisTutari = 7, operatorId = 4
            });

            Assert.Equal(new[] { 1, 3, 7, 17 }, basket.paymentItems.Select(x => x.type));
            Assert.Equal(new[] { 2000, 8000, 1000, 500 }, basket.paymentItems.Select(x => x.amount));
            Assert.Equal(new[] { 0, 700, 0, 0 }, basket.paymentItems.Select(x => x.tipAmount));
            Assert.Equal(4, basket.paymentItems[2].operatorID);

            // With no card amount the tip is dropped to 0, whereas the wireless endpoint refuses
            // such a sale.
            basket = TokenBasketMapper.ToTokenBasket(new SaleRequest { nakitTutar = 20, bahsisTutari = 7 });
            Assert.Equal(0, basket.paymentItems.Single().tipAmount);
        }

        [Fact]
        public void Wired_single_payment_line_comes_from_odemeTuru_and_none_without_a_payment_type()
        {
            // With no split amounts, odemeTuru sets the one line's type and toplam sets its
            // amount: Nakit with 50 gives type 1 and 5000.
            PaymentItem cash = TokenBasketMapper.ToTokenBasket(new SaleRequest { odemeTuru = "Nakit", toplam = 50 }).paymentItems.Single();
            Assert.Equal(1, cash.type);
            Assert.Equal(5000, cash.amount);

            // A Kart single line carries the tip, so 5 becomes 500.
            PaymentItem card = TokenBasketMapper.ToTokenBasket(new SaleRequest { odemeTuru = "Kart", toplam = 50, bahsisTutari = 5 }).paymentItems.Single();
            Assert.Equal(3, card.type);
            Assert.Equal(500, card.tipAmount);

            // odemeTipiSecilmedi leaves the list empty even when nakitTutar is set.
            Assert.Empty(TokenBasketMapper.ToTokenBasket(new SaleRequest { odemeTipiSecilmedi = true, nakitTutar = 50 }).paymentItems);
        }

        [Fact]
        public void Mapper_marks_refunds_and_cleans_phone_numbers_and_barcodes()
        {
            Bridge.Device(0);

            // odemeTuru İADE, with the dotted capital, marks the basket void.
            Basket basket = TokenBasketMapper.ToTokenBasket(new SaleRequest
            {
                odemeTuru = "İADE",
                customerInfo = new CustomerInfo { name = "Ali", telephone = "0 (532) 111 22 33" },
                urunler = new List<SaleItem>
                {
                    new SaleItem { barkod = "869-000 111", urunAdi = "Çay", satisFiyat = 1, miktar = 1, kdvOrani = 10 },
                    new SaleItem { barkod = "", urunAdi = "Şeker", satisFiyat = 1, miktar = 1, kdvOrani = 20 }
                }
            });

            Assert.True(basket.isVoid);
            // Non-digits are stripped and the leading 0 becomes +90, so 0 (532) 111 22 33 gives
            // +905321112233.
            Assert.Equal("+905321112233", basket.customerInfo.telephone);
            // Barcodes lose their dash and spaces. An empty barcode is replaced by 2000000000002.
            Assert.Equal(new[] { "869000111", "2000000000002" }, basket.items.Select(x => x.barcode));

            CustomerInfo unusable = TokenBasketMapper.ToTokenBasket(new SaleRequest
            {
                customerInfo = new CustomerInfo { telephone = "123" }
            }).customerInfo;
            // A number too short to use, here 123, is replaced by +905300000000.
            Assert.Equal("+905300000000", unusable.telephone);
        }
    }
}
