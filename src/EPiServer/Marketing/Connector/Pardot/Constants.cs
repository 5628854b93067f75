using System;

namespace Episerver.Marketing.Connector.Pardot
{
    public static class Constants
    {
        public static readonly Guid PardotConnectorId = new Guid("ab6eef6d-9410-45f6-bfb1-6b03ad922196");

        public const string SalesforceLoginUrl = "https://login.salesforce.com/services/oauth2/token";
        public const string SalesforceSandboxLoginUrl = "https://test.salesforce.com/services/oauth2/token";
        public const string PardotHost = "pi.pardot.com";
        public const string PardotDemoHost = "pi.demo.pardot.com";
        public const string BusinessUnitHeader = "Pardot-Business-Unit-Id";
        /// <summary>Pardot's error code for an access token that is invalid, unknown or expired.</summary>
        public const string InvalidTokenErrorCode = "184";
        /// <summary>The most prospects that one Pardot query returns.</summary>
        public const int QueryPageSize = 200;

        /// <summary>
        /// When set, this environment variable (a scheme and host such as http://127.0.0.1:5080)
        /// takes the place of the Salesforce and Pardot scheme and host in every call.
        /// </summary>
        public const string ServerUrlVariable = "PARDOT_CONNECTOR_SERVER_URL";

        public static readonly string[] ProspectFields =
        {
            "email", "salutation", "first_name", "last_name", "company", "website", "job_title", "department",
            "country", "address_one", "address_two", "city", "state", "territory", "zip", "phone", "fax", "source",
            "annual_revenue", "employees", "industry", "years_in_business", "comments", "notes", "is_do_not_email",
            "is_do_not_call", "opted_out"
        };

        public static string ServerUrl(string url)
        {
            var server = Environment.GetEnvironmentVariable(ServerUrlVariable);
            return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
        }
    }
}
