// Stand-in for the CMS's database schema updates and the connector framework's script runner.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using Episerver.Marketing.Connector.Framework;

namespace EPiServer.Data
{
    public class ConnectionStringOptions
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
    }

    public interface IDatabaseExecutor
    {
        object ExecuteScalar(ConnectionStringOptions options, string sql, IDictionary<string, object> parameters);
        void ExecuteNonQuery(ConnectionStringOptions options, string sql, IDictionary<string, object> parameters);
    }

    /// <summary>Runs SQL with parameters over the ADO.NET provider that the host hands in.</summary>
    public class DatabaseExecutor : IDatabaseExecutor
    {
        private readonly Func<string, DbConnection> _connect;

        public DatabaseExecutor(Func<string, DbConnection> connect)
        {
            _connect = connect;
        }

        public object ExecuteScalar(ConnectionStringOptions options, string sql, IDictionary<string, object> parameters)
        {
            return Run(options, sql, parameters, command => command.ExecuteScalar());
        }

        public void ExecuteNonQuery(ConnectionStringOptions options, string sql, IDictionary<string, object> parameters)
        {
            Run(options, sql, parameters, command => command.ExecuteNonQuery());
        }

        private object Run(ConnectionStringOptions options, string sql, IDictionary<string, object> parameters, Func<DbCommand, object> execute)
        {
            using (var connection = _connect(options.ConnectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var parameter in parameters)
                    {
                        var dbParameter = command.CreateParameter();
                        dbParameter.ParameterName = parameter.Key;
                        dbParameter.Value = parameter.Value;
                        command.Parameters.Add(dbParameter);
                    }

                    return execute(command);
                }
            }
        }
    }
}

namespace EPiServer.Data.SchemaUpdates
{
    public interface ISchemaUpdater
    {
        SchemaStatus GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions);
        void Update(ConnectionStringOptions connectionStringOptions);
    }

    public class SchemaStatus
    {
        public string ConnectionStringName { get; set; }
        public Version DatabaseVersion { get; set; }
        public Version ApplicationRequiredVersion { get; set; }
        public bool IsDatabaseUpdateRequired => DatabaseVersion < ApplicationRequiredVersion;
    }
}

namespace Episerver.Marketing.Connector.Framework.SchemaUpdater
{
    /// <summary>
    /// Runs the "{version}.sql" entries of an upgrade script zip that are newer than the database
    /// and not newer than the application, oldest first, with the given parameters.
    /// </summary>
    public class ScriptExecutor
    {
        private readonly IDatabaseExecutor _databaseExecutor;

        public ScriptExecutor(IDatabaseExecutor databaseExecutor)
        {
            _databaseExecutor = databaseExecutor;
        }

        public void ExecuteScripts(ConnectionStringOptions options, Stream zip, Version from, Version to, IDictionary<string, object> parameters)
        {
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
            {
                var scripts = archive.Entries
                    .Select(e => new { Entry = e, Version = Version.Parse(Path.GetFileNameWithoutExtension(e.Name)) })
                    .Where(s => s.Version > from && s.Version <= to)
                    .OrderBy(s => s.Version);
                foreach (var script in scripts)
                {
                    using (var reader = new StreamReader(script.Entry.Open()))
                    {
                        _databaseExecutor.ExecuteNonQuery(options, reader.ReadToEnd(),
                            new Dictionary<string, object>(parameters) { ["@Version"] = script.Version.ToString() });
                    }
                }
            }
        }
    }

    /// <summary>
    /// A connector's schema version is the one its upgrade scripts record in
    /// tblMarketingConnectorVersion; a database without that table or row is at 0.0.
    /// </summary>
    public abstract class SchemaUpdaterBase
    {
        private readonly IDatabaseExecutor _databaseExecutor;
        private readonly ScriptExecutor _scriptExecutor;

        protected SchemaUpdaterBase(IDatabaseExecutor databaseExecutor, ScriptExecutor scriptExecutor)
        {
            _databaseExecutor = databaseExecutor;
            _scriptExecutor = scriptExecutor;
        }

        protected abstract string UpgradeScriptResource { get; }
        protected abstract string Version { get; }
        protected abstract IMarketingConnector _marketingConnector { get; }

        public SchemaStatus GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            var options = connectionStringOptions.First();
            return new SchemaStatus
            {
                ConnectionStringName = options.Name,
                DatabaseVersion = GetDatabaseVersion(options),
                ApplicationRequiredVersion = System.Version.Parse(Version)
            };
        }

        public void Update(ConnectionStringOptions connectionStringOptions)
        {
            var connector = _marketingConnector;
            using (var zip = connector.GetType().Assembly.GetManifestResourceStream(UpgradeScriptResource))
            {
                _scriptExecutor.ExecuteScripts(connectionStringOptions, zip, GetDatabaseVersion(connectionStringOptions),
                    System.Version.Parse(Version), new Dictionary<string, object> { ["@ConnectorId"] = connector.Id.ToString() });
            }
        }

        private Version GetDatabaseVersion(ConnectionStringOptions options)
        {
            try
            {
                var version = _databaseExecutor.ExecuteScalar(options,
                    "SELECT Version FROM tblMarketingConnectorVersion WHERE ConnectorId = @ConnectorId",
                    new Dictionary<string, object> { ["@ConnectorId"] = _marketingConnector.Id.ToString() });
                return version == null ? new Version(0, 0) : System.Version.Parse(version.ToString());
            }
            catch (DbException)
            {
                return new Version(0, 0);
            }
        }
    }
}
