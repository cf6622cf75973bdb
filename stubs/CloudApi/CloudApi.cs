// STAND-IN for the register maker's cloud API, which hands baskets on to the wireless register,
// and for the status page the bridge polls for a basket's final result. Neither can be reached
// here, so this plain replacement answers the calls the bridge and its Test form make, on
// 127.0.0.1: mono CloudApi.exe <port>. A basket is "printed" as soon as it is accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudApiStub
{
    public class CloudApi
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, JObject> receipts = new Dictionary<string, JObject>();
        private string callbackUrl = "";
        private int receiptNo;

        public static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5056") + "/";

            new CloudApi().Start(prefix);
            Console.WriteLine("Cloud API stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();

            var loop = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            });
            loop.IsBackground = true;
            loop.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            int code = 200;
            JObject answer;

            try
            {
                answer = Answer(context.Request, ref code);
            }
            catch (Exception ex)
            {
                code = 500;
                answer = new JObject { ["status"] = 999, ["description"] = ex.Message };
            }

            byte[] buffer = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        private JObject Answer(HttpListenerRequest request, ref int code)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string auth = request.Headers["Authorization"] ?? "";
            string terminal = request.Headers["terminal-id"] ?? "";

            if (path.EndsWith("/auth/token") && request.HttpMethod == "POST")
            {
                if (!HasClientCredentials(auth))
                    return Refuse(ref code, "Basic auth required");

                string token = Guid.NewGuid().ToString();
                lock (sync)
                {
                    tokens.Add(token);
                }
                return new JObject { ["result"] = new JObject { ["accessToken"] = token } };
            }

            if (path.EndsWith("/status"))
                return Status(request.QueryString["basketID"] ?? "");

            bool tokenIssued;
            lock (sync)
            {
                tokenIssued = auth.StartsWith("Bearer ") && tokens.Contains(auth.Substring(7));
            }

            if (!tokenIssued)
                return Refuse(ref code, "unknown or missing bearer token");

            // The webhook registration is the client's, not a terminal's: it needs no terminal-id.
            if (path.EndsWith("/v1/client-settings") && request.HttpMethod == "POST")
            {
                JObject settings = JObject.Parse(ReadBody(request));
                lock (sync)
                {
                    callbackUrl = (string)settings["callbackUrl"] ?? "";
                }
                return new JObject { ["status"] = 0, ["description"] = "callbackUrl saved", ["callbackUrl"] = callbackUrl };
            }

            if (string.IsNullOrWhiteSpace(terminal))
                return Refuse(ref code, "terminal-id header required");

            if (path.EndsWith("/v1/fiscal-parameters") && request.HttpMethod == "GET")
            {
                return new JObject
                {
                    ["status"] = 0,
                    ["result"] = new JObject
                    {
                        ["terminal"] = terminal,
                        ["sections"] = new JArray(
                            Section(1, 100),
                            Section(2, 1000),
                            Section(3, 2000))
                    }
                };
            }

            if (path.EndsWith("/v1/instant-basket") && request.HttpMethod == "POST")
                return Print(ReadBody(request));

            code = 404;
            return new JObject { ["status"] = 404, ["description"] = "no such call: " + path };
        }

        private JObject Print(string body)
        {
            JObject basket;
            try
            {
                basket = JObject.Parse(body);
            }
            catch (JsonException ex)
            {
                return new JObject { ["status"] = 1, ["description"] = "basket could not be read: " + ex.Message };
            }

            var items = basket["items"] as JArray ?? new JArray();
            if (items.Count > 150)
                return new JObject { ["status"] = 1108, ["description"] = "more than 150 items" };

            var payments = basket["paymentItems"] as JArray ?? new JArray();
            string basketID = (string)basket["basketID"] ?? "";

            lock (sync)
            {
                receiptNo++;
                receipts[basketID] = new JObject
                {
                    ["status"] = 0,
                    ["message"] = (basket.Value<bool?>("isVoid") == true ? "return " : "") + "receipt printed",
                    ["receiptNo"] = receiptNo,
                    ["zNo"] = 1,
                    ["paymentCount"] = payments.Count,
                    ["paymentItems"] = payments,
                    ["UUID"] = Guid.NewGuid().ToString(),
                    ["invoiceID"] = basket.Value<bool?>("createInvoice") == true ? "INV" + receiptNo.ToString("D9") : ""
                };
            }

            Console.WriteLine("Printed receipt " + receiptNo + " for basket " + basketID +
                              " (documentType " + basket["documentType"] + ", " + items.Count + " items)");
            return new JObject { ["status"] = 0, ["description"] = "basket sent to the register" };
        }

        private JObject Status(string basketID)
        {
            lock (sync)
            {
                JObject receipt;
                if (!receipts.TryGetValue(basketID, out receipt))
                    return new JObject { ["found"] = false };

                return new JObject
                {
                    ["found"] = true,
                    ["data"] = new JObject { ["data"] = new JObject { ["data"] = receipt } }
                };
            }
        }

        private static bool HasClientCredentials(string auth)
        {
            if (!auth.StartsWith("Basic "))
                return false;

            try
            {
                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':');
                return pair.Length == 2 && pair.All(x => x.Length > 0);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static JObject Refuse(ref int code, string description)
        {
            code = 401;
            return new JObject { ["status"] = 401, ["description"] = description };
        }

        private static JObject Section(int sectionNo, int taxPercent)
        {
            return new JObject
            {
                ["sectionNo"] = sectionNo,
                ["name"] = "KDV " + taxPercent / 100,
                ["taxPercent"] = taxPercent,
                ["limit"] = 0
            };
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
