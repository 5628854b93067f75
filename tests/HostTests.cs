using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Pardot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    /// <summary>Starts the host stand-in over the plug-in on a new SQLite database.</summary>
    public class HostFixture
    {
        public HostFixture()
        {
            // Reading StandIn.Url runs its getter before the host is built, so whatever StandIn
            // prepares on first use is in place before the host starts; the value itself is
            // discarded.
            _ = StandIn.Url;
            // A new file for each fixture means the schema update at start begins from an empty
            // database.
            Database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            // Port 0 lets the operating system pick a free port, and --Database is read by
            // Host.Build from configuration as the SQLite file name.
            App = Host.Build(new[] { "--urls", "http://127.0.0.1:0", "--Database", Database });
            App.StartAsync().GetAwaiter().GetResult();
            // The real address, with its chosen port, is known only after StartAsync, so it is
            // read from the server's address feature rather than from the arguments.
            Url = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        public WebApplication App { get; }
        public string Database { get; }
        public string Url { get; }
    }

    public class HostTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// The path is the host's protected-module route, module name then controller then action;
        /// each caller appends the connector id, and the admin page's link must contain exactly
        /// this string.
        /// </summary>
        private const string FormUrl = "/Episerver.Marketing.Connector.Pardot/PardotConnector/getconnectorform?connectorId=";
        private readonly HostFixture _host;
        private readonly HttpClient _client;

        public HostTests(HostFixture host)
        {
            _host = host;
            _client = new HttpClient { BaseAddress = new Uri(host.Url) };
        }

        /// <summary>
        /// A key missing from the language files comes back as the key itself, because
        /// GetString(key) passes the key as its own fallback.
        /// </summary>
        private static string Text(string key) => LocalizationService.Current.GetString(key);

        /// <summary>Loads the form as the admin page does and posts it back with the given fields.</summary>
        private async Task<HttpResponseMessage> Save(Dictionary<string, string> fields, bool withToken = true)
        {
            // The form is fetched again for every save, so each post carries the instance id and
            // antiforgery token of a freshly served form.
            var form = await _client.GetStringAsync(FormUrl + Constants.PardotConnectorId);
            // The instance id is scraped from the form's hidden input with a regex that expects
            // name, type and value in that order; if the markup differs the match fails and an
            // empty value is sent. The connector name gets a GUID so that every save has a name of
            // its own.
            var values = new Dictionary<string, string>
            {
                ["ConnectorId"] = Constants.PardotConnectorId.ToString(),
                ["ConnectorInstanceId"] = Regex.Match(form, "name=\"ConnectorInstanceId\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
                ["ConnectorName"] = "Pardot " + Guid.NewGuid(), ["Email"] = StandIn.Email, ["Password"] = StandIn.Password,
                ["Token"] = StandIn.Token, ["ConsumerKey"] = StandIn.ConsumerKey, ["ConsumerSecret"] = StandIn.ConsumerSecret,
                ["PardotBusinessUnitId"] = StandIn.BusinessUnitId, ["ApiVersion"] = "4", ["UpdateEntity"] = "true",
                ["IsSalesforceSandbox"] = "false", ["IsPardotDemo"] = "false"
            };
            if (withToken)
            {
                // The default HttpClient handler keeps cookies, so the antiforgery cookie set by
                // the GET above goes back with this post alongside the scraped token; leaving the
                // token out lets a test check that the post is refused.
                values["__RequestVerificationToken"] = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            }

            // Given fields are applied last and override the defaults, so a test can replace any
            // one of them, such as Password with "wrong" or Email with an empty string.
            foreach (var field in fields)
            {
                values[field.Key] = field.Value;
            }

            return await _client.PostAsync("/Episerver.Marketing.Connector.Pardot/pardotconnector/CreateOrUpdate", new FormUrlEncodedContent(values));
        }

        [Fact]
        public async Task TheFormIsServedForANewAndForASavedInstance()
        {
            var credentials = StandIn.Credentials();
            credentials.CredentialFields["Email"] = "saved@example.com";
            // The credentials are saved straight through the host's manager, without the form, to
            // give the admin page and the form a saved instance to show.
            _host.App.Services.GetRequiredService<IMarketingConnectorManager>().SaveConnectorCredentials(credentials);

            var page = await _client.GetStringAsync("/");
            var newForm = await _client.GetStringAsync(FormUrl + Constants.PardotConnectorId);
            var savedForm = await _client.GetStringAsync(FormUrl + Constants.PardotConnectorId + "&instanceId=" + credentials.ConnectorInstanceId);

            // With no instanceId the admin page finds no current instance, takes the first
            // connector type and builds "/" plus the attribute's FormUrl plus ?connectorId=, so
            // the page must contain this link with no instanceId part.
            Assert.Contains(FormUrl + Constants.PardotConnectorId, page);
            Assert.Contains(Text("/episerver/pardot/admin/description"), newForm);
            // A new form must make its own instance id and not reuse the saved one.
            Assert.DoesNotContain(credentials.ConnectorInstanceId.ToString(), newForm);
            Assert.Contains("value=\"saved@example.com\"", savedForm);
            Assert.Contains("value=\"" + credentials.ConnectorInstanceId + "\"", savedForm);
        }

        [Fact]
        public async Task CreateOrUpdateSavesOnlyCredentialsThatLogInAndCarryAToken()
        {
            var saved = await Save(new Dictionary<string, string> { ["ConnectorName"] = "Saved by the form" });
            var refused = await Save(new Dictionary<string, string> { ["Password"] = "wrong" });
            // An empty email must give a 400 with the localized save error, which differs from the
            // authentication error checked above.
            var empty = await Save(new Dictionary<string, string> { ["Email"] = "" });
            var withoutToken = await Save(new Dictionary<string, string>(), withToken: false);

            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // ApiVersion was posted as the text "4" and must be stored so that it reads back as
            // the integer 4.
            Assert.Contains(_host.App.Services.GetRequiredService<IMarketingConnectorManager>().GetAllConnectorCredentials(),
                c => c.ConnectorName == "Saved by the form" && c.GetIntegerValue("ApiVersion") == 4);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal(Text("/episerver/pardot/admin/errorauthenticating"), await refused.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Equal(Text("/episerver/pardot/admin/saveerror"), await empty.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadRequest, withoutToken.StatusCode);
        }

        [Fact]
        public void TheSchemaIsUpdatedAtStartAndThenUpToDate()
        {
            var options = new ConnectionStringOptions { Name = "EPiServerDB", ConnectionString = "Data Source=" + _host.Database };
            // Single also asserts that exactly one schema updater is registered; its status is
            // taken after the host's start-up update has run.
            var status = _host.App.Services.GetServices<ISchemaUpdater>().Single().GetStatus(new[] { options });

            using var connection = new SqliteConnection(options.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // The version row is read straight from the SQLite file the fixture named;
            // ExecuteScalar returns the first column of the first row.
            command.CommandText = "SELECT Version FROM tblMarketingConnectorVersion";
            Assert.Equal("4.1.0", command.ExecuteScalar());
            // The update at start must leave nothing pending, so a second start would skip the
            // update.
            Assert.False(status.IsDatabaseUpdateRequired);
        }

        [Fact]
        public async Task AFormSubmissionCreatesAProspect()
        {
            // The host resolves /forms/{instanceId} by looking the id up among the credentials its
            // own manager has saved, and First throws when none matches, so this test needs the
            // StandIn connector's instance to be visible to the host.
            var connector = StandIn.Connector();
            var email = Guid.NewGuid() + "@example.com";
            // Data source 0 is the prospect source, as ConnectorTests checks for the connector
            // directly.
            var forms = "/forms/" + connector.InstanceId + "/datasources/0";

            var fields = await _client.GetStringAsync(forms + "/fields");
            var create = await _client.PostAsync(forms + "/entities",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["Favorite_Color"] = "green" }));
            // The body is read as the id itself, which holds when CreateEntity returns a string,
            // since a minimal API writes a string result as plain text rather than JSON.
            var id = await create.Content.ReadAsStringAsync();

            Assert.Contains("Favorite_Color", fields);
            Assert.Equal(email, connector.GetEntity(connector.GetDataSources().First(), id).Fields["email"]);
            Assert.Equal("green", connector.GetEntity(connector.GetDataSources().First(), id).Fields["Favorite_Color"]);
        }
    }
}
