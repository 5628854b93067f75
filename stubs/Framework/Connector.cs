// Stand-in for the marketing connector framework: the connector contract, its data classes and
// the store of connector credentials.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using Episerver.Marketing.Connector.Framework.Data;
using Microsoft.Extensions.DependencyInjection;

namespace Episerver.Marketing.Connector.Framework
{
    public interface IMarketingConnector
    {
        string Name { get; set; }
        Guid Id { get; }
        Guid InstanceId { get; set; }
        IEnumerable<Field> GetDataSourceFields(long id);
        IEnumerable<ConnectorDataSource> GetDataSources();
        EntityProfile GetEntity(ConnectorDataSource dataSource, string entityId);
        string CreateEntity(ConnectorDataSource dataSource, Dictionary<string, string> entityFields);
        string CreateEntity(SubmissionTarget submissionTarget, Dictionary<string, string> entityFields);
        string UpdateEntity(string entityId, ConnectorDataSource dataSource, Dictionary<string, string> entityFields);
        string UpdateEntity(string entityId, SubmissionTarget submissionTarget, Dictionary<string, string> entityFields);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ConnectorDefinitionAttribute : Attribute
    {
        /// <summary>Module-relative address of the connector's settings form.</summary>
        public string FormUrl { get; set; }
    }

    public interface IMarketingConnectorManager
    {
        bool SaveConnectorCredentials(ConnectorCredentials credentials);
        ConnectorCredentials GetConnectorCredentials(string connectorId, string instanceId);
        IEnumerable<ConnectorCredentials> GetAllConnectorCredentials();
    }

    /// <summary>
    /// Keeps the credentials in memory for the life of the process. Every instance shares one
    /// store, so the injected manager and `new MarketingConnectorManager()` see the same records.
    /// </summary>
    public class MarketingConnectorManager : IMarketingConnectorManager
    {
        private static readonly ConcurrentDictionary<string, ConnectorCredentials> Store = new ConcurrentDictionary<string, ConnectorCredentials>();

        public bool SaveConnectorCredentials(ConnectorCredentials credentials)
        {
            Store[Key(credentials.ConnectorId.ToString(), credentials.ConnectorInstanceId.ToString())] = Copy(credentials);
            return true;
        }

        public ConnectorCredentials GetConnectorCredentials(string connectorId, string instanceId)
        {
            return Store.TryGetValue(Key(connectorId, instanceId), out var credentials) ? Copy(credentials) : null;
        }

        public IEnumerable<ConnectorCredentials> GetAllConnectorCredentials()
        {
            return Store.Values.Select(Copy).ToList();
        }

        private static string Key(string connectorId, string instanceId)
        {
            return (connectorId + "/" + instanceId).ToLowerInvariant();
        }

        private static ConnectorCredentials Copy(ConnectorCredentials credentials)
        {
            return new ConnectorCredentials
            {
                ConnectorId = credentials.ConnectorId,
                ConnectorInstanceId = credentials.ConnectorInstanceId,
                ConnectorName = credentials.ConnectorName,
                CredentialFields = new Dictionary<string, object>(credentials.CredentialFields)
            };
        }
    }

    public static class MarketingConnectorManagerExtensions
    {
        /// <summary>Whether another instance of the same connector already uses the name.</summary>
        public static bool IsConnectorNameTaken(this IMarketingConnectorManager manager, Guid connectorId, Guid instanceId, string name)
        {
            return manager.GetAllConnectorCredentials().Any(c => c.ConnectorId == connectorId
                && c.ConnectorInstanceId != instanceId
                && string.Equals(c.ConnectorName?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    [InitializableModule]
    public class MarketingConnectorInitialization : IConfigurableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IMarketingConnectorManager, MarketingConnectorManager>();
            context.Services.AddOptions();
        }

        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}

namespace Episerver.Marketing.Connector.Framework.Data
{
    public class ConnectorCredentials
    {
        public Guid ConnectorId { get; set; }
        public Guid ConnectorInstanceId { get; set; }
        public string ConnectorName { get; set; }
        public Dictionary<string, object> CredentialFields { get; set; } = new Dictionary<string, object>();

        public string GetStringValue(string key)
        {
            return CredentialFields.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        /// <summary>Reads an int, or a string such as "4"; 0 when absent or not a number.</summary>
        public int GetIntegerValue(string key)
        {
            int.TryParse(GetStringValue(key), out var result);
            return result;
        }

        /// <summary>Reads a bool, or a string such as "true"; false when absent.</summary>
        public bool GetBoolValue(string key)
        {
            bool.TryParse(GetStringValue(key), out var result);
            return result;
        }
    }

    public class ConnectorDataSource
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<SubmissionTarget> SubmissionTargets { get; set; }
    }

    public class SubmissionTarget
    {
    }

    public class Field
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class EntityProfile
    {
        public string Id { get; set; }
        public Dictionary<string, string> Fields { get; set; }
    }
}

namespace Episerver.Marketing.Connector.Internal
{
    public class BaseConnectorModel
    {
        public Guid ConnectorId { get; set; }
        public Guid ConnectorInstanceId { get; set; }
        public string ConnectorName { get; set; }
    }
}

namespace Episerver.Marketing.Connector.Common.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ConfigurationInvalidException : Exception
    {
        public ConfigurationInvalidException(string message) : base(message)
        {
        }
    }
}
