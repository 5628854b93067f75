/*
 * Supplies SchemaUpdaterBase with the Pardot upgrade script's resource name, the version string
 * "4.1.0" and a connector instance. It forwards the ISchemaUpdater status and update calls to the
 * base class's GetStatus and Update. ServiceConfiguration registers the class as an
 * ISchemaUpdater.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.SchemaUpdater;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace Episerver.Marketing.Connector.Pardot.SchemaUpdater
{
    [ExcludeFromCodeCoverage]
    [ServiceConfiguration(typeof(ISchemaUpdater))]
    public class SchemaUpdater : SchemaUpdaterBase, ISchemaUpdater
    {
        public SchemaUpdater(IDatabaseExecutor databaseHandler, ScriptExecutor scriptExecutor) : base(databaseHandler, scriptExecutor)
        {
        }

        protected override string UpgradeScriptResource => "Episerver.Marketing.Connector.Pardot.SchemaUpdater.UpgradeScript.zip";
        protected override string Version => "4.1.0";
        protected override IMarketingConnector _marketingConnector
        {
            get
            {
                // Every read builds a new PardotConnector, and its constructor dependencies are
                // resolved from the current service locator.
                return ActivatorUtilities.CreateInstance<PardotConnector>(ServiceLocator.Current);
            }
        }

        /// <summary>
        /// Explicit interface implementations that delegate to the base class methods of the same
        /// names.
        /// </summary>
        SchemaStatus ISchemaUpdater.GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            return GetStatus(connectionStringOptions);
        }

        void ISchemaUpdater.Update(ConnectionStringOptions connectionStringOptions)
        {
            Update(connectionStringOptions);
        }
    }
}
