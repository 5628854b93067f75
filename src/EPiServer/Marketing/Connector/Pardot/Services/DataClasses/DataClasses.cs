/*
 * Defines the data shapes the Pardot service code exchanges. PardotResponseStatus is a two-value
 * status. OAuthResponse is bound from a JSON token response through System.Text.Json property
 * names. Prospect is built by PardotResponseHelper from XML query results.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Web;

namespace Episerver.Marketing.Connector.Pardot.Services.DataClasses
{
    public enum PardotResponseStatus
    {
        Ok, Fail
    }

    /// <summary>
    /// Each JsonPropertyName binds a snake_case JSON member to its property. Members absent from
    /// the JSON leave the property null.
    /// </summary>
    public class OAuthResponse
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        /// <summary>
        /// The OAuth access token, bound from "access_token".
        /// </summary>
        [JsonPropertyName("access_token")]
        public string Access_Token { get; set; }

        [JsonPropertyName("instance_url")]
        public string Instance_Url { get; set; }

        [JsonPropertyName("issued_at")]
        public string Issued_At { get; set; }

        [JsonPropertyName("signature")]
        public string Signature { get; set; }
        
        [JsonPropertyName("error")]
        public string Error { get; set; }
        
        [JsonPropertyName("error_description")]
        public string Error_Description { get; set; }
    }

    /// <summary>
    /// Properties holds every child element of the prospect in document order, so email and id
    /// appear there as well as in their own properties.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Prospect
    {
        public string Email { get; set; }
        public string Id { get; set; }
        public List<KeyValuePair<string, string>> Properties { get; set;}
    }
}
