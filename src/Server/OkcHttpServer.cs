/*
 * Runs an HTTP bridge that answers health and sale-status queries and passes sales and
 * /api/caritahsilat requests either to a locally connected device through the static
 * TokenBridgeService or to a cloud service through WirelessTokenXSender. Start opens the listener
 * and one accept thread, and each request then runs on a pool thread. There Process picks a branch
 * by the lower-cased path, and most branches answer through WriteJson, which closes the response.
 * Device state, pending wired sales and stored results live in TokenBridgeService and are shared
 * by every request. This class keeps only the listener, the running flag and a lock that lets one
 * /api/satis or /api/caritahsilat request run at a time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Renrelix.OKC.Bridge.Models;
using Renrelix.OKC.Bridge.Services;

namespace Renrelix.OKC.Bridge.Server
{
    public class OkcHttpServer
    {
        /// <summary>
        /// Created once in the constructor with a single prefix; GetContext on it blocks the listen
        /// thread until a request comes in.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// Checked at the top of each listen-loop pass; Start sets it to true before the listen
        /// thread begins, so the loop does not exit on its first check.
        /// </summary>
        private bool running = false;
        /// <summary>
        /// Held around the whole of Process for /api/satis and /api/caritahsilat only, so two of
        /// those never reach the device or the cloud at the same time, while /health and
        /// /api/satisdurum never wait for it. A wired collection can hold it for about three
        /// minutes of polling, and a split 300TR sale for its basket and payment waits.
        /// </summary>
        private readonly object cihazLock = new object();

        /// <summary>
        /// The url becomes the only listener prefix; HttpListener throws at Add for a prefix that
        /// does not end in "/", so a bad url fails here rather than in Start.
        /// </summary>
        public OkcHttpServer(string url)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(url);
        }

        /// <summary>
        /// The listener must be started before ListenLoop calls GetContext on it, so the thread is
        /// started last. A new Thread is a foreground thread by default, so it keeps the process
        /// alive after Start returns.
        /// </summary>
        public void Start()
        {
            running = true;
            listener.Start();

            Thread t = new Thread(ListenLoop);
            t.Start();

            Console.WriteLine("OKC Bridge çalışıyor...");
        }

        /// <summary>
        /// Accepts requests one after another and hands each to the thread pool, so accepting goes
        /// on while earlier requests are still running. An exception from GetContext or from
        /// queueing is logged, and the loop goes on to its next pass.
        /// </summary>
        private void ListenLoop()
        {
            while (running)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();

                    // Each request runs on a pool thread, so a sale or collection waiting for its
                    // result does not hold up health and sale-status calls; the requests that
                    // reach the device or the cloud still go one at a time.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // The path is lower-cased here as in Process, so "/API/Satis" also takes
                        // the lock. A path with a trailing slash, such as "/api/satis/", matches
                        // neither name, skips the lock and gets a 404 from Process.
                        string istekYolu = context.Request.Url.AbsolutePath.ToLower();
                        bool cihazIstegi = istekYolu == "/api/satis" || istekYolu == "/api/caritahsilat";

                        if (cihazIstegi)
                            Monitor.Enter(cihazLock);

                        try
                        {
                            Process(context);
                        }
                        catch (Exception ex)
                        {
                            // Reached for exceptions Process does not catch itself, such as a
                            // malformed body in the wired /api/caritahsilat branch or a failure
                            // while writing the health answer.
                            Console.WriteLine("Hata: " + ex.Message);

                            // The answer may already be on its way; then only the log keeps the error.
                            try
                            {
                                WriteJson(context, 500, JsonConvert.SerializeObject(new
                                {
                                    status = "error",
                                    message = ex.Message
                                }));
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            // Exit runs in finally on the same pool thread that entered, as
                            // Monitor requires, so the lock is released whether Process returned
                            // or threw.
                            if (cihazIstegi)
                                Monitor.Exit(cihazLock);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Hata: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Picks a branch by the exact, lower-cased AbsolutePath. The query string is not part of
        /// that path, so "/api/satisdurum?ref=..." matches by path and reads ref on its own. Each
        /// branch ends by writing and closing the response, and an exception that escapes goes back
        /// to the handler in ListenLoop.
        /// </summary>
        private void Process(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.ToLower();

            if (path == "/health")
            {
                // Reports the current connection flag and FiscalId as TokenBridgeService holds
                // them, without asking the device; the answer is 200 with status "ok" even when
                // pos_connected is false.
                string json = JsonConvert.SerializeObject(new
                {
                    status = "ok",
                    service = "Renrelix OKC Bridge",
                    pos_connected = TokenBridgeService.IsConnected,
                    fiscal_id = TokenBridgeService.FiscalId
                });

                // This branch writes the response itself instead of going through WriteJson, so no
                // Content-Length is set before the body is written.
                byte[] buffer = Encoding.UTF8.GetBytes(json);

                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();

                Console.WriteLine("Health kontrolü geldi");
            }
            else if (path == "/api/satisdurum")
            {
                // The basket ID comes from the ref query parameter, and this path accepts any HTTP
                // method.
                string refNo = context.Request.QueryString["ref"];

                if (string.IsNullOrWhiteSpace(refNo))
                {
                    WriteJson(context, 400, "{ \"error\":\"ref parametresi zorunlu.\" }");
                    return;
                }

                SaleCallbackResult result = TokenBridgeService.GetSaleResult(refNo);

                // An unknown basket ID still gets 200, with found=false, completed=false and
                // status 999, so a caller tells it apart from a stored result by found rather than
                // by the HTTP code.
                if (result == null)
                {
                    string notFoundJson = JsonConvert.SerializeObject(new
                    {
                        found = false,
                        basketID = refNo,
                        completed = false,
                        success = false,
                        status = 999,
                        message = "NOT_FOUND"
                    });

                    WriteJson(context, 200, notFoundJson);
                    return;
                }

                // Copies the stored callback result field by field; found=true marks a known
                // basket even while completed is still false.
                string resultJson = JsonConvert.SerializeObject(new
                {
                    found = true,
                    basketID = result.basketID,
                    completed = result.completed,
                    success = result.success,
                    status = result.status,
                    message = result.message,
                    rawJson = result.rawJson,
                    updateTime = result.updateTime
                });

                WriteJson(context, 200, resultJson);
            }
            else if (path == "/api/satis")
            {
                // Other methods get 405 before the body is read.
                if (context.Request.HttpMethod != "POST")
                {
                    WriteJson(context, 405, "{ \"error\":\"Bu endpoint sadece POST kabul eder.\" }");
                    return;
                }

                // The whole body is read into memory at once, using the encoding the request
                // declares.
                using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    string body = reader.ReadToEnd();

                    Console.WriteLine("Gelen JSON:");
                    Console.WriteLine(body);

                    if (string.IsNullOrWhiteSpace(body))
                    {
                        WriteJson(context, 400, "{ \"error\":\"İstek gövdesi boş.\" }");
                        return;
                    }

                    SaleRequest request = null;

                    try
                    {
                        request = JsonConvert.DeserializeObject<SaleRequest>(body);
                    }
                    catch (Exception ex)
                    {
                        // The parser's message goes inside a hand-built JSON string, so EscapeJson
                        // keeps quotes and backslashes in it from ending that string early.
                        WriteJson(context, 400, "{ \"error\":\"JSON çözümlenemedi: " + EscapeJson(ex.Message) + "\" }");
                        return;
                    }

                    // DeserializeObject returns null for a body such as the literal null, which is
                    // refused here as unreadable sale data.
                    if (request == null)
                    {
                        WriteJson(context, 400, "{ \"error\":\"Satış verisi okunamadı.\" }");
                        return;
                    }

                    // The request's header fields and items are logged before any routing, so they
                    // appear for wired and wireless sales alike.
                    Console.WriteLine("");
                    Console.WriteLine("########## YENI SATIS ##########");
                    Console.WriteLine("Kasa       : " + request.kasa);
                    Console.WriteLine("OdemeRefNo : " + request.odemeRefNo);
                    Console.WriteLine("Toplam     : " + request.toplam);
                    Console.WriteLine("OdemeTuru  : " + request.odemeTuru);
                    Console.WriteLine("NakitTutar : " + request.nakitTutar);
                    Console.WriteLine("KartTutar  : " + request.kartTutar);
                    Console.WriteLine("YemekKartiTutar : " + request.yemekKartiTutar);
                    Console.WriteLine("OdemeTipiSecilmedi : " + request.odemeTipiSecilmedi);
                    Console.WriteLine("Faturalimi : " + request.faturalimi);
                    Console.WriteLine("###############################");
                    Console.WriteLine("");

                    if (request.urunler != null && request.urunler.Count > 0)
                    {
                        Console.WriteLine("Urunler:");

                        foreach (SaleItem item in request.urunler)
                        {
                            Console.WriteLine(
    "- Barkod: " + item.barkod +
    " | UrunAdi: " + item.urunAdi +
    " | Miktar: " + item.miktar +
    " | Fiyat: " + item.satisFiyat +
    " | Toplam: " + item.toplam +
    " | KDV: " + item.kdvOrani
);

                        }
                    }
                    else
                    {
                        Console.WriteLine("Urunler: Bos");
                    }

                    try
                    {
                        // The wired path is taken only when the service reports a connection, a
                        // device index of zero or more and a non-blank fiscal ID. If any of the
                        // three fails, the sale goes to the wireless sender before avansTahsilat
                        // is looked at, so that flag is acted on only in the wired path here.
                        bool isWired = TokenBridgeService.IsConnected &&
                                       TokenBridgeService.ActiveDeviceIndex >= 0 &&
                                       !string.IsNullOrWhiteSpace(TokenBridgeService.FiscalId);

                        if (!isWired)
                        {
                            IOkcSaleSender sender = new WirelessTokenXSender();

                            // A new sender is made for each sale. The HTTP code follows
                            // sendResult.success, 200 or 500, and the sender's own status comes
                            // back as okc_status beside its basket ID, message and raw JSON.
                            OkcSendResult sendResult = sender.SendSale(request);

                            WriteJson(context, sendResult.success ? 200 : 500, JsonConvert.SerializeObject(new
                            {
                                status = sendResult.success ? "ok" : "error",
                                okc_status = sendResult.status,
                                basketID = sendResult.basketID,
                                message = sendResult.message,
                                rawJson = sendResult.rawJson
                            }));

                            return;
                        }

                        // =========================
                        // KABLOLU AVANS TAHSILAT
                        // =========================
                        if (request.avansTahsilat)
                        {
                            Console.WriteLine("######## KABLOLU AVANS TAHSILAT ########");

                            // Each of these checks throws, and the catch at the end of the sale
                            // flow turns the exception into a 500 answer carrying its message and
                            // full exception text.
                            if (request.taxFreeAmount <= 0)
                                throw new Exception("Avans tutarı sıfırdan büyük olmalıdır.");

                            if (request.customerInfo == null)
                                throw new Exception("Avans tahsilatı için müşteri bilgisi gereklidir.");

                            if (string.IsNullOrWhiteSpace(request.customerInfo.name))
                                throw new Exception("Avans tahsilatı için müşteri adı gereklidir.");

                            if (string.IsNullOrWhiteSpace(request.customerInfo.taxID))
                                throw new Exception("Avans tahsilatı için TCKN/VKN gereklidir.");

                            // A fresh GUID is made for each request, so sending the same request
                            // twice makes two advance baskets with different IDs.
                            string advanceBasketID = Guid.NewGuid().ToString();

                            // The amount goes to the device as an integer count of hundredths,
                            // rounded half away from zero: 12.345 becomes 1234.5 and then 1235,
                            // and 12.3 becomes 1230. Convert.ToInt32 throws OverflowException past
                            // Int32.MaxValue, about 21.47 million in whole units.
                            int advanceAmount = Convert.ToInt32(
                                Math.Round(request.taxFreeAmount * 100m, MidpointRounding.AwayFromZero)
                            );

                            // The basket carries only the ID, type 9000, the customer's name and
                            // tax ID, and the amount; no items or payment lines are sent with it.
                            var advanceBasket = new
                            {
                                basketID = advanceBasketID,
                                type = 9000,
                                loyaltyMessageSupport = false,
                                customerInfo = new
                                {
                                    name = request.customerInfo.name,
                                    taxID = request.customerInfo.taxID
                                },
                                amount = advanceAmount
                            };

                            string advanceJson = JsonConvert.SerializeObject(advanceBasket);

                            Console.WriteLine("KABLOLU AVANS JSON:");
                            Console.WriteLine(advanceJson);

                            // Kablolu SendBasket belirsiz sonuç verirse üst üste basket göndermeyi engeller.
                            TokenBridgeService.EnsureInitialized(request.bridgeSettings);
                            // The waiting mark and the terminal lock are both set before
                            // sendBasket, so TokenBridgeService knows the basket ID before
                            // anything reaches the device.
                            TokenBridgeService.MarkSaleAsWaiting(advanceBasketID);

                            bool wiredLockCreated = TokenBridgeService.SetWiredPendingSale(advanceBasketID, advanceJson);
                            // 🔒 Sepet gönderilmeden önce lokal lock oluştur
                            if (!wiredLockCreated)
                            {
                                throw new Exception(
                                    "Bu terminale zaten atanmış bir sepet bulunmaktadır.\r\n\r\n" +
                                    "Lütfen cihazdaki işlemi tamamlayın veya iptal edin."
                                );
                            }

                            // Only a return value of 1 counts as sent; any other value ends the
                            // request with an error.
                            int advanceSendResult = TokenBridgeService.Communication.sendBasket(advanceJson);
                            Console.WriteLine("KABLOLU AVANS SendBasket sonucu: " + advanceSendResult);

                            if (advanceSendResult != 1)
                            {
                                // The pending lock is released first, so the next basket for this
                                // terminal is not refused as a duplicate. The send code is then
                                // saved as this basket's result, with empty raw JSON, before the
                                // exception is thrown.
                                TokenBridgeService.ClearWiredPendingSale(advanceBasketID);
                                TokenBridgeService.SaveSaleResult(
                                    advanceBasketID,
                                    advanceSendResult,
                                    "Avans sepeti cihaza gönderilemedi. SendBasket sonucu: " + advanceSendResult,
                                    ""
                                );

                                throw new Exception("Avans sepeti cihaza gönderilemedi. SendBasket sonucu: " + advanceSendResult);
                            }

                            // A 200 here means only that the advance basket reached the device;
                            // advancePaymentReady is false, and this request does not wait for the
                            // outcome.
                            WriteJson(context, 200, JsonConvert.SerializeObject(new
                            {
                                status = "ok",
                                advanceBasketSent = true,
                                advancePaymentReady = false,
                                okcShouldPrint = 0,
                                sendBasketResult = advanceSendResult,
                                basketID = advanceBasketID,
                                pos_connected = TokenBridgeService.IsConnected,
                                fiscal_id = TokenBridgeService.FiscalId,
                                device_index = TokenBridgeService.ActiveDeviceIndex,
                                device_name = TokenBridgeService.ActiveDeviceName,
                                message = "AVANS_SENT"
                            }));

                            return;
                        }

                        Console.WriteLine("Token basket oluşturuluyor...");

                        // The mapper's basketID is used below for the waiting mark, the terminal
                        // lock in the whole-basket branch, and the response.
                        Basket basket = TokenBasketMapper.ToTokenBasket(request);

                        string basketJson = JsonConvert.SerializeObject(basket);

                        Console.WriteLine("POS'a gönderilen Basket JSON:");
                        Console.WriteLine(basketJson);

                        TokenBridgeService.EnsureInitialized(request.bridgeSettings);
                        TokenBridgeService.MarkSaleAsWaiting(basket.basketID);

                        // A type 3 payment item on device index 1 switches to the split flow
                        // below. Every other basket, including one on index 1 with no type 3 item,
                        // is sent whole in the else branch.
                        bool hasCard = basket.paymentItems != null &&
                                       basket.paymentItems.Any(x => x.type == 3);

                        bool is300TRWithCardCash =
                            TokenBridgeService.ActiveDeviceIndex == 1 &&
                            hasCard;

                        int basketSendResult;

                        if (is300TRWithCardCash)
                        {
                            Console.WriteLine("300TR PARCALI ODEME MODU AKTIF");

                            // Type 17 items stay in the basket sent to the device, while type 1
                            // and type 3 items are taken out and sent afterwards one at a time
                            // with SendPayment. Items of any other type are in neither list and
                            // leave this flow.
                            var yemekItems = basket.paymentItems
                                .Where(x => x.type == 17)
                                .ToList();

                            var cardCashItems = basket.paymentItems
                                .Where(x => x.type == 1 || x.type == 3)
                                .ToList();

                            // This changes basket itself, so the basketJson logged above still
                            // lists every payment while this branch sends the trimmed JSON.
                            basket.paymentItems = yemekItems;

                            string basketJsonWithoutPayment = JsonConvert.SerializeObject(basket);

                            Console.WriteLine("300TR ödeme olmadan gönderilen Basket JSON:");
                            Console.WriteLine(basketJsonWithoutPayment);

                            TokenBridgeService.ResetPaymentState();

                            basketSendResult = TokenBridgeService.Communication.sendBasket(basketJsonWithoutPayment);
                            Console.WriteLine("SendBasket sonucu: " + basketSendResult);

                            // A failed send here is answered directly with a 500 carrying the send
                            // code; no result is saved and no exception is thrown.
                            if (basketSendResult != 1)
                            {
                                WriteJson(context, 500, JsonConvert.SerializeObject(new
                                {
                                    message = "300TR sepet gönderim hatası",
                                    result = basketSendResult,
                                    basketID = basket.basketID
                                }));
                                return;
                            }

                            // Polls LastBasketReady every 500 ms for at most 20 rounds, so the
                            // device has about 10 seconds to report the basket ready before the
                            // request ends with a 500. The device lock stays held while waiting.
                            int basketWaitCount = 0;

                            while (!TokenBridgeService.LastBasketReady && basketWaitCount < 20)
                            {
                                Thread.Sleep(500);
                                basketWaitCount++;
                            }

                            if (!TokenBridgeService.LastBasketReady)
                            {
                                WriteJson(context, 500, JsonConvert.SerializeObject(new
                                {
                                    message = "300TR sepet hazır cevabı gelmedi",
                                    basketID = basket.basketID
                                }));
                                return;
                            }

                            // OrderByDescending on a bool puts true first, so type 3 items are
                            // sent before type 1 items, and the stable sort keeps items of the
                            // same type in basket order. With a type 1 item of 2000 and a type 3
                            // item of 3000, the 3000 is sent first.
                            List<PaymentItem> cardCashPayments = cardCashItems
                                .OrderByDescending(x => x.type == 3)
                                .ToList();

                            // Each payment is sent only after the previous one was reported ready
                            // or the sale was reported finished. A send failure, a missing answer
                            // or a non-zero payment status ends the request at that payment, and
                            // later payments are not sent.
                            foreach (PaymentItem payment in cardCashPayments)
                            {
                                TokenBridgeService.ResetPaymentReady();

                                // Payment amounts are held in hundredths and SendPayment takes
                                // whole units, so 1550 becomes 15.50.
                                decimal paymentAmount = payment.amount / 100m;

                                int paymentResult = TokenBridgeService.SendPayment(paymentAmount, payment.type);

                                Console.WriteLine("SendPayment sonucu: " + paymentResult);

                                if (paymentResult != 1)
                                {
                                    WriteJson(context, 500, JsonConvert.SerializeObject(new
                                    {
                                        message = "300TR ödeme gönderim hatası",
                                        result = paymentResult,
                                        paymentType = payment.type,
                                        amount = payment.amount,
                                        basketID = basket.basketID
                                    }));
                                    return;
                                }

                                int paymentWaitCount = 0;

                                // Waits up to 120 rounds of 500 ms, about 60 seconds, for
                                // LastPaymentReady, but leaves early once the stored result for
                                // this basket is completed with status 0. That break leaves only
                                // this while loop.
                                while (!TokenBridgeService.LastPaymentReady && paymentWaitCount < 120)
                                {
                                    var currentResult = TokenBridgeService.GetSaleResult(basket.basketID);

                                    if (currentResult != null &&
                                        currentResult.completed &&
                                        currentResult.status == 0)
                                    {
                                        Console.WriteLine("Final satış sonucu geldi, ödeme tamam kabul edildi.");
                                        break;
                                    }

                                    Thread.Sleep(500);
                                    paymentWaitCount++;
                                }

                                var finalResult = TokenBridgeService.GetSaleResult(basket.basketID);

                                // If the ready flag never came but the stored result is completed
                                // with status 0, this break leaves the foreach, so any remaining
                                // payments are not sent and the request goes on to the success
                                // answer. Otherwise the missing answer ends the request with a
                                // 500.
                                if (!TokenBridgeService.LastPaymentReady)
                                {
                                    if (finalResult != null &&
                                        finalResult.completed &&
                                        finalResult.status == 0)
                                    {
                                        Console.WriteLine("Type 10 gelmedi ama Type 3 final başarılı geldi. İşlem başarılı kabul edildi.");
                                        break;
                                    }

                                    WriteJson(context, 500, JsonConvert.SerializeObject(new
                                    {
                                        message = "300TR ödeme cevabı gelmedi",
                                        paymentType = payment.type,
                                        amount = payment.amount,
                                        basketID = basket.basketID
                                    }));
                                    return;
                                }

                                // A payment reported ready with a non-zero status ends the sale.
                                // On device index 1 the open receipt is cancelled first, and the
                                // 500 answer carries the cancel result, which stays -1 when no
                                // cancel call is made.
                                if (TokenBridgeService.LastPaymentStatus != 0)
                                {
                                    Console.WriteLine("300TR ödeme başarısız. Açık fiş iptal komutu gönderilecek.");
                                    Console.WriteLine("BasketID: " + basket.basketID);
                                    Console.WriteLine("Status  : " + TokenBridgeService.LastPaymentStatus);
                                    Console.WriteLine("Message : " + TokenBridgeService.LastPaymentMessage);

                                    int cancelResult = -1;

                                    if (TokenBridgeService.ActiveDeviceIndex == 1)
                                    {
                                        Thread.Sleep(500);

                                        Console.WriteLine("CancelCurrentReceipt300TR çağrılıyor...");
                                        cancelResult = TokenBridgeService.CancelCurrentReceipt300TR();
                                        Console.WriteLine("CancelCurrentReceipt300TR sonucu: " + cancelResult);
                                    }

                                    WriteJson(context, 500, JsonConvert.SerializeObject(new
                                    {
                                        message = "payment_failed",
                                        cancelResult = cancelResult,
                                        basketID = basket.basketID,
                                        completed = false,
                                        success = false,
                                        status = TokenBridgeService.LastPaymentStatus,
                                        paymentMessage = TokenBridgeService.LastPaymentMessage
                                    }));
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // The character count and the UTF-8 byte count differ once the JSON
                            // holds non-ASCII text; "ş", for example, is one character but two
                            // bytes.
                            Console.WriteLine("BASKET ITEM SAYISI: " + (basket.items == null ? 0 : basket.items.Count));
                            Console.WriteLine("BASKET JSON KARAKTER SAYISI: " + basketJson.Length);
                            Console.WriteLine("BASKET JSON UTF8 BYTE SAYISI: " + System.Text.Encoding.UTF8.GetByteCount(basketJson));
                            Console.WriteLine("POS'A GONDERILEN JSON:");
                            Console.WriteLine(basketJson);

                            // The lock is taken before sendBasket. When the terminal already holds
                            // a pending basket the call returns false, and the sale is refused
                            // with an exception before anything is sent.
                            bool wiredLockCreated = TokenBridgeService.SetWiredPendingSale(basket.basketID, basketJson);
                            // 🔒 Sepet gönderilmeden önce lokal lock oluştur
                            if (!wiredLockCreated)
                            {
                                throw new Exception(
                                    "Bu terminale zaten atanmış bir sepet bulunmaktadır.\r\n\r\n" +
                                    "Lütfen cihazdaki işlemi tamamlayın veya iptal edin."
                                );
                            }
                            basketSendResult = TokenBridgeService.Communication.sendBasket(basketJson);
                            Console.WriteLine("SendBasket sonucu: " + basketSendResult);

                            // On a failed send, the lock is released and the send code is saved as
                            // this basket's result, as in the advance branch, before throwing to
                            // the catch below.
                            if (basketSendResult != 1)
                            {
                                if (wiredLockCreated)
                                {
                                    TokenBridgeService.ClearWiredPendingSale(basket.basketID);
                                }

                                TokenBridgeService.SaveSaleResult(
                                    basket.basketID,
                                    basketSendResult,
                                    "Sepet cihaza gönderilemedi. SendBasket sonucu: " + basketSendResult,
                                    ""
                                );

                                throw new Exception("Sepet cihaza gönderilemedi. SendBasket sonucu: " + basketSendResult);
                            }
                        }

                        // Reached after a whole-basket send that returned 1, or after the split
                        // flow once every payment was accepted or the sale was reported finished;
                        // sendBasketResult is 1 in both cases.
                        WriteJson(context, 200, JsonConvert.SerializeObject(new
                        {
                            status = "ok",
                            sendBasketResult = basketSendResult,
                            basketID = basket.basketID,
                            pos_connected = TokenBridgeService.IsConnected,
                            fiscal_id = TokenBridgeService.FiscalId,
                            device_index = TokenBridgeService.ActiveDeviceIndex,
                            device_name = TokenBridgeService.ActiveDeviceName,
                            message = "SALE_SENT"
                        }));

                        return;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("TOKEN HATASI:");
                        Console.WriteLine(ex.ToString());

                        WriteJson(context, 500, JsonConvert.SerializeObject(new
                        {
                            message = "POS gönderim hatası",
                            error = ex.Message,
                            stackTrace = ex.ToString()
                        }));

                        return;
                    }
                }
            }
            else if (path == "/api/caritahsilat")
            {
                // Same POST-only rule as /api/satis.
                if (context.Request.HttpMethod != "POST")
                {
                    WriteJson(context, 405, "{ \"error\":\"Bu endpoint sadece POST kabul eder.\" }");
                    return;
                }

                using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    string body = reader.ReadToEnd();

                    Console.WriteLine("");
                    Console.WriteLine("########## CARI TAHSILAT ##########");
                    Console.WriteLine(body);
                    Console.WriteLine("###################################");

                    // The route here comes from OkcBridgeSettings.ConnectionMode, while /api/satis
                    // decides by the live TokenBridgeService connection state, so at the same
                    // moment the two endpoints can take different routes.
                    if (OkcBridgeSettings.ConnectionMode == OkcConnectionMode.Wireless)
                    {
                        Console.WriteLine("KABLOSUZ CARI TAHSILAT MODU");

                        // Everything in this branch, malformed JSON included, is caught below and
                        // answered with a 500 carrying the exception message, not a 400.
                        try
                        {
                            CariTahsilatRequest cariReqWireless = JsonConvert.DeserializeObject<CariTahsilatRequest>(body);

                            if (cariReqWireless == null)
                            {
                                WriteJson(context, 400, JsonConvert.SerializeObject(new
                                {
                                    status = "error",
                                    message = "Cari tahsilat verisi okunamadı."
                                }));
                                return;
                            }

                            BridgeSettings settings = cariReqWireless.bridgeSettings;

                            if (settings == null)
                            {
                                WriteJson(context, 400, JsonConvert.SerializeObject(new
                                {
                                    status = "error",
                                    message = "Bridge ayarları boş geldi."
                                }));
                                return;
                            }

                            // Gets an access token, converts the raw body into the cloud JSON
                            // (which also yields the basket ID), sends it, and waits for the final
                            // result only when the send status is 0. The token and send calls use
                            // the settings taken from the request body.
                            string token = WirelessTokenXSender.GetAccessTokenStatic(settings);

                            string wirelessBasketID;
                            string cloudJson = WirelessTokenXSender.ConvertCariTahsilatToCloudJson(body, out wirelessBasketID);

                            Console.WriteLine("Cari Tahsilat Cloud JSON:");
                            Console.WriteLine(cloudJson);

                            string cloudResponse = WirelessTokenXSender.SendInstantBasketStatic(token, cloudJson, settings);

                            Console.WriteLine("Cari Tahsilat Cloud Response:");
                            Console.WriteLine(cloudResponse);

                            dynamic sendObj = JsonConvert.DeserializeObject(cloudResponse);

                            // A response without a status counts as 999, and one without a
                            // description falls back to the whole response text, so an answer of
                            // an unexpected shape still ends as an error with the raw text shown.
                            int sendStatus =
                                sendObj != null && sendObj.status != null
                                    ? (int)sendObj.status
                                    : 999;

                            string sendDescription =
                                sendObj != null && sendObj.description != null
                                    ? sendObj.description.ToString()
                                    : cloudResponse;

                            if (sendStatus != 0)
                            {
                                WriteJson(context, 500, JsonConvert.SerializeObject(new
                                {
                                    status = "error",
                                    basketID = wirelessBasketID,
                                    okc_status = sendStatus,
                                    message = sendDescription,
                                    rawJson = cloudResponse
                                }));
                                return;
                            }

                            // This call blocks the request while the device lock is still held, so
                            // other sales and collections wait behind it.
                            string finalCloudResult = WirelessTokenXSender.WaitTokenXResultStatic(wirelessBasketID, 180);

                            Console.WriteLine("Cari Tahsilat Final Result:");
                            Console.WriteLine(finalCloudResult);

                            dynamic finalObj = JsonConvert.DeserializeObject(finalCloudResult);

                            // Here a missing status means -1 and a missing message means an empty
                            // string; only a final status of 0 gives 200.
                            int finalStatus =
                                finalObj != null && finalObj.status != null
                                    ? (int)finalObj.status
                                    : -1;

                            string finalDescription =
                                finalObj != null && finalObj.message != null
                                    ? finalObj.message.ToString()
                                    : "";

                            WriteJson(context, finalStatus == 0 ? 200 : 500, JsonConvert.SerializeObject(new
                            {
                                status = finalStatus == 0 ? "ok" : "error",
                                basketID = wirelessBasketID,
                                okc_status = finalStatus,
                                message = finalDescription,
                                rawJson = finalCloudResult
                            }));
                        }
                        catch (Exception ex)
                        {
                            WriteJson(context, 500, JsonConvert.SerializeObject(new
                            {
                                status = "error",
                                message = ex.Message
                            }));
                        }

                        return;
                    }

                    // In wired mode, a device that is not connected gets a 500 before the body is
                    // parsed.
                    if (!TokenBridgeService.IsConnected)
                    {
                        WriteJson(context, 500, JsonConvert.SerializeObject(new
                        {
                            status = "error",
                            message = "Kablolu cihaz bağlı değil"
                        }));

                        return;
                    }

                    // Unlike in the wireless branch, a parse failure here is not caught in
                    // Process; it ends in ListenLoop's handler, which answers 500 with the
                    // message.
                    CariTahsilatRequest cariReq = JsonConvert.DeserializeObject<CariTahsilatRequest>(body);

                    if (cariReq == null)
                    {
                        WriteJson(context, 400, JsonConvert.SerializeObject(new
                        {
                            status = "error",
                            message = "Cari tahsilat verisi okunamadı."
                        }));
                        return;
                    }

                    // Device settings come from the body's bridgeSettings. The same body is then
                    // parsed a second time as untyped JSON, only to read its top-level basketID.
                    TokenBridgeService.EnsureInitialized(cariReq.bridgeSettings);

                    dynamic tempBasket = JsonConvert.DeserializeObject(body);

                    // A body without a basketID field yields an empty ID, which is then used as it
                    // is for the waiting mark and the polling below.
                    string basketID =
                        tempBasket != null && tempBasket.basketID != null
                            ? tempBasket.basketID.ToString()
                            : "";

                    TokenBridgeService.MarkSaleAsWaiting(basketID);

                    // Unlike sales, the request body goes to the device unchanged, with no mapping
                    // step.
                    int sendResult = TokenBridgeService.Communication.sendBasket(body);

                    Console.WriteLine("Cari tahsilat sendBasket sonucu: " + sendResult);

                    if (sendResult != 1)
                    {
                        WriteJson(context, 500, JsonConvert.SerializeObject(new
                        {
                            status = "error",
                            okc_status = sendResult,
                            basketID = basketID,
                            message = "Cari tahsilat OKC'ye gönderilemedi"
                        }));

                        return;
                    }

                    SaleCallbackResult result = null;

                    // Polls the stored result once a second for at most 180 rounds, about three
                    // minutes, and stops at the first completed result; an entry that exists but
                    // is not completed keeps the loop going.
                    for (int i = 0; i < 180; i++)
                    {
                        result = TokenBridgeService.GetSaleResult(basketID);

                        if (result != null && result.completed)
                        {
                            break;
                        }

                        Thread.Sleep(1000);
                    }

                    // A timeout answers 500 with status "timeout"; a completed result answers 200
                    // only when its status is 0.
                    if (result == null || !result.completed)
                    {
                        WriteJson(context, 500, JsonConvert.SerializeObject(new
                        {
                            status = "timeout",
                            basketID = basketID,
                            message = "Cari tahsilat sonucu zaman aşımına uğradı"
                        }));

                        return;
                    }

                    WriteJson(context, result.status == 0 ? 200 : 500, JsonConvert.SerializeObject(new
                    {
                        status = result.status == 0 ? "ok" : "error",
                        basketID = basketID,
                        okc_status = result.status,
                        message = result.message,
                        rawJson = result.rawJson
                    }));
                }
            }
            else
            {
                // Any other path gets a 404 with no body, and Close ends the response.
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Status, content type and Content-Length are set before writing, since these headers go
        /// out with the first bytes. Closing the stream ends the response, so a later write on the
        /// same context fails.
        /// </summary>
        private void WriteJson(HttpListenerContext context, int statusCode, string json)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(json);

            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = buffer.Length;

            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Escapes backslashes before quotes, so the backslashes added for quotes are not doubled:
        /// a"b\c becomes a\"b\\c. Other characters pass through unchanged, and null or empty text
        /// gives an empty result.
        /// </summary>
        private string EscapeJson(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            return text
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }
    }
}
