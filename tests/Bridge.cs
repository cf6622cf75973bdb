/*
 * Test harness that starts one CloudApi server and the bridge's HTTP server on loopback ports,
 * then drives them with JSON over HttpClient. Start is guarded by a lock and the url field, so
 * every helper that reaches Url or Start shares that single setup. Device rewrites okc-device.json
 * to change what the register reports and waits until TokenBridgeService has taken in the change.
 * Until polls a condition every 100 ms and fails the test when time runs out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CloudApiStub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renrelix.OKC.Bridge.Models;
using Renrelix.OKC.Bridge.Server;
using Renrelix.OKC.Bridge.Services;
using Xunit;

namespace Renrelix.OKC.Bridge.Tests
{
    /// <summary>
    /// One bridge for the whole run, joined as Program.Main joins it: the register link, then the
    /// HTTP server, here on free loopback ports, with the cloud stand-in beside it.
    /// </summary>
    internal static class Bridge
    {
        private static readonly object startLock = new object();
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private static string url;
        private static string cloudUrl;

        /// <summary>
        /// Two lines, 40 × 1 and 30 × 2, whose toplam values add up to 100, the total Sale writes.
        /// </summary>
        public const string TwoItems =
            "\"urunler\":[" +
            "{\"barkod\":\"8690000000011\",\"urunAdi\":\"Çay\",\"satisFiyat\":40,\"miktar\":1,\"toplam\":40,\"kdvOrani\":10}," +
            "{\"barkod\":\"8690000000028\",\"urunAdi\":\"Şeker\",\"satisFiyat\":30,\"miktar\":2,\"toplam\":60,\"kdvOrani\":20}]";

        public static string Folder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A sale of the two sample items for 100 with the given payment fields, and the bridge
        /// settings when some are given.
        /// </summary>
        public static string Sale(string refNo, string payments, BridgeSettings settings = null)
        {
            // payments must be one or more bare JSON members, such as "nakitTutar":100. They are
            // spliced between toplam and the item list.
            return "{\"odemeRefNo\":\"" + refNo + "\",\"toplam\":100," + payments + "," + TwoItems +
                   (settings == null ? "" : ",\"bridgeSettings\":" + JsonConvert.SerializeObject(settings)) + "}";
        }

        public static string NewRef()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Each request helper builds its address from this, so the first request also starts the
        /// bridge.
        /// </summary>
        public static string Url
        {
            get
            {
                Start();
                return url;
            }
        }

        public static void Start()
        {
            lock (startLock)
            {
                // url is assigned only after the CloudApi server runs and the settings file is
                // saved, so a non-null value means setup has already happened.
                if (url != null)
                    return;

                // Must come before Settings(), because each URL in the settings is built from
                // cloudUrl.
                cloudUrl = "http://127.0.0.1:" + FreePort() + "/";
                new CloudApi().Start(cloudUrl);
                // The settings are written to disk before EnsureInitialized runs, and that call is
                // given null rather than settings.
                BridgeSettingsManager.Save(Settings());

                TokenBridgeService.EnsureInitialized(null);

                url = "http://127.0.0.1:" + FreePort() + "/";
                new OkcHttpServer(url).Start();
            }
        }

        public static BridgeSettings Settings()
        {
            // The credentials only need to be non-empty halves of the Basic pair the CloudApi
            // server checks.
            return new BridgeSettings
            {
                ClientId = "client",
                ClientSecret = "secret",
                TokenUrl = cloudUrl + "v1/auth/token",
                BaseUrl = cloudUrl,
                BasketUrl = cloudUrl + "v1/instant-basket",
                StatusUrl = cloudUrl + "status",
                TerminalId = "TERM0001",
                BranchId = "1"
            };
        }

        /// <summary>
        /// Writes the device stand-in's file from the shipped sample (no file for a null index) and
        /// waits until the bridge has taken the register's new state.
        /// </summary>
        public static void Device(int? deviceIndex, bool onSaleScreen = true, int paySeconds = 0)
        {
            Start();
            string path = Path.Combine(Folder, "okc-device.json");

            if (deviceIndex == null)
            {
                // Without the file the register reports no device, and the wait lasts until the
                // bridge sees the disconnect.
                File.Delete(path);
                Until(() => !TokenBridgeService.IsConnected);
                return;
            }

            JObject device = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "okc-device.sample.json")));
            device["deviceIndex"] = deviceIndex;
            device["onSaleScreen"] = onSaleScreen;
            device["paySeconds"] = paySeconds;
            File.WriteAllText(path, device.ToString());

            // Waiting for sections as well as connection and index means the fiscal info has also
            // been read, so a test can send at once.
            Until(() => TokenBridgeService.IsConnected &&
                        TokenBridgeService.ActiveDeviceIndex == deviceIndex &&
                        TokenBridgeService.Sections.Count > 0);
        }

        public static JObject Post(string path, string body, int expectedCode)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, Url + path)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            }, expectedCode);
        }

        public static JObject Get(string path, int expectedCode = 200)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, Url + path), expectedCode);
        }

        /// <summary>
        /// Polls /api/satisdurum until the sale's result is final.
        /// </summary>
        public static JObject FinalResult(string refNo)
        {
            JObject result = null;
            // The assignment inside the lambda keeps the last response, which is returned. A
            // response without completed makes the bool cast throw.
            Until(() => (bool)(result = Get("api/satisdurum?ref=" + refNo))["completed"]);
            return result;
        }

        public static void Until(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // Checked only after the condition fails, so a condition that is true on its first
                // call always passes.
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(100);
            }
        }

        private static JObject Send(HttpRequestMessage request, int expectedCode)
        {
            HttpResponseMessage response = client.SendAsync(request).Result;
            string text = response.Content.ReadAsStringAsync().Result;

            // The status code is checked before parsing, with the body in the failure message. An
            // empty body becomes an empty object.
            Assert.True(expectedCode == (int)response.StatusCode, (int)response.StatusCode + ": " + text);
            return text.Length == 0 ? new JObject() : JObject.Parse(text);
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system choose an unused port. The listener is
            // then stopped so the caller can bind that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
