/*
 * Checks how PardotResponseHelper reads Pardot XML replies: the code and message of a failed
 * reply, the values each result reader takes from a good one, how custom fields are keyed and
 * ordered, and the API version and key. One shared helper serves every test, and each case passes
 * a literal XML string, so no server is involved.
 */
using System;
using Episerver.Marketing.Connector.Common.Exceptions;
using Episerver.Marketing.Connector.Pardot.Services.Helpers;
using Xunit;

namespace Tests
{
    public class ResponseHelperTests
    {
        private readonly PardotResponseHelper _helper = new PardotResponseHelper();
        /// <summary>
        /// A failed reply with code 3, reused to show that each result reader turns the error into
        /// an ApplicationException carrying both code and message.
        /// </summary>
        private const string Failure = "<rsp stat=\"fail\"><err code=\"3\">Invalid prospect ID</err></rsp>";

        [Fact]
        public void ErrorsGiveTheirCodeAndMessageAndEveryResultReaderThrowsThem()
        {
            Assert.Equal(("3", "Invalid prospect ID"), _helper.GetError(Failure));
            // An err element without a code attribute yields a null code.
            Assert.Equal((null, "No code"), _helper.GetError("<rsp><err>No code</err></rsp>"));
            // A reply with no err element yields two empty strings rather than nulls.
            Assert.Equal((string.Empty, string.Empty), _helper.GetError("<rsp stat=\"ok\"/>"));

            var error = Assert.Throws<ApplicationException>(() => _helper.GetSaveProspectResults(Failure));
            Assert.Equal("Pardot Error Code: 3. Message: Invalid prospect ID", error.Message);
            Assert.Throws<ApplicationException>(() => _helper.GetProspectResults(Failure));
            Assert.Throws<ApplicationException>(() => _helper.GetAllProspectsResults(Failure));
            Assert.Throws<ApplicationException>(() => _helper.GetCustomFieldsResults(Failure));
            Assert.Throws<ApplicationException>(() => _helper.GetResultsCount(Failure));
        }

        [Fact]
        public void ResultsAreReadFromTheirElements()
        {
            var prospects = "<rsp stat=\"ok\"><result><total_results>2</total_results>"
                + "<prospect><id>7</id><email>a@example.com</email></prospect><prospect><first_name>B</first_name></prospect></result></rsp>";

            // The save result is the id of the first prospect element.
            Assert.Equal("7", _helper.GetSaveProspectResults(prospects));
            Assert.Equal("a@example.com", _helper.GetProspectResults(prospects)["email"]);
            Assert.Equal(2, _helper.GetResultsCount(prospects));
            var all = _helper.GetAllProspectsResults(prospects);
            Assert.Equal(("7", "a@example.com"), (all[0].Id, all[0].Email));
            // The second prospect has no id element, so its Id reads as null instead of failing
            // the whole list.
            Assert.Null(all[1].Id);
        }

        [Fact]
        public void CheckboxAndMultiSelectCustomFieldsAreNamedByTheirTypeAndAllAreSorted()
        {
            var fields = _helper.GetCustomFieldsResults("<rsp stat=\"ok\"><result>"
                + "<customField><field_id>Zone</field_id><type>Text</type></customField>"
                + "<customField><field_id>Tags</field_id><type>Multi-Select</type></customField>"
                + "<customField><field_id>Agree</field_id><type>Checkbox</type></customField></result></rsp>");

            // Checkbox and Multi-Select fields are keyed as customField__Type__field_id, while the
            // Text field keeps its bare id; the expected order is alphabetical by field_id (Agree,
            // Tags, Zone), the reverse of the XML order.
            Assert.Equal(new[] { "customField__Checkbox__Agree", "customField__Multi-Select__Tags", "Zone" }, fields.ConvertAll(f => f.Key));
        }

        [Fact]
        public void ApiVersionFallsBackToThreeAndABlankApiKeyIsRefused()
        {
            Assert.Equal("4", _helper.GetApiVersion("<rsp><version>4</version></rsp>"));
            // An empty version element reads as "3" rather than as an empty string.
            Assert.Equal("3", _helper.GetApiVersion("<rsp><version/></rsp>"));
            Assert.Equal("k", _helper.GetApiKey("<rsp><api_key>k</api_key></rsp>"));
            // A key that is only whitespace is refused with ConfigurationInvalidException rather
            // than returned.
            Assert.Throws<ConfigurationInvalidException>(() => _helper.GetApiKey("<rsp><api_key> </api_key></rsp>"));
        }
    }
}
