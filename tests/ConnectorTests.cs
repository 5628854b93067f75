using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using EPiServer.Marketing.Connector.Pardot.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    public class ConnectorTests
    {
        [Fact]
        public void TestCredentialsLogsInOnlyWithTheAccountsCredentials()
        {
            var connector = StandIn.Connector();

            Assert.True(connector.TestCredentials(StandIn.Credentials()));
            // A wrong password must make TestCredentials return false rather than throw, because
            // Assert.False would fail on an exception.
            Assert.False(connector.TestCredentials(StandIn.Credentials(password: "wrong")));
            // The call with no argument must also log in, so the instance StandIn.Connector
            // returns has to carry working credentials of its own.
            Assert.True(connector.TestCredentials());
        }

        [Fact]
        public void DataSourceFieldsAreTheProspectFieldsAndTheCustomFields()
        {
            var connector = StandIn.Connector();

            // Assert.Single fails as well when more than one data source is offered, so the
            // prospect source must be the only one.
            var dataSource = Assert.Single(connector.GetDataSources());
            var fields = connector.GetDataSourceFields(dataSource.Id).Select(f => f.Name).ToList();

            Assert.Equal("Prospect", dataSource.Name);
            Assert.Contains("email", fields);
            Assert.Contains("Favorite_Color", fields);
            // The two custom fields are expected in different name forms: Favorite_Color by its
            // bare field id, Interests with the customField__Checkbox__ prefix, which is the name
            // a later test writes to before reading the bare name back.
            Assert.Contains("customField__Checkbox__Interests", fields);
            // Field ids must run 0, 1, 2, ... in list order, and asking with the literal id 0
            // checks that the prospect source answers to 0, which the host's
            // /forms/{instanceId}/datasources/0 route in HostTests relies on.
            Assert.Equal(Enumerable.Range(0, fields.Count).Select(i => (long)i), connector.GetDataSourceFields(0).Select(f => f.Id));
        }

        [Fact]
        public void CreateEntityUpdatesTheProspectWithTheSameEmailOnlyWhenUpdateEntityIsOn()
        {
            var email = Guid.NewGuid() + "@example.com";
            var updating = StandIn.Connector(updateEntity: true);
            var creating = StandIn.Connector(updateEntity: false);
            var dataSource = updating.GetDataSources().First();

            var id = updating.CreateEntity(dataSource, new Dictionary<string, string> { { "email", email }, { "first_name", "Ann" } });
            var sameId = updating.CreateEntity(dataSource, new Dictionary<string, string> { { "email", email }, { "first_name", "Anna" } });
            var newId = creating.CreateEntity(dataSource, new Dictionary<string, string> { { "email", email } });

            Assert.Equal(id, sameId);
            Assert.Equal("Anna", updating.GetEntity(dataSource, id).Fields["first_name"]);
            Assert.NotEqual(id, newId);
        }

        [Fact]
        public void GetEntityAndUpdateEntityWorkById()
        {
            var connector = StandIn.Connector();
            var dataSource = connector.GetDataSources().First();
            var id = connector.CreateEntity(dataSource, new Dictionary<string, string> { { "email", Guid.NewGuid() + "@example.com" } });

            connector.UpdateEntity(id, dataSource, new Dictionary<string, string>
            {
                { "email", "changed-" + id + "@example.com" }, { "customField__Checkbox__Interests", "golf, chess" }
            });
            var entity = connector.GetEntity(dataSource, id);

            Assert.Equal(id, entity.Id);
            Assert.Equal("changed-" + id + "@example.com", entity.Fields["email"]);
            Assert.Equal("golf,chess", entity.Fields["Interests"]);
            Assert.Throws<Episerver.Marketing.Connector.Common.Exceptions.EntityNotFoundException>(() => connector.GetEntity(dataSource, "999999"));
        }

        [Fact]
        public async System.Threading.Tasks.Task AnExpiredTokenIsRenewedAndTheCallRetried()
        {
            var connector = StandIn.Connector();
            var dataSource = connector.GetDataSources().First();
            var id = connector.CreateEntity(dataSource, new Dictionary<string, string> { { "email", Guid.NewGuid() + "@example.com" } });
            var authenticator = StandIn.Services.GetRequiredService<IAuthenticator>();
            // The token is read before the revoke so it can be compared with the one in use
            // afterwards.
            var oldToken = authenticator.Authenticate(connector.InstanceId).Access_Token;
            (await new HttpClient().PostAsync(StandIn.Url + "/services/oauth2/revoke",
                new FormUrlEncodedContent(new Dictionary<string, string> { { "token", oldToken } }))).EnsureSuccessStatusCode();

            Assert.Equal(id, connector.GetEntity(dataSource, id).Id);
            // Authenticate must now return the renewed token and not the revoked one.
            Assert.NotEqual(oldToken, authenticator.Authenticate(connector.InstanceId).Access_Token);
        }
    }
}
