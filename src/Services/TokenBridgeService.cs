/*
 * Connects the application to a POSCommunication device through one shared, lazily created
 * instance, and exposes calls to send baskets, payments and receipt voids. The instance reports
 * back through two callbacks. The device-state callback updates the connection fields and shows
 * tray balloons when the cable state changes. It also loads fiscal parameters one second after a
 * connect. The serial callback turns each typed JSON reply into shared payment flags and
 * per-basket SaleResults entries, which callers poll with GetSaleResult. One wired pending basket
 * is kept until a final receipt arrives. A type 9 reply starts a two-second timer that resends it,
 * and an accepted basket or a final result stops that timer. Separate lock objects guard the sale
 * results, the payment flags, the pending basket and the retry timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationHub;
using Newtonsoft.Json;
using Renrelix.OKC.Bridge.Models;

namespace Renrelix.OKC.Bridge.Services
{
    /// <summary>
    /// All state is static, so every caller shares one device connection. EnsureInitialized must
    /// run before _communication is used, and the Communication property and the send methods call
    /// it themselves.
    /// </summary>
    internal static class TokenBridgeService
    {
        /// <summary>
        /// Stays null until the first EnsureInitialized call, then never changes. Private methods
        /// use it directly, so they rely on initialization having already happened.
        /// </summary>
        private static POSCommunication _communication;
        private static bool _initialized = false;
        /// <summary>
        /// Assigned only by the first EnsureInitialized call. Later calls with different settings
        /// leave this value and the instance unchanged.
        /// </summary>
        public static BridgeSettings CurrentSettings;

        /// <summary>
        /// Written only by DeviceStateCallback, without a lock. The retry timer and LoadFiscalInfo
        /// read it to decide whether to talk to the device.
        /// </summary>
        public static bool IsConnected = false;
        public static string FiscalId = "";
        /// <summary>
        /// Holds -1 while disconnected or when the active device index could not be read.
        /// </summary>
        public static int ActiveDeviceIndex = -1;
        /// <summary>
        /// DeviceStateCallback compares against this starting value and "Bağlı değil" to decide
        /// whether a disconnect message names a real device or a generic one.
        /// </summary>
        public static string ActiveDeviceName = "Bilinmiyor";
        /// <summary>
        /// The cable state last shown to the user. Null means nothing has been shown yet, so the
        /// first device-state callback always produces a notification.
        /// </summary>
        private static bool? _oncekiBildirilenKabloDurumu = null;

        /// <summary>
        /// LoadFiscalInfo replaces this list and PlusList as whole objects after each successful
        /// parse. A null list in the JSON becomes an empty list.
        /// </summary>
        public static List<SectionInfo> Sections = new List<SectionInfo>();
        public static List<PlusInfo> PlusList = new List<PlusInfo>();

        // =====================================================
        // KABLOLU BEKLEYEN SATIS RETRY
        // CIHAZ SATIS EKRANINA DONDUGUNDE OTOMATIK YENIDEN GONDER
        // =====================================================
        private static readonly object _wiredPendingLock = new object();
        /// <summary>
        /// Guards _wiredRetryTimer and _wiredRetrySending. The basket id, JSON and time use
        /// _wiredPendingLock instead, so the timer logic and the pending data never wait on each
        /// other.
        /// </summary>
        private static readonly object _wiredRetryLock = new object();
        /// <summary>
        /// Re-entry guard. A timer tick that fires while an earlier tick is still inside sendBasket
        /// returns at once instead of sending the basket a second time.
        /// </summary>
        private static bool _wiredRetrySending = false;
        /// <summary>
        /// An empty string means no basket is pending. SetWiredPendingSale and the retry timer both
        /// test for this with IsNullOrWhiteSpace.
        /// </summary>
        private static string _wiredPendingBasketId = "";
        private static string _wiredPendingBasketJson = "";
        private static System.Threading.Timer _wiredRetryTimer;
        /// <summary>
        /// Set to DateTime.Now when a basket is stored, and reset to MinValue when it is cleared.
        /// </summary>
        private static DateTime _wiredPendingTime = DateTime.MinValue;

        public static List<SectionInfo> WirelessSections = new List<SectionInfo>();
        public static string WirelessSectionsTerminalId = "";


        /// <summary>
        /// Created on first use by BildirimSisteminiHazirla and then reused for every balloon.
        /// </summary>
        private static System.Windows.Forms.NotifyIcon _notifyIcon;

        // Fiscal bilgiyi aynı anda iki kere basmamak için
        private static readonly object _fiscalLock = new object();
        /// <summary>
        /// Set while a fiscal load is running, so a second caller returns immediately instead of
        /// queuing behind it.
        /// </summary>
        private static bool _loadingFiscalInfo = false;
        private static readonly object _saleResultLock = new object();
        /// <summary>
        /// Keyed by basket id, and each write replaces the whole entry. An entry is in one of three
        /// states: waiting (status 999, not completed), off the sale screen (status 9, not
        /// completed), or final (completed true).
        /// </summary>
        public static Dictionary<string, SaleCallbackResult> SaleResults = new Dictionary<string, SaleCallbackResult>();

        /// <summary>
        /// Guards the four Last* fields below so that status, message and ready flags are updated
        /// together.
        /// </summary>
        private static readonly object _paymentLock = new object();

        // Bildirim spam üretmesin diye son bildirilen durum
        private static bool? _sonBildirimDurumu = null;

        public static bool LastBasketReady = false;
        public static bool LastPaymentReady = false;
        public static string LastPaymentMessage = "";
        /// <summary>
        /// 999 means no reply has arrived yet. The reset methods and MarkSaleAsWaiting use the same
        /// value.
        /// </summary>
        public static int LastPaymentStatus = 999;

        /// <summary>
        /// Triggers initialization with default settings, so the first reader of this property
        /// fixes the company name when nothing has initialized earlier.
        /// </summary>
        public static POSCommunication Communication
        {
            get
            {
                EnsureInitialized();
                return _communication;
            }
        }

        /// <summary>
        /// Runs only once. The company name comes from settings, or the built-in default when
        /// settings or its CompanyName is null or blank. Later calls only log, so settings passed
        /// after the first call have no effect.
        /// </summary>
        public static void EnsureInitialized(BridgeSettings settings = null)
        {
            var companyName = !string.IsNullOrWhiteSpace(settings?.CompanyName)
                ? settings.CompanyName
                : "TOKEN FINTECH";

            if (_initialized)
            {
                Console.WriteLine("TokenBridgeService zaten başlatılmış.");
                Console.WriteLine("Aktif CompanyName => " + companyName);
                return;
            }

            CurrentSettings = settings;

            // The getInstance call receives the same company name that is logged below.
            _communication = POSCommunication.getInstance(companyName);

            // Both callbacks are registered before _initialized becomes true, so device events can
            // arrive as soon as the instance exists.
            _communication.setDeviceStateCallback(new POSCommunication.DeviceStateCallback(DeviceStateCallback));
            _communication.setSerialInCallback(new POSCommunication.SerialInCallback(SerialCallback));

            _initialized = true;

            Console.WriteLine("TokenBridgeService başlatıldı.");
            Console.WriteLine("CompanyName => " + companyName);
        }

        /// <summary>
        /// Timer callback, ticking every two seconds once StartWiredPendingRetry has run. It reads
        /// the pending basket and resends it through sendBasket when the device is connected. It
        /// stops the timer itself once no basket is pending.
        /// </summary>
        private static void RetryWiredPendingSale(object state)
        {
            lock (_wiredRetryLock)
            {
                // Skips this tick if the previous tick has not yet finished sending.
                if (_wiredRetrySending)
                    return;

                _wiredRetrySending = true;
            }

            try
            {
                string basketId = GetWiredPendingBasketId();
                string basketJson = GetWiredPendingBasketJson();

                // Nothing is pending because a final result cleared it, so the timer is disposed.
                // StopWiredPendingRetry resets the guard flag, and the finally block resets it
                // again.
                if (string.IsNullOrWhiteSpace(basketId) || string.IsNullOrWhiteSpace(basketJson))
                {
                    StopWiredPendingRetry();
                    return;
                }

                // While disconnected the timer keeps running, and the next tick tries again.
                if (!IsConnected || Communication == null)
                {
                    Console.WriteLine("RETRY: Kablolu cihaz bagli degil.");
                    return;
                }

                Console.WriteLine("KABLOLU BEKLEYEN SATIS YENIDEN GONDERILIYOR => " + basketId);

                // The return value is only logged. Whether the resend succeeded is learned later
                // from type 1, 3 or 9 callbacks.
                int sendResult = Communication.sendBasket(basketJson);

                Console.WriteLine("KABLOLU RETRY sendBasket SONUCU => " + sendResult);
            }
            catch (Exception ex)
            {
                Console.WriteLine("KABLOLU RETRY HATASI => " + ex.Message);
            }
            finally
            {
                // Runs even after an exception, so the guard flag can never stay set and block
                // later ticks.
                lock (_wiredRetryLock)
                {
                    _wiredRetrySending = false;
                }
            }
        }

        /// <summary>
        /// Disposes the timer and clears the sending flag under the retry lock. It is safe to call
        /// when no timer exists, and it leaves the pending basket in place.
        /// </summary>
        public static void StopWiredPendingRetry()
        {
            lock (_wiredRetryLock)
            {
                if (_wiredRetryTimer != null)
                {
                    _wiredRetryTimer.Dispose();
                    _wiredRetryTimer = null;
                }

                _wiredRetrySending = false;
            }

            Console.WriteLine("KABLOLU BEKLEYEN SATIS RETRY DURDURULDU.");
        }

        /// <summary>
        /// Does nothing if a timer already exists. Otherwise the first tick comes after 2000 ms and
        /// then every 2000 ms until StopWiredPendingRetry runs.
        /// </summary>
        public static void StartWiredPendingRetry()
        {
            lock (_wiredRetryLock)
            {
                if (_wiredRetryTimer != null)
                {
                    Console.WriteLine("KABLOLU BEKLEYEN SATIS RETRY ZATEN CALISIYOR.");
                    return;
                }

                Console.WriteLine("KABLOLU BEKLEYEN SATIS RETRY BASLATILDI.");

                _wiredRetryTimer = new System.Threading.Timer(
                    RetryWiredPendingSale,
                    null,
                    2000,
                    2000
                );
            }
        }

        /// <summary>
        /// Creates the tray icon once. If creation throws, the field may stay null and the next
        /// call tries again.
        /// </summary>
        public static void BildirimSisteminiHazirla()
        {
            if (_notifyIcon != null)
                return;

            try
            {
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                _notifyIcon.Text = "Renrelix ÖKC Bridge";
                _notifyIcon.Visible = true;

                // Uses the running executable's own icon as the tray icon.
                _notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                    System.Windows.Forms.Application.ExecutablePath
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine("NotifyIcon hazırlanamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Only one wired sale can be pending at a time. For example, while "A" is pending,
        /// SetWiredPendingSale("B", ...) returns false and "A" stays. A null id or JSON is stored
        /// as an empty string, and a blank id leaves the slot counted as free.
        /// </summary>
        public static bool SetWiredPendingSale(string basketId, string basketJson)
        {
            lock (_wiredPendingLock)
            {
                if (!string.IsNullOrWhiteSpace(_wiredPendingBasketId))
                {
                    Console.WriteLine("KABLOLU BEKLEYEN SATIS ZATEN VAR => " + _wiredPendingBasketId);
                    Console.WriteLine("YENI GONDERILMEK ISTENEN SATIS => " + basketId);
                    return false;
                }

                _wiredPendingBasketId = basketId ?? "";
                _wiredPendingBasketJson = basketJson ?? "";
                _wiredPendingTime = DateTime.Now;

                Console.WriteLine("KABLOLU BEKLEYEN SATIS KAYDEDILDI => " + _wiredPendingBasketId);
                return true;
            }
        }

        /// <summary>
        /// Both getters read under _wiredPendingLock, so the retry timer never sees an id from one
        /// sale paired with JSON from another write.
        /// </summary>
        public static string GetWiredPendingBasketId()
        {
            lock (_wiredPendingLock)
            {
                return _wiredPendingBasketId;
            }
        }

        public static string GetWiredPendingBasketJson()
        {
            lock (_wiredPendingLock)
            {
                return _wiredPendingBasketJson;
            }
        }

        /// <summary>
        /// A blank basketId clears the slot unconditionally. Otherwise the slot is cleared only
        /// when the ids match case-insensitively, so "abc" clears "ABC" but "xyz" leaves it. A
        /// final result for a different basket therefore keeps the pending sale.
        /// </summary>
        public static void ClearWiredPendingSale(string basketId)
        {
            lock (_wiredPendingLock)
            {
                if (string.IsNullOrWhiteSpace(basketId) ||
                    string.Equals(_wiredPendingBasketId, basketId, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("KABLOLU BEKLEYEN SATIS TEMIZLENDI => " + _wiredPendingBasketId);

                    _wiredPendingBasketId = "";
                    _wiredPendingBasketJson = "";
                    _wiredPendingTime = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Shows a five-second tray balloon, creating the icon first if needed. Every failure is
        /// swallowed and logged, so a notification problem never breaks a device callback.
        /// </summary>
        private static void WindowsBildirimiGoster(string baslik, string mesaj, System.Windows.Forms.ToolTipIcon ikon)
        {
            try
            {
                BildirimSisteminiHazirla(); // yukarıdaki fonksiyon

                if (_notifyIcon == null)
                    return;

                _notifyIcon.BalloonTipTitle = baslik;
                _notifyIcon.BalloonTipText = mesaj;
                _notifyIcon.BalloonTipIcon = ikon;
                _notifyIcon.ShowBalloonTip(5000);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Windows bildirimi gösterilemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads fiscal parameters from the device. It returns early when another load is running,
        /// when the device is disconnected, or when the JSON is empty, and the finally block still
        /// clears the guard flag in every case.
        /// </summary>
        public static void LoadFiscalInfo()
        {
            lock (_fiscalLock)
            {
                if (_loadingFiscalInfo)
                    return;

                _loadingFiscalInfo = true;
            }

            try
            {
                EnsureInitialized();

                if (!IsConnected)
                {
                    Console.WriteLine("LoadFiscalInfo: cihaz henüz bağlı değil.");
                    return;
                }

                string json = _communication.getFiscalInfo();

                Console.WriteLine("");
                Console.WriteLine("========== FISCAL INFO ==========");
                Console.WriteLine("Mali ID : " + FiscalId);
                Console.WriteLine("RAW JSON:");
                Console.WriteLine(json);
                Console.WriteLine("=================================");

                if (string.IsNullOrWhiteSpace(json))
                {
                    Console.WriteLine("LoadFiscalInfo: getFiscalInfo boş döndü.");
                    return;
                }

                // The sections and plus arrays become the shared lists. receiptLimit and
                // sectionCount are printed only.
                FiscalInfoRoot root = JsonConvert.DeserializeObject<FiscalInfoRoot>(json);

                // A null root or a missing array becomes an empty list, so callers can enumerate
                // Sections and PlusList without null checks after a load.
                Sections = root?.sections ?? new List<SectionInfo>();
                PlusList = root?.plus ?? new List<PlusInfo>();

                Console.WriteLine("");
                Console.WriteLine("========== FISCAL PARAMETERS ==========");
                Console.WriteLine("Mali ID       : " + FiscalId);
                Console.WriteLine("Fiş Limiti    : " + root.receiptLimit);
                Console.WriteLine("Kısım Sayısı  : " + root.sectionCount);

                if (Sections != null)
                {
                    // Sorting by sectionNo affects the log only. Sections keeps the order the
                    // device sent.
                    foreach (var sec in Sections.OrderBy(x => x.sectionNo))
                    {
                        Console.WriteLine(
                            "Kısım No: " + sec.sectionNo +
                            " | Ad: " + sec.name +
                            " | KDV: " + sec.taxPercent +
                            " | Limit: " + sec.limit
                        );
                    }
                }

                Console.WriteLine("=======================================");
                Console.WriteLine("PLU sayısı: " + PlusList.Count);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LoadFiscalInfo hata:");
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                // Reset under the same lock used for the check, so the next load can run even if
                // parsing threw.
                lock (_fiscalLock)
                {
                    _loadingFiscalInfo = false;
                }
            }
        }

        /// <summary>
        /// Records a final sale result from explicit arguments. It first parses rawJson for the
        /// other fields, such as paymentItems, receiptNo and zNo. A blank basketId is ignored.
        /// </summary>
        public static void SaveSaleResult(string basketId, int status, string message, string rawJson)
        {
            if (string.IsNullOrWhiteSpace(basketId))
                return;

            SaleCallbackResult saleResult = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(rawJson))
                {
                    saleResult = JsonConvert.DeserializeObject<SaleCallbackResult>(rawJson);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SATIS SONUC JSON AYRISTIRMA HATASI: " + ex.Message);
            }

            // Empty JSON or a parse failure falls back to an empty result, so an entry is still
            // stored.
            if (saleResult == null)
                saleResult = new SaleCallbackResult();

            // The arguments override any matching fields from the JSON. For example, status 5
            // gives completed true with success false, and only status 0 gives success true.
            saleResult.basketID = basketId;
            saleResult.status = status;
            saleResult.message = message;
            saleResult.completed = true;
            saleResult.success = status == 0;
            saleResult.rawJson = rawJson ?? "";
            saleResult.updateTime = DateTime.Now;

            // Guarantees a non-null paymentItems list, which the log line below counts.
            if (saleResult.paymentItems == null)
            {
                saleResult.paymentItems = new List<SalePaymentResult>();
            }

            lock (_saleResultLock)
            {
                SaleResults[basketId] = saleResult;
            }

            Console.WriteLine("SATIS SONUCU KAYDEDILDI => " + basketId +
                " | status=" + saleResult.status +
                " | success=" + saleResult.success +
                " | paymentCount=" + saleResult.paymentItems.Count +
                " | receiptNo=" + saleResult.receiptNo +
                " | zNo=" + saleResult.zNo +
                " | message=" + saleResult.message);
        }

        /// <summary>
        /// Overwrites any existing entry for this basket, even a completed one, with status 999 and
        /// completed false, so polling starts fresh. A blank id is ignored.
        /// </summary>
        public static void MarkSaleAsWaiting(string basketId)
        {
            if (string.IsNullOrWhiteSpace(basketId))
                return;

            lock (_saleResultLock)
            {
                SaleResults[basketId] = new SaleCallbackResult
                {
                    basketID = basketId,
                    message = "WAITING",
                    status = 999,
                    completed = false,
                    success = false,
                    rawJson = "",
                    updateTime = DateTime.Now
                };
            }
        }

        /// <summary>
        /// Shows a balloon only when the wireless state differs from the last one shown. The first
        /// call always shows. This uses its own state field, separate from the wired cable
        /// notifications.
        /// </summary>
        public static void KablosuzBaglantiBildirimiGoster(bool baglandi)
        {
            if (_sonBildirimDurumu.HasValue && _sonBildirimDurumu.Value == baglandi)
                return;

            if (baglandi)
            {
                WindowsBildirimiGoster(
                    "POS Kablosuz olarak başarı ile bağlandı",
                    " X30TR başarıLı.",
                    System.Windows.Forms.ToolTipIcon.Info
                );
            }
            else
            {
                WindowsBildirimiGoster(
                    "POS Kablosuz olarak bağlanamadı",
                    " X30TR Bağlı değil.",
                    System.Windows.Forms.ToolTipIcon.Warning
                );
            }

            _sonBildirimDurumu = baglandi;
        }

        /// <summary>
        /// Returns the stored object itself, not a copy. It returns null for a blank id or an
        /// unknown basket.
        /// </summary>
        public static SaleCallbackResult GetSaleResult(string basketId)
        {
            if (string.IsNullOrWhiteSpace(basketId))
                return null;

            lock (_saleResultLock)
            {
                if (SaleResults.ContainsKey(basketId))
                    return SaleResults[basketId];

                return null;
            }
        }

        /// <summary>
        /// Converts the amount to integer minor units. For example, 12.345 becomes 1234.5 and
        /// rounds away from zero to 1235, while 12.344 becomes 1234. An amount over
        /// int.MaxValue/100 makes the decimal-to-int cast throw OverflowException.
        /// </summary>
        public static int SendPayment(decimal amount, int type)
        {
            EnsureInitialized();

            int cents = (int)Math.Round(amount * 100, MidpointRounding.AwayFromZero);

            var payment = new
            {
                amount = cents,
                type = type
            };

            // Produces JSON such as {"amount":1235,"type":1}. The library's integer result is
            // returned unchanged to the caller.
            string paymentJson = JsonConvert.SerializeObject(payment);

            Console.WriteLine("300TR PAYMENT GONDERILIYOR:");
            Console.WriteLine(paymentJson);

            return _communication.sendPayment(paymentJson);
        }

        /// <summary>
        /// Same rounding as SendPayment, but with payment type fixed at 7 and an operatorId added
        /// to the JSON.
        /// </summary>
        public static int SendFoodCardPayment(decimal amount, int operatorId)
        {
            EnsureInitialized();

            // 300TR YEMEK KARTI BELGELI ODEME

            int cents = (int)Math.Round(amount * 100, MidpointRounding.AwayFromZero);

            var payment = new
            {
                amount = cents,
                type = 7,
                operatorId = operatorId
            };

            string paymentJson = JsonConvert.SerializeObject(payment);

            Console.WriteLine("YEMEK KARTI PAYMENT GONDERILIYOR:");
            Console.WriteLine(paymentJson);

            return _communication.sendPayment(paymentJson);
        }




        /// <summary>
        /// Voids the open receipt by sending the isVoid payload through the payment channel instead
        /// of a payment.
        /// </summary>
        public static int CancelCurrentReceipt300TR()
        {
            EnsureInitialized();

            Console.WriteLine("300TR ACIK FIS IPTAL GONDERILIYOR:");
            Console.WriteLine("{\"isVoid\": true}");

            return _communication.sendPayment("{\"isVoid\": true}");
        }

        /// <summary>
        /// Clears every payment flag before a new basket.
        /// </summary>
        public static void ResetPaymentState()
        {
            lock (_paymentLock)
            {
                LastBasketReady = false;
                LastPaymentReady = false;
                LastPaymentMessage = "";
                LastPaymentStatus = 999;
            }
        }

        /// <summary>
        /// Leaves LastBasketReady as it is, so an accepted basket stays accepted while the next
        /// payment reply is awaited.
        /// </summary>
        public static void ResetPaymentReady()
        {
            lock (_paymentLock)
            {
                LastPaymentReady = false;
                LastPaymentMessage = "";
                LastPaymentStatus = 999;
            }
        }

        /// <summary>
        /// Called by the library on connect and disconnect. It sets the connection fields, maps the
        /// device index to a display name, notifies on cable changes, and schedules a fiscal load.
        /// </summary>
        private static void DeviceStateCallback(bool connected, string id)
        {
            IsConnected = connected;
            FiscalId = id ?? "";

            // Captured before the name is overwritten, so a disconnect message can still name the
            // device that was lost.
            string oncekiCihaz = ActiveDeviceName;

            if (connected)
            {
                try
                {
                    // Index 0 and index 1 map to the two known device names, and any other value
                    // becomes a generic name. An exception leaves -1 and "Algılanamadı".
                    ActiveDeviceIndex = _communication.getActiveDeviceIndex();

                    if (ActiveDeviceIndex == 0)
                        ActiveDeviceName = "X30TR";
                    else if (ActiveDeviceIndex == 1)
                        ActiveDeviceName = "300TR";
                    else
                        ActiveDeviceName = "Bilinmeyen Cihaz";
                }
                catch (Exception ex)
                {
                    ActiveDeviceIndex = -1;
                    ActiveDeviceName = "Algılanamadı";
                    Console.WriteLine("ActiveDeviceIndex alınamadı: " + ex.Message);
                }
            }
            else
            {
                ActiveDeviceIndex = -1;
                ActiveDeviceName = "Bağlı değil";
            }

            // True on the first callback or whenever the connection flag flips. Repeated identical
            // states produce no balloon.
            bool kabloDurumuDegisti =
                !_oncekiBildirilenKabloDurumu.HasValue ||
                _oncekiBildirilenKabloDurumu.Value != connected;

            if (kabloDurumuDegisti)
            {
                if (connected)
                {
                    WindowsBildirimiGoster(
                        "POS cihazı Kablolu bağlandı",
                        ActiveDeviceName + " başarıyla Çalıştı.",
                        System.Windows.Forms.ToolTipIcon.Info
                    );
                }
                else
                {
                    // Falls back to a generic device label when the previous name was empty or one
                    // of the placeholder values, rather than naming a device that was never
                    // identified.
                    string cihazSinifi = string.IsNullOrWhiteSpace(oncekiCihaz) ||
                                         oncekiCihaz == "Bilinmiyor" ||
                                         oncekiCihaz == "Bağlı değil"
                                         ? "ÖKC cihazı"
                                         : oncekiCihaz;

                    WindowsBildirimiGoster(
                        "POS bağlantısı kesildi",
                        cihazSinifi + " bağlantısı kesildi. Kabloları kontrol ediniz.",
                        System.Windows.Forms.ToolTipIcon.Warning
                    );
                }

                // Updated only after a notification, so a suppressed duplicate never changes the
                // stored state.
                _oncekiBildirilenKabloDurumu = connected;
            }

            Console.WriteLine("");
            Console.WriteLine("************ DEVICE STATE ************");
            Console.WriteLine("Cihaz bagli mi     : " + connected);
            Console.WriteLine("FiscalId           : " + FiscalId);
            Console.WriteLine("ActiveDeviceIndex  : " + ActiveDeviceIndex);
            Console.WriteLine("Aktif Cihaz        : " + ActiveDeviceName);
            Console.WriteLine("Saat               : " + DateTime.Now.ToString("HH:mm:ss.fff"));
            Console.WriteLine("*************************************");
            Console.WriteLine("");

            // ÖNEMLİ: Cihaz bağlandığı anda fiscal bilgileri biraz gecikmeyle çek.
            if (connected && !string.IsNullOrWhiteSpace(FiscalId))
            {
                // Runs only when connected with a non-empty FiscalId. A background task waits 1000
                // ms before LoadFiscalInfo, so the callback thread is not blocked, and
                // LoadFiscalInfo's own guard drops overlapping loads.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        System.Threading.Thread.Sleep(1000);

                        Console.WriteLine("Cihaz bağlantısı tamamlandı. Fiscal bilgiler çekiliyor...");
                        LoadFiscalInfo();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Fiscal bilgi otomatik çekme hatası: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Dispatches device replies by type: 1 is the basket reply, 10 the first payment reply, 9
        /// means the device is not on the sale screen, and 3 is the final receipt. Every type is
        /// logged, and any other type is then ignored.
        /// </summary>
        private static void SerialCallback(int type, string value)
        {
            Console.WriteLine("====================================");
            Console.WriteLine("TOKEN CALLBACK GELDI");
            Console.WriteLine("Tarih: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Console.WriteLine("Type : " + type);
            Console.WriteLine("Value:");
            Console.WriteLine(value ?? "");
            Console.WriteLine("====================================");

            // =====================================================
            // SEPET CEVAP SONUCU
            // Burada ödeme gönderme, sadece basketReady güncelle.
            // =====================================================
            if (type == 1)
            {
                try
                {
                    // A missing status becomes -1. A non-numeric status makes the cast throw,
                    // which lands in the catch below.
                    dynamic r = JsonConvert.DeserializeObject(value ?? "");
                    int status = r != null && r.status != null ? (int)r.status : -1;
                    string message = r != null && r.message != null ? r.message.ToString() : "";

                    lock (_paymentLock)
                    {
                        LastPaymentStatus = status;
                        LastPaymentMessage = message;
                        // The basket counts as ready only with status 0. Any other status leaves
                        // it not ready and keeps its message for callers.
                        LastBasketReady = status == 0;
                    }

                    // An accepted basket is being paid on the device, so retry stops here; a later
                    // type 9 starts it again.
                    if (status == 0)
                        StopWiredPendingRetry();

                    Console.WriteLine("300TR BASKET CEVAP / TYPE 1 => " +
                        "status=" + status +
                        " message=" + message);
                }
                catch
                {
                    // Unparseable JSON marks the basket not ready, with status -1 and the raw text
                    // as the message.
                    lock (_paymentLock)
                    {
                        LastBasketReady = false;
                        LastPaymentStatus = -1;
                        LastPaymentMessage = value ?? "";
                    }
                }
            }

            // =====================================================
            // PAYMENT ILK CEVAP
            // type 10 = sendPayment ilk callback
            // =====================================================
            else if (type == 10)
            {
                try
                {
                    // Parsed the same way as type 1, with -1 for a missing status.
                    dynamic r = JsonConvert.DeserializeObject(value ?? "");
                    int status = r != null && r.status != null ? (int)r.status : -1;
                    string message = r != null && r.message != null ? r.message.ToString() : "";

                    lock (_paymentLock)
                    {
                        // Set to true for every reply, failures included, so callers waiting on
                        // this flag must also check LastPaymentStatus.
                        LastPaymentReady = true;
                        LastPaymentStatus = status;
                        LastPaymentMessage = message;
                    }

                    // Başarısız ödeme cevabı sepet için nihai sonuç olarak kaydedilir.
                    if (status != 0)
                    {
                        // A failure becomes a completed, unsuccessful SaleResults entry only when
                        // the reply names a basket, so anyone polling that basket stops waiting.
                        string failBasketId = r != null && r.basketID != null ? r.basketID.ToString() : "";

                        if (!string.IsNullOrWhiteSpace(failBasketId))
                        {
                            lock (_saleResultLock)
                            {
                                SaleResults[failBasketId] = new SaleCallbackResult
                                {
                                    basketID = failBasketId,
                                    message = message,
                                    status = status,
                                    completed = true,
                                    success = false,
                                    rawJson = value ?? "",
                                    updateTime = DateTime.Now
                                };
                            }

                            Console.WriteLine("ODEME BASARISIZ FINAL KAYDEDILDI => " + failBasketId);
                        }

                        Console.WriteLine("ODEME BASARISIZ FINAL KAYDEDILDI => " + r.basketID);
                    }

                    Console.WriteLine("300TR PAYMENT CEVAP / TYPE 10 => status=" + status +
                        " message=" + message);
                }
                catch
                {
                    // Even an unparseable reply marks payment as answered, with status -1, so
                    // waiters are released.
                    lock (_paymentLock)
                    {
                        LastPaymentReady = true;
                        LastPaymentStatus = -1;
                        LastPaymentMessage = value ?? "";
                    }

                    Console.WriteLine("300TR PAYMENT CEVAP PARSE EDILEMEDI => " + value);
                }
            }

            // =====================================================
            // CIHAZ SATIS EKRANINDA DEGIL
            // type 9
            // Burada bekleyen sepet SİLİNMEZ.
            // Çünkü cihaz satış ekranına dönünce tekrar gönderilebilir.
            // =====================================================
            else if (type == 9)
            {
                // The pending basket is deliberately kept. If one exists, both the payment flags
                // and its SaleResults entry move to status 9, not completed. The retry timer is
                // started either way, and with no basket its first tick stops it again.
                string bekleyenSepetId = GetWiredPendingBasketId();

                Console.WriteLine("TYPE 9 GELDI. BEKLEYEN BASKET ID => " + bekleyenSepetId);

                // Sepet korunur, retry sonraki müsait anda tekrar dener.
                if (!string.IsNullOrWhiteSpace(bekleyenSepetId))
                {
                    Console.WriteLine("SEPET TAMAMLANMADI VE SILINMEDI.");
                    Console.WriteLine("CIHAZ SATIS EKRANINA DONDUKTEN SONRA BEKLEYEN SEPET YENIDEN GONDERILEBILIR.");

                    lock (_paymentLock)
                    {
                        LastBasketReady = false;
                        LastPaymentReady = false;
                        LastPaymentStatus = 9;
                        LastPaymentMessage = "Cihaz satış ekranında değil. Bekleyen sepet korunuyor.";
                    }

                    lock (_saleResultLock)
                    {
                        // Replaces any earlier entry for this basket, including a waiting one, so
                        // pollers see the sale-screen message.
                        SaleResults[bekleyenSepetId] = new SaleCallbackResult
                        {
                            basketID = bekleyenSepetId,
                            status = 9,
                            completed = false,
                            success = false,
                            message = "Cihaz satış ekranında değil. Lütfen ÖKC'yi satış ekranına getiriniz.",
                            rawJson = value ?? "",
                            updateTime = DateTime.Now
                        };
                    }

                    Console.WriteLine("SATIS DURUMU GUNCELLENDI => status=9 | completed=false | CIHAZ SATIS EKRANINDA DEGIL");
                }
                else
                {
                    Console.WriteLine("TYPE 9 GELDI ANCAK ESLESECEK BEKLEYEN SATIS YOK.");
                }

                // Retry, bekleyen sepet cihazca kabul edilene kadar dener.
                StartWiredPendingRetry();
            }

            // =====================================================
            // NIHAI FIS SONUCU
            // type 3
            // =====================================================
            else
            {
                // Only type 3 continues, and a blank value is ignored.
                if (type != 3)
                    return;

                if (string.IsNullOrWhiteSpace(value))
                    return;

                try
                {
                    // The device JSON fills the whole result object, including paymentItems,
                    // receiptNo and zNo.
                    var saleResult = JsonConvert.DeserializeObject<SaleCallbackResult>(value);

                    // Results without a basketID are dropped, because they cannot be matched to a
                    // waiting caller.
                    if (saleResult != null && !string.IsNullOrWhiteSpace(saleResult.basketID))
                    {
                        saleResult.rawJson = value;
                        saleResult.updateTime = DateTime.Now;
                        saleResult.completed = true;
                        // Success is recomputed from status, replacing any success value in the
                        // JSON.
                        saleResult.success = saleResult.status == 0;

                        lock (_saleResultLock)
                        {
                            SaleResults[saleResult.basketID] = saleResult;
                        }

                        // The timer stops before the slot is cleared. ClearWiredPendingSale
                        // removes the pending basket only when its id matches this result's.
                        StopWiredPendingRetry();
                        ClearWiredPendingSale(saleResult.basketID);

                        Console.WriteLine("SATIS SONUCU KAYDEDILDI => " + saleResult.basketID +
                            " | status=" + saleResult.status +
                            " | success=" + saleResult.success +
                            " | paymentCount=" + (saleResult.paymentItems != null ? saleResult.paymentItems.Count : 0) +
                            " | receiptNo=" + saleResult.receiptNo +
                            " | zNo=" + saleResult.zNo +
                            " | message=" + saleResult.message);

                        if (saleResult.paymentItems != null)
                        {
                            foreach (var pay in saleResult.paymentItems)
                            {
                                Console.WriteLine("ODEME => type=" + pay.type +
                                    " | description=" + pay.description +
                                    " | amount=" + pay.amount);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On a parse error nothing is stored, so the basket's previous SaleResults
                    // entry stays as it was.
                    Console.WriteLine("Callback parse hatasi:");
                    Console.WriteLine(ex.ToString());
                }
            }
        }
    }
}
