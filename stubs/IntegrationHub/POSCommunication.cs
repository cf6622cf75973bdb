// STAND-IN for the register maker's wired device SDK (namespace IntegrationHub). The SDK and the
// register are not to be had here, so this plain replacement keeps the calls the bridge makes.
// The register is described by okc-device.json beside the executable (sample: stubs/okc-device.json),
// read again on every call; without that file there is no register.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHub
{
    public class POSCommunication
    {
        public delegate void DeviceStateCallback(bool connected, string id);
        public delegate void SerialInCallback(int type, string value);

        private static readonly object instanceLock = new object();
        private static POSCommunication instance;

        private readonly object sync = new object();
        private readonly object scanLock = new object();
        private DeviceStateCallback deviceStateCallback;
        private SerialInCallback serialInCallback;
        private Timer portScan;
        private string reportedDevice = "";
        private Task callbacks = Task.FromResult(0);
        private int receiptNo;

        // The receipt a 300TR keeps open until its payments cover the items' total.
        private string openBasketID;
        private int openTotal;
        private List<JObject> openPayments;

        public static POSCommunication getInstance(string companyName)
        {
            lock (instanceLock)
            {
                return instance ?? (instance = new POSCommunication());
            }
        }

        public void setDeviceStateCallback(DeviceStateCallback callback)
        {
            deviceStateCallback = callback;

            // The port scan reports a register once it is found, and again whenever the device
            // file tells of another register or of none.
            if (portScan == null)
                portScan = new Timer(ScanPorts, null, 500, 500);
        }

        public void setSerialInCallback(SerialInCallback callback)
        {
            serialInCallback = callback;
        }

        public int sendBasket(string json)
        {
            JObject device = ReadDevice();
            if (device == null)
                return 0;

            JObject basket;
            try
            {
                basket = JObject.Parse(json);
            }
            catch (JsonException)
            {
                return -1;
            }

            string basketID = (string)basket["basketID"] ?? "";

            if (device.Value<bool?>("onSaleScreen") == false)
            {
                Callback(9, new JObject { ["basketID"] = basketID, ["message"] = "not on the sale screen" });
                return 1;
            }

            var items = basket["items"] as JArray ?? new JArray();
            int total = items.Sum(x => (int)Math.Round(x.Value<int>("price") * x.Value<int>("quantity") / 1000m))
                        + (basket.Value<int?>("amount") ?? 0);

            var payments = (basket["paymentItems"] as JArray ?? new JArray())
                .Select(x => new JObject
                {
                    ["type"] = x["type"],
                    ["description"] = x["description"] ?? "",
                    ["amount"] = x["amount"]
                })
                .ToList();

            Callback(1, new JObject { ["status"] = 0, ["basketID"] = basketID });

            lock (sync)
            {
                if (device.Value<int>("deviceIndex") == 1 && items.Count > 0 && Paid(payments) < total)
                {
                    openBasketID = basketID;
                    openTotal = total;
                    openPayments = payments;
                    return 1;
                }

                // An unpaid rest is taken as cash at the register.
                if (Paid(payments) < total)
                    payments.Add(new JObject { ["type"] = 1, ["description"] = "NAKIT", ["amount"] = total - Paid(payments) });

                // The customer pays at an X30TR for the device file's paySeconds before it prints.
                PrintReceipt(basketID, payments, 100 + 1000 * (device.Value<int?>("paySeconds") ?? 0));
            }

            return 1;
        }

        public int sendPayment(string json)
        {
            if (ReadDevice() == null)
                return 0;

            JObject payment;
            try
            {
                payment = JObject.Parse(json);
            }
            catch (JsonException)
            {
                return -1;
            }

            lock (sync)
            {
                if (openBasketID == null)
                    return 0;

                string basketID = openBasketID;

                if (payment.Value<bool?>("isVoid") == true)
                {
                    openBasketID = null;
                    Callback(3, new JObject { ["basketID"] = basketID, ["status"] = 1, ["message"] = "receipt cancelled" });
                    return 1;
                }

                int amount = payment.Value<int>("amount");
                int type = payment.Value<int>("type");

                if (amount > openTotal - Paid(openPayments))
                {
                    Callback(10, new JObject { ["status"] = 1, ["basketID"] = basketID, ["message"] = "payment larger than the open amount" });
                    return 1;
                }

                openPayments.Add(new JObject { ["type"] = type, ["description"] = type == 1 ? "NAKIT" : "KART", ["amount"] = amount });
                Callback(10, new JObject { ["status"] = 0, ["basketID"] = basketID, ["message"] = "payment accepted" });

                if (Paid(openPayments) >= openTotal)
                {
                    openBasketID = null;
                    PrintReceipt(basketID, openPayments);
                }
            }

            return 1;
        }

        public string getFiscalInfo()
        {
            JObject device = ReadDevice();
            return device?["fiscalInfo"]?.ToString(Formatting.None) ?? "";
        }

        public int getActiveDeviceIndex()
        {
            JObject device = ReadDevice();
            return device == null ? -1 : device.Value<int>("deviceIndex");
        }

        private void PrintReceipt(string basketID, List<JObject> payments, int delay = 100)
        {
            receiptNo++;

            Callback(3, new JObject
            {
                ["basketID"] = basketID,
                ["status"] = 0,
                ["message"] = "receipt printed",
                ["receiptNo"] = receiptNo,
                ["zNo"] = 1,
                ["paymentItems"] = new JArray(payments)
            }, delay);
        }

        private static int Paid(List<JObject> payments)
        {
            return payments.Sum(x => x.Value<int>("amount"));
        }

        // Callbacks come in order on another thread, as they do from the register's port.
        private void Callback(int type, JObject value, int delay = 100)
        {
            string text = value.ToString(Formatting.None);

            lock (sync)
            {
                callbacks = callbacks.ContinueWith(_ =>
                {
                    Thread.Sleep(delay);
                    serialInCallback?.Invoke(type, text);
                });
            }
        }

        private void ScanPorts(object state)
        {
            if (!Monitor.TryEnter(scanLock))
                return;

            try
            {
                JObject device = ReadDevice();
                string found = device == null ? "" : device["fiscalId"] + "/" + device["deviceIndex"];

                if (found == reportedDevice)
                    return;

                reportedDevice = found;
                deviceStateCallback?.Invoke(device != null, (string)device?["fiscalId"] ?? "");
            }
            finally
            {
                Monitor.Exit(scanLock);
            }
        }

        // The connected register, or null when the file is missing, unreadable or says it is not.
        private static JObject ReadDevice()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "okc-device.json");
                JObject device = JObject.Parse(File.ReadAllText(path));
                return device.Value<bool?>("connected") == true ? device : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
