/*
 * Checks the bridge's startup and HTTP surface: the mode it picks at startup, /health, the
 * satisdurum lookup, how the posting endpoints refuse bad requests, and how the settings file is
 * recreated. Most checks use the shared Bridge helper, whose Get and Post take the expected status
 * code as their last number. StartProgram instead runs the real executable and polls /health, so
 * these tests need the program built in Bridge.Folder. Bridge.Device sets which register answers;
 * null leaves none.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Renrelix.OKC.Bridge.Models;
using Renrelix.OKC.Bridge.Services;
using Xunit;

namespace Renrelix.OKC.Bridge.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_picks_wired_mode_when_a_register_answers_and_wireless_without_one()
        {
            // With register 0 answering, the started program must print the wired mode line and
            // report pos_connected true.
            Bridge.Device(0);
            JObject health = StartProgram("Mod: WIRED");
            Assert.True((bool)health["pos_connected"]);

            // With no register it must fall back to the wireless line. Each StartProgram call
            // kills its own process, so this second start finds port 5055 free again.
            Bridge.Device(null);
            health = StartProgram("Mod: WIRELESS");
            Assert.False((bool)health["pos_connected"]);
        }

        [Fact]
        public void Health_tells_whether_the_register_is_connected_and_its_fiscal_id()
        {
            Bridge.Device(0);

            JObject health = Bridge.Get("health");

            Assert.Equal("ok", (string)health["status"]);
            Assert.True((bool)health["pos_connected"]);
            // The fiscal id is compared as the fixed string that register 0 reports.
            Assert.Equal("JH0000012345", (string)health["fiscal_id"]);
        }

        [Fact]
        public void Satisdurum_needs_a_ref_and_answers_found_false_for_an_unknown_one()
        {
            // A request without a ref is refused with 400.
            Bridge.Get("api/satisdurum", 400);

            // An unknown ref is not an error: the reply parses and carries found false and
            // NOT_FOUND.
            JObject unknown = Bridge.Get("api/satisdurum?ref=NO-SUCH-SALE");

            Assert.False((bool)unknown["found"]);
            Assert.Equal("NOT_FOUND", (string)unknown["message"]);
        }

        [Fact]
        public void Posting_endpoints_refuse_other_methods_empty_bodies_and_bad_json()
        {
            // Both posting endpoints answer GET with 405. An empty body and a truncated JSON
            // object each give 400 with their own error text, so the checks match different
            // substrings.
            Assert.Contains("sadece POST", (string)Bridge.Get("api/satis", 405)["error"]);
            Assert.Contains("sadece POST", (string)Bridge.Get("api/caritahsilat", 405)["error"]);
            Assert.Contains("boş", (string)Bridge.Post("api/satis", "", 400)["error"]);
            Assert.Contains("JSON çözümlenemedi", (string)Bridge.Post("api/satis", "{ \"toplam\": ", 400)["error"]);
        }

        [Fact]
        public void Saved_settings_are_written_with_defaults_when_the_file_is_missing()
        {
            string path = Path.Combine(Bridge.Folder, "bridge-settings.json");
            Bridge.Start();
            // Start runs before the delete, so Load below must write the missing file itself, with
            // ClientId null and the default status URL.
            File.Delete(path);

            try
            {
                BridgeSettings settings = BridgeSettingsManager.Load();

                Assert.True(File.Exists(path));
                Assert.Null(settings.ClientId);
                Assert.Equal("https://renrelix.example/tokenx_status.php", settings.StatusUrl);
            }
            finally
            {
                // Writes the helper's settings back, so later tests that post sales without
                // bridgeSettings still find saved ones.
                BridgeSettingsManager.Save(Bridge.Settings());
            }
        }

        /// <summary>
        /// Runs the bridge as a user does, on its own port, until it answers /health.
        /// </summary>
        private static JObject StartProgram(string expectedLine)
        {
            // UseShellExecute must be false for standard output to be redirected.
            var start = new ProcessStartInfo("mono", "Renrelix.OKC.Bridge.exe")
            {
                WorkingDirectory = Bridge.Folder,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            var output = new StringBuilder();
            string health = null;

            using (var client = new HttpClient())
            using (Process program = Process.Start(start))
            {
                // Output lines arrive on another thread, so the buffer is locked both here and
                // when it is read after exit.
                program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginOutputReadLine();

                try
                {
                    // Polls /health until one request succeeds. A failure, such as a refused
                    // connection while the program is still starting, returns false so the poll
                    // tries again.
                    Bridge.Until(() =>
                    {
                        try
                        {
                            health = client.GetStringAsync("http://127.0.0.1:5055/health").Result;
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }, 30);
                }
                finally
                {
                    // Killing in finally stops the program even when polling gives up. The
                    // parameterless WaitForExit also waits for asynchronous output reading to
                    // finish, so the buffer is complete.
                    program.Kill();
                    program.WaitForExit();
                }
            }

            lock (output)
            {
                Assert.Contains(expectedLine, output.ToString());
            }
            // Returns the body of the one successful /health call for the caller's pos_connected
            // check.
            return JObject.Parse(health);
        }
    }
}
