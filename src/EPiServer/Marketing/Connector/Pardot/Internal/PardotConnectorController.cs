/*
 * Serves the admin form for a Pardot connector instance and saves what the form posts back.
 * GetConnectorForm builds a PardotModel, and fills it from stored credentials when an existing
 * instance is asked for. CreateOrUpdate packs the posted model into ConnectorCredentials. It
 * checks the required fields and the name through HasValidFields, tries a live login through
 * IPardotService, and saves only if both pass. Every failure comes back as a 400 with a localized
 * message. _marketingConnectorManager and _localizationService come from
 * BaseConnectorFormController.
 */
using System;
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Internal;
using EPiServer.Marketing.Connector.Pardot.Services;
using Microsoft.AspNetCore.Mvc;
using Episerver.Marketing.Connector.Framework.Data;

namespace Episerver.Marketing.Connector.Pardot.Internal
{
    [ValidateAntiForgeryReleaseToken]
    public class PardotConnectorController : BaseConnectorFormController
    {
        /// <summary>
        /// Used only to check posted credentials with a login before they are saved.
        /// </summary>
        private readonly IPardotService _pardotService;

        public PardotConnectorController(IMarketingConnectorManager marketingConnectorManager, 
            IPardotService pardotService, LocalizationService localizationService) : base(marketingConnectorManager, localizationService)
        {
            _pardotService = pardotService;
        }

        /// <summary>
        /// A new form gets a fresh ConnectorInstanceId, so saving it creates a new instance. When
        /// instanceId is non-empty and credentials are found, the stored instance id replaces the
        /// fresh one, so saving updates that instance. If the lookup returns null, the form stays
        /// blank with the fresh id. ConnectorId is always the Pardot constant, while the
        /// connectorId argument is used only for the lookup.
        /// </summary>
        [HttpGet]
        public override IActionResult GetConnectorForm([FromQuery] Guid connectorId, 
           [FromQuery]Guid instanceId = default(Guid))
        {
            var model = new PardotModel
            {
                ConnectorId = Constants.PardotConnectorId,
                ConnectorInstanceId = Guid.NewGuid()
            };

            if (instanceId != default(Guid))
            {
                var credentials = GetConnectorCredentials(connectorId, instanceId);
                if (credentials != null)
                {
                    model.ApiVersion = credentials.GetIntegerValue("ApiVersion");
                    model.ConnectorInstanceId = credentials.ConnectorInstanceId;
                    model.ConnectorName = credentials.ConnectorName;
                    model.ConsumerKey = credentials.GetStringValue("ConsumerKey");
                    model.ConsumerSecret = credentials.GetStringValue("ConsumerSecret");
                    model.Email = credentials.GetStringValue("Email");
                    model.IsPardotDemo = credentials.GetBoolValue("IsPardotDemo");
                    model.IsSalesforceSandbox = credentials.GetBoolValue("IsSalesforceSandbox");
                    model.PardotBusinessUnitId = credentials.GetStringValue("PardotBusinessUnitId");
                    model.Password = credentials.GetStringValue("Password");
                    model.Token = credentials.GetStringValue("Token");
                    model.UpdateEntity = credentials.GetBoolValue("UpdateEntity");
                }
            }
            return View(model);
        }

        /// <summary>
        /// The steps run in a fixed order: field checks, then a login, then the save. Each step
        /// runs only if the one before it passed, so an incomplete form makes no network call and
        /// credentials that fail to log in are never stored. Any exception on the way is turned
        /// into a 400.
        /// </summary>
        [HttpPost]
        public ActionResult CreateOrUpdate([FromForm]PardotModel model)
        {
            try
            {
                // HasValidFields fills this through ref with the message to return when validation
                // fails.
                string errorString = "";

                // The keys must match the names GetConnectorForm reads back and the names
                // HasValidFields indexes. A key missing here would make that indexer throw, which
                // the catch below turns into the save error.
                ConnectorCredentials credentials = new ConnectorCredentials
                {
                    ConnectorId = model.ConnectorId,
                    ConnectorInstanceId = model.ConnectorInstanceId,
                    ConnectorName = model.ConnectorName,
                    CredentialFields = new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"Email", model.Email},
                        {"Password", model.Password},
                        {"Token", model.Token},
                        {"ConsumerKey", model.ConsumerKey},
                        {"ConsumerSecret", model.ConsumerSecret},
                        {"PardotBusinessUnitId", model.PardotBusinessUnitId},
                        {"ApiVersion", model.ApiVersion},
                        {"IsSalesforceSandbox", model.IsSalesforceSandbox},
                        {"IsPardotDemo", model.IsPardotDemo},
                        {"UpdateEntity", model.UpdateEntity}
                    }
                };

                if (HasValidFields(credentials, ref errorString))
                {
                    if (TestCredentials(credentials))
                    {
                        if (_marketingConnectorManager.SaveConnectorCredentials(credentials))
                        {
                            return Ok();
                        }
                        else
                        {
                            return BadRequest(_localizationService.GetString("/episerver/pardot/admin/saveerror"));
                        }
                    }
                    else
                    {
                        return BadRequest(_localizationService.GetString("/episerver/pardot/admin/errorauthenticating"));
                    }
                }
                else
                {
                    return BadRequest(errorString);
                }
            }
            catch (Exception e)
            {
                // The exception message is passed as a format argument to the localized save-error
                // string.
                return BadRequest(_localizationService.GetString("/episerver/pardot/admin/saveerror", e.Message));
            }
        }

        private bool TestCredentials(ConnectorCredentials credentials)
        {
            return _pardotService.Login(credentials);
        }

        /// <summary>
        /// errorString starts as the generic save error, so that message is what a missing required
        /// field reports. IsConnectorNameValid receives the same errorString by ref. Each required
        /// value is trimmed, so whitespace-only input counts as empty. The checks short-circuit, so
        /// the name check runs only when every required field is present. ApiVersion and the flags
        /// are not checked. A null ConnectorName throws at Trim, and CreateOrUpdate turns that into
        /// a 400.
        /// </summary>
        private bool HasValidFields(ConnectorCredentials credentials, ref string errorString)
        {
            errorString = _localizationService.GetString("/episerver/pardot/admin/saveerror");

            if (string.IsNullOrEmpty(credentials.ConnectorName.Trim()) ||
               string.IsNullOrEmpty(credentials.CredentialFields["Email"]?.ToString().Trim()) ||
               string.IsNullOrEmpty(credentials.CredentialFields["Password"]?.ToString().Trim()) ||
               string.IsNullOrEmpty(credentials.CredentialFields["Token"]?.ToString().Trim()) ||
               string.IsNullOrEmpty(credentials.CredentialFields["ConsumerKey"]?.ToString().Trim()) ||
               string.IsNullOrEmpty(credentials.CredentialFields["ConsumerSecret"]?.ToString().Trim()) ||
               string.IsNullOrEmpty(credentials.CredentialFields["PardotBusinessUnitId"]?.ToString().Trim()) ||
               !IsConnectorNameValid(credentials, ref errorString))
                return false;

            return true;
        }
    }

    /// <summary>
    /// Bound from the posted form and rendered back by the view. Values missing from the post keep
    /// their defaults: 0 for ApiVersion, false for the flags.
    /// </summary>
    public class PardotModel : BaseConnectorModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string PardotBusinessUnitId { get; set; }
        public int ApiVersion { get; set; }
        public bool UpdateEntity { get; set; }
        public bool IsSalesforceSandbox { get; set; }
        public bool IsPardotDemo { get; set; }
    }
}
