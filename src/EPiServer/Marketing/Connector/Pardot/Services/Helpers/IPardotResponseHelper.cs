/*
 * Declares the operations that turn Pardot XML response strings into ids, prospect dictionaries
 * and lists, custom field lists, counts, an API version and an API key, along with error logging
 * and raising. PardotResponseHelper implements it, and Initialize registers it as a singleton.
 */
using Episerver.Marketing.Connector.Pardot.Services.DataClasses;
using System;
using System.Collections.Generic;
using System.Web;

namespace Episerver.Marketing.Connector.Pardot.Services.Helpers
{
    public interface IPardotResponseHelper
    {
        (string code, string message) GetError(string response);

        string GetSaveProspectResults(string response);

        Dictionary<string, string> GetProspectResults(string response);

        List<Prospect> GetAllProspectsResults(string response);

        List<KeyValuePair<string, string>> GetCustomFieldsResults(string response);

        string GetApiVersion(string response);

        string GetApiKey(string response);

        void LogErrors(string errorMessage);

        /// <summary>
        /// In PardotResponseHelper both overloads log the message and then throw, whereas LogErrors
        /// only logs.
        /// </summary>
        void ProcessErrors(string errorMessage);

        void ProcessErrors(string errorMessage, Exception ex);

        int GetResultsCount(string response);
    }
}
