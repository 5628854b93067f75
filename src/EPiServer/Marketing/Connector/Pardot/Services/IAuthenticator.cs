/*
 * Declares how an OAuth response is obtained for a stored instance id or for supplied credentials,
 * each overload with an ignoreCache flag that defaults to false. It also declares lookup of stored
 * credentials by instance id, which PardotConnector uses to read the UpdateEntity flag.
 */
using System;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Pardot.Services.DataClasses;

namespace EPiServer.Marketing.Connector.Pardot.Services
{
    public interface IAuthenticator
    {
        OAuthResponse Authenticate(Guid instanceId, bool ignoreCache = false);
        OAuthResponse Authenticate(ConnectorCredentials credentials, bool ignoreCache = false);
        ConnectorCredentials GetConnectorCredentials(Guid instanceId);
    }
}
