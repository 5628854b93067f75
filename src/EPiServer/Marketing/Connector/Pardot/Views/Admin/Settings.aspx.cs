using EPiServer.PlugIn;
using Episerver.Marketing.Connector.Framework.UI;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework;
using System.Diagnostics.CodeAnalysis;
using EPiServer.Framework.Localization;
using System.Web.UI.WebControls;

namespace Episerver.Marketing.Connector.Pardot.Views.Admin
{
    /// <summary>
    /// Setup Connector auth values add/edit form.  Use EnableForm(enabled) to enable/disable fields.
    /// </summary>
    [GuiPlugIn(
        DisplayName = "Pardot Connector",
        Area = PlugInArea.AdminConfigMenu,
        UrlFromModuleFolder = "Views/Admin/Settings.aspx",
        LanguagePath = "/episerver/pardot/admin"
    )]
    [ExcludeFromCodeCoverage]
    public class Settings : MarketingConnectorWebFormBase<SettingsControl, PardotConnector>
    {
    }
}
