/*
 * Runs end-to-end tests against the WebForms Settings admin page. A class fixture starts the page
 * in a child server process on a free loopback port, waits until it answers and kills it after the
 * tests. Each test fetches the page, builds a postback from its hidden fields plus a set of valid
 * credentials, posts it and checks the HTML against strings from LocalizationService. Reading
 * StandIn.Url first starts the Pardot server and sets its URL variable in this process, which the
 * child inherits, so the page can log in against it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Framework.Localization;
using Xunit;

namespace Tests
{
    /// <summary>Serves the WebForms admin screen under Mono with src/WebForms/serve, pointed at the Pardot stand-in.</summary>
    public sealed class ScreenFixture : IDisposable
    {
        private readonly Process _server;

        public ScreenFixture()
        {
            // Forces StandIn to start before the child process is launched, so the server URL
            // variable is already in the environment it inherits.
            _ = StandIn.Url;
            // Binding port 0 lets the OS pick a free port; the listener is stopped right away so
            // the child can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var root = AppContext.BaseDirectory;
            // Walks up from the test output folder to the folder holding Pardot.sln; if none
            // exists, GetDirectoryName eventually returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "Pardot.sln")))
            {
                root = Path.GetDirectoryName(root);
            }

            _server = Process.Start(new ProcessStartInfo("bash", $"{Path.Combine(root, "src/WebForms/serve")} {port}") { RedirectStandardError = true });
            // Standard error is read and discarded, so a full pipe buffer cannot stall the child.
            _server.ErrorDataReceived += (_, _) => { };
            _server.BeginErrorReadLine();
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(120) };
            // Polls up to 120 times, half a second apart; connection failures count as not ready,
            // and each request may itself wait up to the 120-second client timeout.
            for (var tries = 0; tries < 120; tries++)
            {
                try
                {
                    if (Client.GetAsync(Page).GetAwaiter().GetResult().IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (HttpRequestException)
                {
                }

                Thread.Sleep(500);
            }

            throw new InvalidOperationException("The admin screen did not start.");
        }

        public const string Page = "/Views/Admin/Settings.aspx";

        public HttpClient Client { get; }

        /// <summary>
        /// Kills the bash process together with everything it started.
        /// </summary>
        public void Dispose() => _server.Kill(entireProcessTree: true);
    }

    public class ScreenTests : IClassFixture<ScreenFixture>
    {
        private readonly HttpClient _client;

        public ScreenTests(ScreenFixture screen) => _client = screen.Client;

        private static string Text(string key) => LocalizationService.Current.GetString(key);

        /// <summary>
        /// Matches the exact name-then-id attribute order the page renders; if no input matches,
        /// the empty group value is returned.
        /// </summary>
        private static string Hidden(string page, string name) => Regex.Match(page, $"name=\"{name}\" id=\"{name}\" value=\"([^\"]*)\"").Groups[1].Value;

        /// <summary>Loads a new instance's screen and clicks Save with the given fields over good ones.</summary>
        private async Task<(string Page, string InstanceId)> Save(Dictionary<string, string> fields)
        {
            var page = await _client.GetStringAsync(ScreenFixture.Page);
            // The prefix is whatever precedes uxSave in the button's name; every field is sent
            // under it so the server maps each value to its control.
            var prefix = Regex.Match(page, "name=\"([^\"]*)uxSave\"").Groups[1].Value;
            var values = new Dictionary<string, string>
            {
                ["uxConnectorName"] = "Pardot " + Guid.NewGuid(), ["uxEmail"] = StandIn.Email, ["uxPassword"] = StandIn.Password,
                ["uxToken"] = StandIn.Token, ["uxConsumerKey"] = StandIn.ConsumerKey, ["uxConsumerSecret"] = StandIn.ConsumerSecret,
                ["uxPardotBusinessUnitId"] = StandIn.BusinessUnitId, ["uxApiVersion"] = "4", ["uxUpdateEntity"] = "true",
                ["uxSalesforceAccountType"] = "false", ["uxPardotAccountType"] = "false", ["uxSave"] = "Save"
            };
            // Entries in fields override or add to the defaults, so a test changes one value and
            // keeps the rest valid.
            foreach (var field in fields)
            {
                values[field.Key] = field.Value;
            }

            var form = new Dictionary<string, string>();
            // __VIEWSTATE and __EVENTVALIDATION are echoed back so WebForms accepts the postback,
            // and instanceId ties the save to this page's instance.
            foreach (var name in new[] { "__VIEWSTATE", "__EVENTVALIDATION", "instanceId" })
            {
                form[name] = Hidden(page, name);
            }

            foreach (var value in values)
            {
                form[prefix + value.Key] = value.Value;
            }

            var response = await _client.PostAsync(ScreenFixture.Page, new FormUrlEncodedContent(form));
            // The instance id returned is the one sent in the form, taken from the first load, not
            // parsed from the response.
            return (await response.Content.ReadAsStringAsync(), form["instanceId"]);
        }

        private Task<string> Reload(string instanceId) => _client.GetStringAsync(ScreenFixture.Page + "?instanceId=" + instanceId);

        [Fact]
        public async Task TheScreenRendersWithItsLocalizedLabels()
        {
            var page = await _client.GetStringAsync(ScreenFixture.Page);

            // With no instanceId in the query, the page shows the description for a new instance.
            Assert.Contains(Text("/episerver/pardot/admin/newcontroldescription"), page);
            Assert.Contains(">" + Text("/episerver/pardot/admin/token") + "</label>", page);
            Assert.Contains(">" + Text("/episerver/pardot/admin/liUpdateExistingEntity") + "</option>", page);
        }

        [Fact]
        public async Task AGoodSaveIsStoredAndReloadedForItsInstance()
        {
            var (page, instanceId) = await Save(new Dictionary<string, string>());
            var reloaded = await Reload(instanceId);

            Assert.Contains(Text("/episerver/pardot/admin/savesuccessfull"), page);
            // A stored instance reloads with the existing-instance description, the saved email
            // and version 4 selected.
            Assert.Contains(Text("/episerver/pardot/admin/controldescription"), reloaded);
            Assert.Contains($"value=\"{StandIn.Email}\"", reloaded);
            Assert.Contains("<option selected=\"selected\" value=\"4\">", reloaded);
        }

        [Fact]
        public async Task AnEmptyFieldOrAFailedLoginIsShownAndNothingIsStored()
        {
            // A whitespace-only token counts as empty, while a wrong password passes the field
            // checks and fails only at login.
            var (empty, emptyId) = await Save(new Dictionary<string, string> { ["uxToken"] = " " });
            var (refused, refusedId) = await Save(new Dictionary<string, string> { ["uxPassword"] = "wrong" });

            Assert.Matches("id=\"[^\"]*tokenRequired\">\\* " + Text("/episerver/marketing/connectors/common/required") + "<", empty);
            // The email validator, which passes, renders only its asterisk, while the failing
            // token validator also shows the localized required message.
            Assert.Matches("id=\"[^\"]*emailRequired\">\\*<", empty);
            // Field validation stops the save before any login, so no authentication error
            // appears.
            Assert.DoesNotContain(Text("/episerver/pardot/admin/errorauthenticating"), empty);
            Assert.Contains(Text("/episerver/pardot/admin/errorauthenticating"), refused);
            // Neither failed save stored anything: both instances still reload as new.
            Assert.Contains(Text("/episerver/pardot/admin/newcontroldescription"), await Reload(emptyId));
            Assert.Contains(Text("/episerver/pardot/admin/newcontroldescription"), await Reload(refusedId));
        }
    }
}
