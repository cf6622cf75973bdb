/*
 * A Windows Forms harness that calls a remote HTTP API directly through two buttons. The first
 * button loads saved settings and trades the client id and secret for an access token using Basic
 * auth. It keeps the token in _accessToken and then registers a callback with Bearer auth. The
 * second button needs that stored token and posts a fixed one-item basket under a fresh GUID. The
 * first button must succeed before the second will send anything.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Renrelix.OKC.Bridge.Models;
using Renrelix.OKC.Bridge.Server;
using Renrelix.OKC.Bridge.Services;

namespace Renrelix.OKC.Bridge
{
    public partial class Test : Form
    {
        /// <summary>
        /// An empty value means no token has been fetched yet, which the basket button checks
        /// before sending.
        /// </summary>
        private string _accessToken = "";

        public Test()
        {
            InitializeComponent();
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            try
            {
                BridgeSettings settings = BridgeSettingsManager.Load();
                string clientId = settings.ClientId;
                string clientSecret = settings.ClientSecret;

                // Basic credentials are the base64 of the UTF-8 text "id:secret", as the HTTP
                // Basic scheme requires.
                string auth = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Basic", auth);

                    // The token request has no body and depends only on the Authorization header.
                    var response = await client.PostAsync(
                        settings.TokenUrl,
                        null);

                    string json = await response.Content.ReadAsStringAsync();

                    dynamic obj = JsonConvert.DeserializeObject(json);
                    // A response without result.accessToken fails at run time on this dynamic
                    // access, and the catch below shows the error.
                    _accessToken = obj.result.accessToken.ToString();

                    MessageBox.Show("Token alındı:\n" + _accessToken.Substring(0, 30) + "...");

                    // This replaces the Basic header on the same client, so the callback
                    // registration sends the new token.
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", _accessToken);

                    string webhookJson = @"{
  ""callbackUrl"": ""https://renrelix.com/tokenx_callback.php""
}";

                    var webhookContent = new StringContent(webhookJson, Encoding.UTF8, "application/json");

                    // TrimEnd('/') keeps a single slash whether or not BaseUrl ends with one.
                    var webhookResponse = await client.PostAsync(
                        settings.BaseUrl.TrimEnd('/') + "/v1/client-settings",
                        webhookContent);

                    string webhookResult = await webhookResponse.Content.ReadAsStringAsync();

                    MessageBox.Show("Webhook sonucu:\n" + webhookResult);
                }
            }
            catch (Exception ex)
            {
                // PostAsync does not throw on error status codes, so this catch only shows
                // network, parsing and similar exceptions.
                MessageBox.Show(ex.ToString());
            }
        }

        private async void buttonBasketGonder_Click(object sender, EventArgs e)
        {
            try
            {

                if (string.IsNullOrWhiteSpace(_accessToken))
                {
                    MessageBox.Show("Önce Token Al butonuna basmalısın.");
                    return;
                }

                string accessToken = _accessToken;
                BridgeSettings settings = BridgeSettingsManager.Load();

                // A new client is built on each click, so the headers set below belong only to
                // this request.
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                          new AuthenticationHeaderValue("Bearer", accessToken);

                    client.DefaultRequestHeaders.Add(
                        "terminal-id",
                        settings.TerminalId);

                    client.DefaultRequestHeaders.Add(
                        "x-application-resource",
                        "RENRELIX");

                    // A fresh GUID on each click gives every posted basket a distinct basketID.
                    string basketID = Guid.NewGuid().ToString();

                    // The GUID holds only hex digits and hyphens, so joining it into the JSON text
                    // needs no escaping; the payment amount equals the item price.
                    string json = @"
{
  ""basketID"": """ + basketID + @""",
  ""items"": [
    {
      ""name"": ""Test Urun"",
      ""price"": 10000,
      ""sectionNo"": 1,
      ""taxPercent"": 1000,
      ""quantity"": 1000
    }
  ],
  ""paymentItems"": [
    {
      ""amount"": 10000,
      ""type"": 1
    }
  ]
}";

                    var content = new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                    var response = await client.PostAsync(
                        settings.BaseUrl.TrimEnd('/') + "/v1/instant-basket",
                        content);

                    string result = await response.Content.ReadAsStringAsync();

                    // The raw response body is shown whatever the status code, because nothing
                    // checks for success.
                    MessageBox.Show(result);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
    }
}
