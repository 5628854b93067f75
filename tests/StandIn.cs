/*
 * Starts one in-process PardotServer on a loopback port the first time Url or Services is read,
 * publishes its address through an environment variable and runs the plug-in's initialization
 * engine over a fresh service collection, keeping the provider. Credentials builds a credential
 * set matching the server's configured login, and Connector saves such credentials through the
 * connector manager before creating a PardotConnector bound to the new instance id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Framework.Initialization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Pardot;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Tests
{
    /// <summary>
    /// Starts the Pardot stand-in server once for all tests, points the plug-in at it and starts
    /// the plug-in's modules as the CMS would.
    /// </summary>
    public static class StandIn
    {
        public const string Email = "admin@example.com";
        public const string Password = "secret";
        public const string Token = "tok";
        public const string ConsumerKey = "key";
        public const string ConsumerSecret = "consumer-secret";
        public const string BusinessUnitId = "0Uv000001";

        /// <summary>
        /// Lazy in its default thread-safe mode runs Start once even when tests run in parallel; if
        /// Start throws, the exception is cached and rethrown on every later read.
        /// </summary>
        private static readonly Lazy<(string Url, IServiceProvider Services)> Started = new Lazy<(string, IServiceProvider)>(Start);

        public static string Url => Started.Value.Url;
        public static IServiceProvider Services => Started.Value.Services;

        private static (string, IServiceProvider) Start()
        {
            // Port 0 lets the server choose a free port; CustomFields declares one Text field and
            // one Checkbox field.
            var server = PardotServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--Email", Email, "--Password", Password, "--Token", Token,
                "--ConsumerKey", ConsumerKey, "--ConsumerSecret", ConsumerSecret, "--BusinessUnitId", BusinessUnitId,
                "--CustomFields", "Favorite_Color:Text,Interests:Checkbox" });
            server.StartAsync().GetAwaiter().GetResult();
            // The actual bound address, with its port, is read from the started server's addresses
            // feature.
            var url = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            // Set before the modules initialize and before ScreenFixture launches its child
            // process, which inherits it.
            Environment.SetEnvironmentVariable(Constants.ServerUrlVariable, url);

            var services = new ServiceCollection();
            // ConfigureContainer must add its registrations before the provider is built, because
            // a built provider takes no more; Initialize then runs the modules against that
            // provider.
            var engine = new InitializationEngine(services);
            engine.ConfigureContainer();
            var provider = services.BuildServiceProvider();
            engine.Initialize(provider);
            return (url, provider);
        }

        public static ConnectorCredentials Credentials(string password = Password, bool updateEntity = true)
        {
            // Each call makes a new instance id and a unique name, so tests cannot overwrite each
            // other's credentials; password and updateEntity vary the login-failure and no-update
            // cases.
            return new ConnectorCredentials
            {
                ConnectorId = Constants.PardotConnectorId,
                ConnectorInstanceId = Guid.NewGuid(),
                ConnectorName = "Pardot " + Guid.NewGuid(),
                CredentialFields = new Dictionary<string, object>
                {
                    { "Email", Email }, { "Password", password }, { "Token", Token }, { "ConsumerKey", ConsumerKey },
                    { "ConsumerSecret", ConsumerSecret }, { "PardotBusinessUnitId", BusinessUnitId }, { "ApiVersion", 4 },
                    { "IsSalesforceSandbox", false }, { "IsPardotDemo", false }, { "UpdateEntity", updateEntity }
                }
            };
        }

        /// <summary>A connector for a newly saved instance, created as the CMS creates connectors.</summary>
        public static PardotConnector Connector(bool updateEntity = true)
        {
            var credentials = Credentials(updateEntity: updateEntity);
            // The credentials are stored before the connector exists, so the instance id assigned
            // below refers to saved credentials.
            Services.GetRequiredService<IMarketingConnectorManager>().SaveConnectorCredentials(credentials);
            // ActivatorUtilities fills the constructor's dependencies from Services.
            var connector = ActivatorUtilities.CreateInstance<PardotConnector>(Services);
            connector.InstanceId = credentials.ConnectorInstanceId;
            return connector;
        }
    }
}
