/*
 * Parses Pardot XML responses with LINQ to XML. Each result parser first looks for an err element
 * under the first rsp element. If there is none, it extracts its data. Otherwise it reads the code
 * and message through GetError and passes them to ProcessErrors, which logs and always throws
 * ApplicationException. Callers therefore get either parsed data or an exception. A response with
 * no rsp element makes that check throw NullReferenceException.
 */
using EPiServer.Logging;
using Episerver.Marketing.Connector.Pardot.Services.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Episerver.Marketing.Connector.Pardot.Services.Helpers
{
    public class PardotResponseHelper : IPardotResponseHelper
    {
        /// <summary>
        /// Shared by LogErrors and both ProcessErrors overloads.
        /// </summary>
        private readonly ILogger logger = LogManager.GetLogger();
        /// <summary>
        /// Reads the first err element of the first rsp element. Its text becomes the message and
        /// its code attribute the code. Example: an err with code="E" and text "Bad" gives ("E",
        /// "Bad"). With no err, both parts are empty strings. With no code attribute, the code is
        /// null.
        /// </summary>
        public (string code, string message) GetError(string response)
        {
            XDocument xDoc = XDocument.Parse(response);
            var codeVal = string.Empty;
            var msgVal = string.Empty;
            var errorNode = xDoc.Descendants("rsp").FirstOrDefault().Elements("err").FirstOrDefault();
            if(errorNode != null)
            {
                msgVal = errorNode.Value;
                codeVal = errorNode.Attribute("code")?.Value;
            }

            return (codeVal, msgVal);
        }

        /// <summary>
        /// Returns the text of the first id element that is a direct child of any prospect element.
        /// If none exists, FirstOrDefault gives null and reading Value throws
        /// NullReferenceException.
        /// </summary>
        public string GetSaveProspectResults(string response)
        {
            string id = string.Empty;
            XDocument xDoc = XDocument.Parse(response);
            if(xDoc.Descendants("rsp").FirstOrDefault().Elements("err").FirstOrDefault() == null)
            {
                id = xDoc.Descendants("prospect").Elements("id").FirstOrDefault().Value;
            }
            else
            {
                var (code, message) = GetError(response);
                ProcessErrors($"Pardot Error Code: {code}. Message: {message}");
            }

            return id;
        }

        /// <summary>
        /// Pardot's prospect.getByEmail API returns end results in XML format. This method parses the XML and stores 
        /// all the retrieved results within Dictionary and returns it to the calling method.
        /// </summary>
        public Dictionary<string, string> GetProspectResults(string response)
        {
            Dictionary<string, string> prospectResults = new Dictionary<string, string>();
            XDocument xDoc = XDocument.Parse(response);
            if(xDoc.Descendants("rsp").FirstOrDefault().Elements("err").FirstOrDefault() == null)
            {
                // Only the first prospect element is read, and each of its direct children becomes
                // a name-to-text entry. Two children with the same name make Dictionary.Add throw
                // ArgumentException.
                foreach (var prospectField in xDoc.Descendants("prospect").FirstOrDefault().Elements())
                {
                    prospectResults.Add(prospectField.Name.ToString(), prospectField.Value);    
                }
            }
            else
            {
                var (code, message) = GetError(response);
                ProcessErrors($"Pardot Error Code: {code}. Message: {message}");
            }

            return prospectResults;
        }

        /// <summary>
        /// Pardot's prospect.query API returns end results in XML format. This method parses the XML and stores 
        /// all the Prospects within Prospect object and returns it as a collection to the calling method.
        /// </summary>
        public List<Prospect> GetAllProspectsResults(string response)
        {
            List<Prospect> prospects = new List<Prospect>();

            XDocument xDoc = XDocument.Parse(response);
            if(xDoc.Descendants("rsp").FirstOrDefault().Elements("err").FirstOrDefault() == null)
            {
                // Every prospect element becomes one Prospect. When it has no email or id child,
                // FirstOrDefault returns a default pair whose Value is null, so that property
                // stays null.
                foreach (var prospectField in xDoc.Descendants("prospect"))
                {
                    var prospectDictionary = prospectField.Elements().Select(v => new KeyValuePair<string, string>(v.Name.ToString(), v.Value)).ToList();
                    var email = prospectDictionary.Where(x => x.Key == "email").FirstOrDefault().Value;
                    var id = prospectDictionary.Where(x => x.Key == "id").FirstOrDefault().Value;

                    prospects.Add(new Prospect
                    {
                        Email = email,
                        Id = id,
                        Properties = prospectDictionary 
                    });
                }
            }
            else
            {
                var (code, message) = GetError(response);
                ProcessErrors($"Pardot Error Code: {code}. Message: {message}");
            }

            return prospects;
        }

        public List<KeyValuePair<string, string>> GetCustomFieldsResults(string response)
        {
            List<KeyValuePair<string, string>> customFields = new List<KeyValuePair<string, string>>();
            XDocument xDoc = XDocument.Parse(response);

            if(xDoc.Descendants("rsp").FirstOrDefault().Elements("err").FirstOrDefault() == null)
            {
                foreach (var prospectField in xDoc.Descendants("customField"))
                {
                    // Each customField must have field_id and type children, or Element returns
                    // null and reading Value throws.
                    string fieldId = prospectField.Element("field_id").Value;
                    string fieldType = prospectField.Element("type").Value;
                    
                    // This logic is needed to parse out custom fields with type of 
                    // checkbox and multi-select properly.
                    if(fieldType == "Checkbox" || fieldType == "Multi-Select")
                    {
                        // Example: field_id "12" of type "Checkbox" becomes
                        // "customField__Checkbox__12".
                        fieldId = "customField__" + fieldType + "__" + fieldId;
                    }

                    // Key and value are both the same, possibly prefixed, id.
                    customFields.Add(new KeyValuePair<string, string>(fieldId, fieldId));   
                }
            }
            else
            {
                var (code, message) = GetError(response);
                ProcessErrors($"Pardot Error Code: {code}. Message: {message}");
            }

            // Sorted by the default, culture-sensitive string comparison of the key, so the
            // prefixed checkbox and multi-select names group together apart from the plain ids.
            return customFields.OrderBy(x => x.Key).ToList();
        }

        /// <summary>
        /// Takes the first version element anywhere in the document. If it is missing or empty, the
        /// method returns "3".
        /// </summary>
        public string GetApiVersion(string response)
        {
            XDocument xDoc = XDocument.Parse(response);
            string apiVersion = xDoc.Descendants("version").FirstOrDefault() != null ? xDoc.Descendants("version").FirstOrDefault().Value : string.Empty;

            if (!string.IsNullOrEmpty(apiVersion))
            {
                return apiVersion;
            }

            return "3"; // else, defaulting to version 3
        }

        /// <summary>
        /// Takes the first api_key element anywhere in the document. An empty or whitespace value
        /// raises ConfigurationInvalidException. A missing element makes reading Value throw
        /// NullReferenceException instead.
        /// </summary>
        public string GetApiKey(string response)
        {
            XDocument xDoc = XDocument.Parse(response);
            string apiKey = xDoc.Descendants("api_key").FirstOrDefault().Value;

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new Common.Exceptions.ConfigurationInvalidException("Could not connect to Pardot. The credentials entered are incorrect");
            }
            return apiKey;
        }

        /// <summary>
        /// Logs without throwing, unlike ProcessErrors.
        /// </summary>
        public void LogErrors(string errorMessage)
        {
            logger.Error(errorMessage);
        }

        /// <summary>
        /// Always throws after logging, so a parser's error branch never reaches its return
        /// statement.
        /// </summary>
        public void ProcessErrors(string errorMessage)
        {
            logger.Error(errorMessage);
            throw new ApplicationException(errorMessage);
        }

        public void ProcessErrors(string errorMessage, Exception ex)
        {
            logger.Error(errorMessage);
            throw new ApplicationException(errorMessage, ex);
        }

        /// <summary>
        /// Parses the first total_results element as an int. A non-numeric value throws
        /// FormatException, and a missing element throws NullReferenceException.
        /// </summary>
        public int GetResultsCount(string response)
        {
            int resultsCount = 0;
            XDocument xDoc = XDocument.Parse(response);

            if (xDoc.Descendants("rsp").FirstOrDefault().Elements("err").FirstOrDefault() == null)
            {
                resultsCount = int.Parse(xDoc.Descendants("total_results").FirstOrDefault().Value);
            }
            else
            {
                var (code, message) = GetError(response);
                ProcessErrors($"Pardot Error Code: {code}. Message: {message}");
            }

            return resultsCount;
        }
    }
}
