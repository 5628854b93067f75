/*
 * Declares the Pardot operations the connector and the controller call, each scoped by connector
 * instance id or by supplied credentials. They are login, the prospect field definition, single
 * and full prospect lookup, and saving a prospect.
 */
using System;
using System.Collections.Generic;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Pardot.Services.DataClasses;

namespace EPiServer.Marketing.Connector.Pardot.Services
{
    public interface IPardotService
    {
        bool Login(Guid instanceId); 
        bool Login(ConnectorCredentials credentials);
        List<KeyValuePair<string, string>> GetProspectDefinition(Guid instanceId);
        Dictionary<string, string> GetProspect(Guid instanceId, Dictionary<string, object> lookupCriteria);
        List<Prospect> GetAllProspects(Guid instanceId);
        /// <summary>
        /// prospectId defaults to 0. PardotConnector omits it on its save-without-id path and
        /// passes the parsed entity id when updating.
        /// </summary>
        string SaveProspect(Guid instanceId, Dictionary<string, string> fields, long prospectId = 0);
    }
}
