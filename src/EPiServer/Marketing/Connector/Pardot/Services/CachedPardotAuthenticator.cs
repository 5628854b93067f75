/*
 * Gets Salesforce OAuth access tokens by posting the password grant with a connector instance's
 * stored consumer key, consumer secret, email, password and security token, and keeps the last
 * reply that carried an access token for each instance in a concurrent dictionary. The instance-id
 * overload looks the credentials up through the connector manager and then hands them to the
 * credentials overload, which does the posting. A cached token is returned without any check of
 * its age. Only a call with ignoreCache set replaces it, as Login and the exception handler's
 * re-authentication after a 401 do.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Pardot;
using Episerver.Marketing.Connector.Pardot.Services.DataClasses;

namespace EPiServer.Marketing.Connector.Pardot.Services
{
    /// <summary>
    /// Gets Salesforce OAuth tokens with the password grant and keeps the last good one for each
    /// connector instance.
    /// </summary>
    public class CachedPardotAuthenticator : IAuthenticator
    {
        private readonly IMarketingConnectorManager _marketingConnectorManager;
        /// <summary>
        /// Keyed by ConnectorInstanceId. Entries are only added or overwritten here, never removed,
        /// so a token stays until a forced authentication stores a newer one.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OAuthResponse> _tokens = new ConcurrentDictionary<Guid, OAuthResponse>();

        public CachedPardotAuthenticator(IMarketingConnectorManager marketingConnectorManager)
        {
            _marketingConnectorManager = marketingConnectorManager;
        }

        public OAuthResponse Authenticate(Guid instanceId, bool ignoreCache = false)
        {
            if (!ignoreCache && _tokens.TryGetValue(instanceId, out var cached))
            {
                return cached;
            }

            // Passes true because the cache was already checked or skipped just above, so the
            // second overload goes straight to Salesforce.
            return Authenticate(GetConnectorCredentials(instanceId), true);
        }

        /// <summary>
        /// A refused login comes back as a response with Error set and no Access_Token, and is not
        /// cached.
        /// </summary>
        public OAuthResponse Authenticate(ConnectorCredentials credentials, bool ignoreCache = false)
        {
            if (!ignoreCache && _tokens.TryGetValue(credentials.ConnectorInstanceId, out var cached))
            {
                return cached;
            }

            // Every value is URL-encoded so characters such as & or + in a secret can't break the
            // form. The password field is the account password with the security token appended,
            // as Salesforce's password flow expects.
            var body = "grant_type=password"
                + "&client_id=" + HttpUtility.UrlEncode(credentials.GetStringValue("ConsumerKey"))
                + "&client_secret=" + HttpUtility.UrlEncode(credentials.GetStringValue("ConsumerSecret"))
                + "&username=" + HttpUtility.UrlEncode(credentials.GetStringValue("Email"))
                + "&password=" + HttpUtility.UrlEncode(credentials.GetStringValue("Password") + credentials.GetStringValue("Token"));
            // Sandbox orgs log in at test.salesforce.com rather than login.salesforce.com.
            var url = credentials.GetBoolValue("IsSalesforceSandbox") ? Constants.SalesforceSandboxLoginUrl : Constants.SalesforceLoginUrl;

            // The environment override, when set, swaps only the scheme and host and keeps the
            // token path.
            var request = (HttpWebRequest)WebRequest.Create(Constants.ServerUrl(url));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            string json;
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    json = reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    json = reader.ReadToEnd();
                }
            }

            var token = JsonSerializer.Deserialize<OAuthResponse>(json);
            // A refused login is not stored, so the previous good token for the instance stays in
            // the cache.
            if (!string.IsNullOrEmpty(token.Access_Token))
            {
                _tokens[credentials.ConnectorInstanceId] = token;
            }

            return token;
        }

        public ConnectorCredentials GetConnectorCredentials(Guid instanceId)
        {
            return _marketingConnectorManager.GetConnectorCredentials(Constants.PardotConnectorId.ToString(), instanceId.ToString());
        }
    }
}
