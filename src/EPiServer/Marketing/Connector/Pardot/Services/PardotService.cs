/*
 * Reads and writes one connector instance's Pardot prospects through Pardot's XML API. Each public
 * call builds an API object, a path and an optional form, and sends them through Call. Call runs
 * Send and, on a WebException, passes the same send delegate to the exception handler for a single
 * re-authenticate-and-retry. Send fetches the instance's credentials and cached token on every
 * attempt, so a retry uses the token the handler just stored. The reply text is turned into
 * fields, prospects, counts or a save result by the response helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Pardot;
using Episerver.Marketing.Connector.Pardot.Services.DataClasses;
using Episerver.Marketing.Connector.Pardot.Services.Helpers;

namespace EPiServer.Marketing.Connector.Pardot.Services
{
    /// <summary>
    /// Calls Pardot's XML API for the prospects of one connector instance, with the instance's
    /// OAuth token and business unit.
    /// </summary>
    public class PardotService : IPardotService
    {
        private readonly IAuthenticator _authenticator;
        private readonly IExceptionHandler _exceptionHandler;
        private readonly IPardotResponseHelper _responseHelper;
        /// <summary>
        /// Supplies the API URL format (placeholders for object, API version and path) and the user
        /// agent sent on every request.
        /// </summary>
        private readonly PardotConfig _config = new PardotConfig();

        public PardotService(IAuthenticator authenticator, IExceptionHandler exceptionHandler, IPardotResponseHelper responseHelper)
        {
            _authenticator = authenticator;
            _exceptionHandler = exceptionHandler;
            _responseHelper = responseHelper;
        }

        public bool Login(Guid instanceId)
        {
            // Forces a new token, so a successful login also refreshes the cached one. It is true
            // only when Salesforce issued an access token.
            return !string.IsNullOrEmpty(_authenticator.Authenticate(instanceId, true).Access_Token);
        }

        public bool Login(ConnectorCredentials credentials)
        {
            return !string.IsNullOrEmpty(_authenticator.Authenticate(credentials, true).Access_Token);
        }

        public List<KeyValuePair<string, string>> GetProspectDefinition(Guid instanceId)
        {
            // The standard fields use their name as both key and label. Custom fields are then
            // appended from a single customField query sent without offset or limit.
            var fields = Constants.ProspectFields.Select(f => new KeyValuePair<string, string>(f, f)).ToList();
            fields.AddRange(_responseHelper.GetCustomFieldsResults(Call(instanceId, "customField", "do/query", null)));
            return fields;
        }

        /// <summary>Looks the prospect up by the "id" criterion when there is one, else by "email".</summary>
        public Dictionary<string, string> GetProspect(Guid instanceId, Dictionary<string, object> lookupCriteria)
        {
            // The id wins when both criteria are given. With neither, the dictionary indexer
            // throws KeyNotFoundException. Escaping keeps characters such as @ and + in an email
            // intact in the path.
            var path = lookupCriteria.ContainsKey("id")
                ? "do/read/id/" + Uri.EscapeDataString(lookupCriteria["id"].ToString())
                : "do/read/email/" + Uri.EscapeDataString(lookupCriteria["email"].ToString());
            return _responseHelper.GetProspectResults(Call(instanceId, "prospect", path, null));
        }

        public List<Prospect> GetAllProspects(Guid instanceId)
        {
            var prospects = new List<Prospect>();
            int total;
            do
            {
                // The offset is the number of prospects already collected, so each request starts
                // where the last page ended. For example, with a total of 450 the offsets are 0,
                // 200 and 400, and the last page of 50 makes the count 450, which ends the loop.
                var response = Call(instanceId, "prospect", "do/query",
                    new Dictionary<string, string> { { "offset", prospects.Count.ToString() }, { "limit", Constants.QueryPageSize.ToString() } });
                // The total is re-read from each reply, so a change in the total during paging
                // moves the stopping point.
                total = _responseHelper.GetResultsCount(response);
                var page = _responseHelper.GetAllProspectsResults(response);
                prospects.AddRange(page);
                // Stopping on an empty page keeps the loop from spinning when the reported total
                // is more than Pardot actually returns.
                if (page.Count == 0)
                {
                    break;
                }
            } while (prospects.Count < total);

            return prospects;
        }

        /// <summary>
        /// A checkbox or multi-select custom field, named "customField__{type}__{field_id}", takes a
        /// comma separated list of values, sent as field_id_0, field_id_1 and so on.
        /// </summary>
        public string SaveProspect(Guid instanceId, Dictionary<string, string> fields, long prospectId = 0)
        {
            var form = new Dictionary<string, string>();
            foreach (var field in fields)
            {
                var parts = field.Key.Split(new[] { "__" }, StringSplitOptions.None);
                if (parts.Length == 3 && parts[0] == "customField")
                {
                    // For example, "customField__checkbox__fav_color" with "red, blue" becomes
                    // fav_color_0=red and fav_color_1=blue. A null value becomes a single empty
                    // entry, field_id_0. Keys that contain "__" but don't split into exactly three
                    // parts starting with customField pass through unchanged.
                    var values = (field.Value ?? string.Empty).Split(',').Select(v => v.Trim()).ToList();
                    for (int i = 0; i < values.Count; i++)
                    {
                        form[parts[2] + "_" + i] = values[i];
                    }
                }
                else
                {
                    form[field.Key] = field.Value;
                }
            }

            // A prospectId of 0 means create by email, which requires an "email" entry in fields,
            // or the indexer throws. Any other id updates that prospect.
            var path = prospectId == 0
                ? "do/create/email/" + Uri.EscapeDataString(fields["email"])
                : "do/update/id/" + prospectId;
            return _responseHelper.GetSaveProspectResults(Call(instanceId, "prospect", path, form));
        }

        private string Call(Guid instanceId, string apiObject, string path, Dictionary<string, string> form)
        {
            // The delegate captures all the arguments, so the retry sends exactly the same
            // request. It gets its token anew because Send reads it on each run.
            Func<object> send = () => Send(instanceId, apiObject, path, form);
            try
            {
                return (string)send();
            }
            catch (WebException ex)
            {
                return _exceptionHandler.HandleTokenExpiredException<string>(ex, send, instanceId);
            }
        }

        private string Send(Guid instanceId, string apiObject, string path, Dictionary<string, string> form)
        {
            // The credentials are fetched on every send, so changed settings such as the API
            // version or business unit take effect on the next call.
            var credentials = _authenticator.GetConnectorCredentials(instanceId);
            var token = _authenticator.Authenticate(instanceId);
            var url = string.Format(_config.ApiUrlBase, apiObject, credentials.GetIntegerValue("ApiVersion"), path);
            if (credentials.GetBoolValue("IsPardotDemo"))
            {
                // Demo accounts use the demo host. The environment override applied next replaces
                // the host anyway when it is set.
                url = url.Replace(Constants.PardotHost, Constants.PardotDemoHost);
            }

            var request = (HttpWebRequest)WebRequest.Create(Constants.ServerUrl(url));
            request.Method = "POST";
            request.UserAgent = _config.UserAgent;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Headers["Authorization"] = "Bearer " + token.Access_Token;
            // Pardot needs the business unit id on every call alongside the bearer token.
            request.Headers[Constants.BusinessUnitHeader] = credentials.GetStringValue("PardotBusinessUnitId");
            // A null form, as from the reads and queries, gives an empty body. Each key and value
            // is URL-encoded and the pairs are joined with &.
            var body = Encoding.UTF8.GetBytes(string.Join("&", (form ?? new Dictionary<string, string>())
                .Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            // A non-success status makes GetResponse throw WebException, which Call catches for
            // the token retry.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
