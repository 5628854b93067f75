/*
 * Drives the connector credentials form: on each render it loads any stored credential record for
 * the connector instance into the inputs, and on save it validates the inputs, builds or updates
 * that record, checks it against the service and stores it. SetData, called from OnPreRender,
 * fills the currentCredentials field and the controls; SaveClick, HasValidFields,
 * IsNewCredentials and IsCurrentCredentialsModified then read that field and the controls.
 * Credentials are kept as a key/value map whose keys are the private string fields below, and the
 * dropdowns store their choice as the selected value strings such as "true" or "false". A record
 * is only passed to SaveConnectorCredentials when it is new or differs from the inputs, and only
 * after TestCredentials accepts it.
 */
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework.UI;
using EPiServer.Framework.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Episerver.Marketing.Connector.Pardot.Views.Admin
{
    /// <summary>
    /// Setup Connector auth values add/edit form.  Use EnableForm(enabled) to enable/disable fields.
    /// </summary>
    public class SettingsControl : MarketingConnectorSettingsControl
    {
        #region Private properties

        /// <summary>
        /// Stored record for this connector instance, or null when none was found. SetData assigns
        /// it, and SaveClick replaces it with a new record or edits it in place. It is a field of
        /// this control instance, so each request starts with it null until something in this class
        /// assigns it.
        /// </summary>
        private ConnectorCredentials currentCredentials;
        /// <summary>
        /// Keys into CredentialFields. Stored records are read and written under these exact names,
        /// so renaming one means existing records no longer have an entry under it, and the direct
        /// indexer reads below no longer find the value.
        /// </summary>
        private readonly string email = "Email";
        private readonly string password = "Password";
        private readonly string token = "Token";
        private readonly string pardotBusinessUnitId = "PardotBusinessUnitId";
        private readonly string apiVersion = "ApiVersion";
        private readonly string updateEntity = "UpdateEntity";
        private readonly string consumerKey = "ConsumerKey";
        private readonly string consumerSecret = "ConsumerSecret";
        /// <summary>
        /// The two account-type dropdowns are saved under these keys. Records without them are
        /// displayed as non-sandbox and non-demo.
        /// </summary>
        private readonly string salesforceAccountType = "IsSalesforceSandbox";
        private readonly string pardotAccountType = "IsPardotDemo";

        #endregion

        #region Controls

        /// <summary>
        /// Protected fields that ASP.NET wires to the markup controls with matching IDs. The labels
        /// ending in Required hold either a bare "*" marker or a validation message.
        /// </summary>
        protected HtmlGenericControl controlDescription;
        protected Label lblConnectorName;
        protected Label uxConnectorNameRequired;
        protected Label lblEmail;
        protected TextBox uxEmail;
        protected Label emailRequired;
        protected Label lblPassword;
        protected TextBox uxPassword;
        protected Label passwordRequired;
        protected Label lblToken;
        protected TextBox uxToken;
        protected Label tokenRequired;
        protected Label lblConsumerKey;
        protected TextBox uxConsumerKey;
        protected Label consumerKeyRequired;
        protected Label lblConsumerSecret;
        protected TextBox uxConsumerSecret;
        protected Label consumerSecretRequired;
        protected Label lblPardotBusinessUnitId;
        protected TextBox uxPardotBusinessUnitId;
        protected Label pardotBusinessUnitIdRequired;
        protected Label lblApiVersion;
        protected DropDownList uxApiVersion;
        protected Label lblUpdateEntity;
        protected DropDownList uxUpdateEntity;
        protected Label lblSalesforceAccountType;
        protected DropDownList uxSalesforceAccountType;
        protected Label lblPardotAccountType;
        protected DropDownList uxPardotAccountType;

        #endregion

        #region Overrides

        /// <summary>
        /// Runs after postback event handlers such as SaveClick, so the form is rebound from stored
        /// data after a save attempt. An exception from loading or binding stops SetData at the
        /// failing step, the controls it had not reached yet keep their earlier state, and its
        /// message is shown above the form, as a failed save shows its own.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            try
            {
                // The cast yields null if Connector is not a PardotConnector. SetData then throws
                // on its first use of the connector, and the catch shows that error.
                SetData(Connector as PardotConnector);
            }
            catch (Exception ex)
            {
                pErrorMessage.Visible = true;
                pErrorMessage.InnerText = ex.Message;
            }
        }

        /// <summary>
        /// Handles the Save logic to test and save the connector credentials
        /// </summary>
        /// <param name="sender">Save Button</param>
        /// <param name="e">Event</param>
        protected void SaveClick(object sender, EventArgs e)
        {
            // Both messages start hidden. When nothing changed and no save is attempted, neither
            // message shows.
            pErrorMessage.Visible = false;
            pStatusMessage.Visible = false;

            // When the inputs are invalid, nothing else happens apart from the marker labels that
            // HasValidFields updated.
            if (HasValidFields())
            {
                try
                {
                    bool shouldAttemptSave = false;

                    // A record counts as new when none is held and an email has been entered. An
                    // existing record is only rewritten when some input differs from it.
                    if (IsNewCredentials())
                    {
                        // Dropdowns contribute their selected value strings. For example, the
                        // update mode and account types store "true" or "false".
                        var fields = new Dictionary<String, Object>
                        {
                            { email, uxEmail.Text },
                            { password, uxPassword.Text },
                            { token, uxToken.Text },
                            { pardotBusinessUnitId, uxPardotBusinessUnitId.Text },
                            { apiVersion, uxApiVersion.SelectedValue },
                            { updateEntity, uxUpdateEntity.SelectedValue },
                            { consumerKey, uxConsumerKey.Text },
                            { consumerSecret, uxConsumerSecret.Text },
                            { salesforceAccountType, uxSalesforceAccountType.SelectedValue },
                            { pardotAccountType, uxPardotAccountType.SelectedValue }

                        };

                        // The connector name and identity come from the name input and the
                        // connector. This code sets them only when a record is first created.
                        currentCredentials = new ConnectorCredentials
                        {
                            ConnectorName = uxConnectorName.Text,
                            ConnectorId = Connector.Id,
                            ConnectorInstanceId = Connector.InstanceId,
                            CredentialFields = fields
                        };

                        shouldAttemptSave = true;
                    }
                    else if (IsCurrentCredentialsModified())
                    {
                        // Every credential key is overwritten from the inputs, not just the
                        // changed ones. Assigning through the indexer also adds the account-type
                        // keys that older records lack.
                        currentCredentials.CredentialFields[email] = uxEmail.Text;
                        currentCredentials.CredentialFields[password] = uxPassword.Text;
                        currentCredentials.CredentialFields[token] = uxToken.Text;
                        currentCredentials.CredentialFields[pardotBusinessUnitId] = uxPardotBusinessUnitId.Text;
                        currentCredentials.CredentialFields[apiVersion] = uxApiVersion.SelectedValue;
                        currentCredentials.CredentialFields[updateEntity] = uxUpdateEntity.SelectedValue;

                        currentCredentials.CredentialFields[consumerKey] = uxConsumerKey.Text;
                        currentCredentials.CredentialFields[consumerSecret] = uxConsumerSecret.Text;
                        currentCredentials.CredentialFields[salesforceAccountType] = uxSalesforceAccountType.SelectedValue;
                        currentCredentials.CredentialFields[pardotAccountType] = uxPardotAccountType.SelectedValue;

                        shouldAttemptSave = true;
                    }

                    // If neither branch applied, nothing is tested or saved and no message is
                    // shown.
                    if (shouldAttemptSave)
                    {
                        // The record is checked against the service before it is stored. A
                        // rejected login skips SaveConnectorCredentials and shows the
                        // authentication error instead.
                        if ((Connector as PardotConnector).TestCredentials(currentCredentials))
                        {
                            var manager = new MarketingConnectorManager();

                            if (manager.SaveConnectorCredentials(currentCredentials))
                            {
                                pStatusMessage.InnerText = LocalizationService.Current.GetString("/episerver/pardot/admin/savesuccessfull");
                                pStatusMessage.Visible = true;
                                pErrorMessage.Visible = false;
                                // The base save handling runs only after the record was stored
                                // successfully.
                                base.SaveClick();
                            }
                            else
                            {
                                pErrorMessage.InnerText = LocalizationService.Current.GetString("/episerver/pardot/admin/saveerror");
                                pStatusMessage.Visible = false;
                                pErrorMessage.Visible = true;
                            }
                        }
                        else
                        {
                            pErrorMessage.Visible = true;
                            pErrorMessage.InnerText = LocalizationService.Current.GetString("/episerver/pardot/admin/errorauthenticating");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from building, testing or saving the record show their raw
                    // message instead of a localized one.
                    pErrorMessage.Visible = true;
                    pErrorMessage.InnerText = ex.Message;
                }
            }
        }

        /// <summary>
        /// Enables or Disables the CredentialControls 
        /// </summary>
        /// <param name="enabled">true/false to enable/disable this control</param>
        public override void EnableForm(bool enabled)
        {
            // One flag toggles every input, including the connector name. The captions are left as
            // they are.
            uxConnectorName.Enabled = enabled;
            uxEmail.Enabled = enabled;
            uxPassword.Enabled = enabled;
            uxToken.Enabled = enabled;
            uxPardotBusinessUnitId.Enabled = enabled;
            uxApiVersion.Enabled = enabled;
            uxUpdateEntity.Enabled = enabled;
            uxConsumerKey.Enabled = enabled;
            uxConsumerSecret.Enabled = enabled;
            uxSalesforceAccountType.Enabled = enabled;
            uxPardotAccountType.Enabled = enabled;
        }

        /// <summary>
        /// Selects API credentials from the database and displays them in the provided UI
        /// </summary>
        /// <param name="connector">Pardot connector</param>
        private void SetData(PardotConnector connector)
        {
            // The update-mode options are rebuilt on every render and cleared first so the items
            // are not duplicated. "false" means create a new entity and "true" means update an
            // existing one.
            var itemList = new ListItem[] {
                new ListItem { Text = LocalizationService.Current.GetString("/EPiServer/pardot/admin/liCreateNewEntity"), Value = "false" },
                new ListItem { Text = LocalizationService.Current.GetString("/EPiServer/pardot/admin/liUpdateExistingEntity"), Value = "true" }
            };

            uxUpdateEntity.Items.Clear();
            uxUpdateEntity.Items.AddRange(itemList);

            var manager = new MarketingConnectorManager();

            // Find currentCredentials (based on the connector instance ID)
            if (connector.InstanceId != Guid.Empty)
            {
                // A lookup is made only when the instance ID is not empty. Otherwise
                // currentCredentials keeps whatever value it already has.
                currentCredentials = manager.GetConnectorCredentials(connector.Id.ToString(), connector.InstanceId.ToString());
            }

            // Populate fields with currentCredentials.  This can't be done in initial properties because there isn't a good point 
            // to populate from SQL while then binding in the ascx.cs class
            if (currentCredentials != null)
            {
                // On postback the inputs already hold what the user submitted, so each text box is
                // only reset to the stored value when it is blank or already equals that value.
                // For example, if the stored email is X and Y was submitted, the box keeps Y; if
                // it was submitted blank, it shows X again.
                if (IsPostBack)
                {
                    // On postback a blank name box falls back to connector.Name, not to the
                    // record's ConnectorName.
                    if (String.IsNullOrWhiteSpace(uxConnectorName.Text)
                        || uxConnectorName.Text == connector.Name)
                    {
                        uxConnectorName.Text = connector.Name;
                    }

                    if (String.IsNullOrWhiteSpace(uxEmail.Text)
                        || uxEmail.Text == currentCredentials.CredentialFields[email].ToString())
                    {
                        uxEmail.Text = currentCredentials.CredentialFields[email].ToString();
                    }

                    if (String.IsNullOrWhiteSpace(uxPassword.Text)
                        || uxPassword.Text == currentCredentials.CredentialFields[password].ToString())
                    {
                        uxPassword.Text = currentCredentials.CredentialFields[password].ToString();
                    }

                    if (String.IsNullOrWhiteSpace(uxToken.Text)
                        || uxToken.Text == currentCredentials.CredentialFields[token].ToString())
                    {
                        uxToken.Text = currentCredentials.CredentialFields[token].ToString();
                    }

                    if (String.IsNullOrWhiteSpace(uxPardotBusinessUnitId.Text)
                        || uxPardotBusinessUnitId.Text == currentCredentials.CredentialFields[pardotBusinessUnitId].ToString())
                    {
                        uxPardotBusinessUnitId.Text = currentCredentials.CredentialFields[pardotBusinessUnitId].ToString();
                    }

                    // Older records may have no consumer key or secret. GetStringValue reads a
                    // missing entry as null, which the box shows as empty text, as on first load.
                    if (String.IsNullOrWhiteSpace(uxConsumerKey.Text)
                        || uxConsumerKey.Text == currentCredentials.GetStringValue(consumerKey))
                    {
                        uxConsumerKey.Text = currentCredentials.GetStringValue(consumerKey);
                    }

                    if (String.IsNullOrWhiteSpace(uxConsumerSecret.Text)
                        || uxConsumerSecret.Text == currentCredentials.GetStringValue(consumerSecret))
                    {
                        uxConsumerSecret.Text = currentCredentials.GetStringValue(consumerSecret);
                    }

                    // The heading appends the name currently in the box, and uses connector.Name
                    // only when the box is blank.
                    if (!String.IsNullOrWhiteSpace(uxConnectorName.Text))
                    {
                        controlDescription.InnerText = LocalizationService.Current.GetString("/episerver/pardot/admin/controldescription") + " " + uxConnectorName.Text;
                    }
                    else
                    {
                        controlDescription.InnerText = LocalizationService.Current.GetString("/episerver/pardot/admin/controldescription") + " " + connector.Name;
                    }
                }
                else
                {
                    // On first load the stored record is copied into the inputs. The consumer key
                    // and secret default to empty text when the record has no entry for them.
                    uxConnectorName.Text = currentCredentials.ConnectorName;
                    uxEmail.Text = currentCredentials.CredentialFields[email].ToString();
                    uxPassword.Text = currentCredentials.CredentialFields[password].ToString();
                    uxToken.Text = currentCredentials.CredentialFields[token].ToString();
                    uxPardotBusinessUnitId.Text = currentCredentials.CredentialFields[pardotBusinessUnitId].ToString();
                    uxConsumerKey.Text = currentCredentials.CredentialFields.ContainsKey(consumerKey) ? currentCredentials.CredentialFields[consumerKey].ToString() : String.Empty;
                    uxConsumerSecret.Text = currentCredentials.CredentialFields.ContainsKey(consumerSecret) ? currentCredentials.CredentialFields[consumerSecret].ToString() : String.Empty;

                    controlDescription.InnerText = LocalizationService.Current.GetString("/episerver/pardot/admin/controldescription") + " " + currentCredentials.ConnectorName;
                }

                // Special parsing for boolean
                object outValue;
                // The dropdowns are set from the stored strings on every render, postback or not,
                // so unlike the text boxes they replace the submitted choice. A missing
                // update-mode key selects "true" and missing account-type keys select "false". The
                // stored string must equal one of the item values, or ASP.NET rejects the
                // assignment.
                if (currentCredentials.CredentialFields.TryGetValue(updateEntity, out outValue))
                {
                    uxUpdateEntity.SelectedValue = currentCredentials.CredentialFields[updateEntity].ToString();
                }
                else
                {
                    uxUpdateEntity.SelectedValue = "true"; // Backward compatibility
                }


                if (currentCredentials.CredentialFields.TryGetValue(salesforceAccountType, out outValue))
                {
                    uxSalesforceAccountType.SelectedValue = currentCredentials.CredentialFields[salesforceAccountType].ToString();
                }
                else
                {
                    uxSalesforceAccountType.SelectedValue = "false"; // Backward compatibility
                }

                if (currentCredentials.CredentialFields.TryGetValue(pardotAccountType, out outValue))
                {
                    uxPardotAccountType.SelectedValue = currentCredentials.CredentialFields[pardotAccountType].ToString();
                }
                else
                {
                    uxPardotAccountType.SelectedValue = "false"; // Backward compatibility
                }

                // The API version is read without a ContainsKey guard, so the record must contain
                // that key.
                uxApiVersion.SelectedValue = currentCredentials.CredentialFields[apiVersion].ToString();
            }
            else
            {
                // Without a stored record the heading shows the new-connector text, and the inputs
                // keep whatever they already hold.
                controlDescription.InnerText = LocalizationService.Current.GetString("/episerver/pardot/admin/newcontroldescription");
            }


            // Set text of all the labels and textboxes. Captions are localized on every render,
            // after the values are bound, so a failure earlier in SetData leaves them unset for
            // that render.
            lblEmail.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/email");
            lblPassword.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/password");
            lblToken.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/token");
            lblApiVersion.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/apiVersion");
            lblPardotBusinessUnitId.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/pardotBusinessUnitId");
            lblConsumerKey.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/consumerKey");
            lblConsumerSecret.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/consumerSecret");
            lblUpdateEntity.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/lblUpdateEntity");
            lblSalesforceAccountType.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/salesforceAccountType");
            lblPardotAccountType.Text = LocalizationService.Current.GetString("/episerver/pardot/admin/pardotAccountType");
        }

        /// <summary>
        /// Setup Connector auth values add/edit from validation. Displays import error messages if information is missing. 
        /// </summary>
        /// <returns>True/False based on whether the fields are valid</returns>
        private bool HasValidFields()
        {
            // Each check runs even after an earlier one failed, so every empty field gets its own
            // marker.
            bool isValid = true;
            string required = LocalizationService.Current.GetString("/EPiServer/marketing/connectors/common/required");
            // For example, a localized "Required" becomes "* Required" next to each empty field.
            string requiredMessageFormat = "* " + required;
            string errorMessage;

            // Reset labels back to normal: markers from a previous attempt are reset to a bare "*"
            // before the fields are checked again.
            uxConnectorNameRequired.Text = "*";
            emailRequired.Text = "*";
            passwordRequired.Text = "*";
            tokenRequired.Text = "*";
            pardotBusinessUnitIdRequired.Text = "*";
            consumerKeyRequired.Text = "*";
            consumerSecretRequired.Text = "*";

            // Check Control name
            if (String.IsNullOrWhiteSpace(uxConnectorName.Text.Trim()))
            {
                // Whitespace-only input counts as empty.
                uxConnectorNameRequired.Text = requiredMessageFormat;
                isValid = false;
            }

            // Check email field
            if (String.IsNullOrWhiteSpace(uxEmail.Text.Trim()))
            {
                emailRequired.Text = requiredMessageFormat;
                isValid = false;
            }

            // Check password field
            if (String.IsNullOrWhiteSpace(uxPassword.Text.Trim()))
            {
                passwordRequired.Text = requiredMessageFormat;
                isValid = false;
            }

            // Check token field
            if (String.IsNullOrWhiteSpace(uxToken.Text.Trim()))
            {
                tokenRequired.Text = requiredMessageFormat;
                isValid = false;
            }

            // Check pardot BU id field
            if (String.IsNullOrWhiteSpace(uxPardotBusinessUnitId.Text.Trim()))
            {
                pardotBusinessUnitIdRequired.Text = requiredMessageFormat;
                isValid = false;
            }

            // Check consumer key field
            if (String.IsNullOrWhiteSpace(uxConsumerKey.Text.Trim()))
            {
                consumerKeyRequired.Text = requiredMessageFormat;
                isValid = false;
            }

            // Check consumer secret field
            if (String.IsNullOrWhiteSpace(uxConsumerSecret.Text.Trim()))
            {
                consumerSecretRequired.Text = requiredMessageFormat;
                isValid = false;
            }

            // Check to see if name is somewhat acceptable
            if (!IsConnectorNameValid(uxConnectorName.Text, out bool isNameValid, out errorMessage))
            {
                // When the name check fails, its message replaces the required marker, so it takes
                // precedence over the blank-name text.
                uxConnectorNameRequired.Text = errorMessage;
            }

            return isValid && isNameValid;
        }

        /// <summary>
        /// Handles determining if the current credentials are not equal to the the values
        /// that are in the UI and should have been propagated to the currentCredentials object during OnPreRender
        /// </summary>
        private bool IsCurrentCredentialsModified()
        {
            // The record must have entries for email, password, token, business unit, API version,
            // update mode, consumer key and secret, because those are indexed directly. The
            // account-type keys are checked with ContainsKey first, and since || stops at the
            // first true operand, a missing key counts as modified and its indexer is never
            // reached. For example, an old record without IsSalesforceSandbox returns true even
            // when every input matches, so saving adds that key.
            return currentCredentials.CredentialFields[email].ToString() != uxEmail.Text
                || currentCredentials.CredentialFields[password].ToString() != uxPassword.Text
                || currentCredentials.CredentialFields[token].ToString() != uxToken.Text
                || currentCredentials.CredentialFields[pardotBusinessUnitId].ToString() != uxPardotBusinessUnitId.Text
                || currentCredentials.CredentialFields[apiVersion].ToString() != uxApiVersion.SelectedValue
                || currentCredentials.CredentialFields[updateEntity].ToString() != uxUpdateEntity.SelectedValue
                || currentCredentials.CredentialFields[consumerKey].ToString() != uxConsumerKey.Text
                || currentCredentials.CredentialFields[consumerSecret].ToString() != uxConsumerSecret.Text
                || !currentCredentials.CredentialFields.ContainsKey(salesforceAccountType)
                || currentCredentials.CredentialFields[salesforceAccountType].ToString() != uxSalesforceAccountType.SelectedValue
                || !currentCredentials.CredentialFields.ContainsKey(pardotAccountType)
                || currentCredentials.CredentialFields[pardotAccountType].ToString() != uxPardotAccountType.SelectedValue;
        }

        /// <summary>
        /// Handles determining if the current credentials are null and the email address is populated
        /// </summary>
        private bool IsNewCredentials()
        {
            // A missing record counts as new only when an email has been entered. A
            // whitespace-only email does not count.
            return currentCredentials == null && !String.IsNullOrWhiteSpace(uxEmail.Text);
        }

        #endregion
    }
}
