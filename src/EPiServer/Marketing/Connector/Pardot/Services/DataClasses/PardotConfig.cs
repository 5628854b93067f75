/*
 * Plain settings holder: the five auto-properties start null, while the two public fields carry
 * defaults that callers can overwrite.
 */
using EPiServer;

using Episerver.Marketing.Connector;

namespace Episerver.Marketing.Connector.Pardot.Services.DataClasses
{
	public class PardotConfig
	{
		public string UserName { get; set; }
		public string Password { get; set; }
		public string UserKey { get; set; }
		public string ApiVersion { get; set; }
		public string ApiKey { get; set; }
		/// <summary>
		/// Composite format template that needs three string.Format arguments; {1} fills the
		/// version path segment.
		/// </summary>
		public string ApiUrlBase = "https://pi.pardot.com/api/{0}/version/{1}/{2}";
		public string UserAgent = "EPiServer Pardot Provider";
	}
}
