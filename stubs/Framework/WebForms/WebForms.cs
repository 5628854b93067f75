// Stand-in for the CMS's admin plug-in attribute and the marketing connector framework's WebForms
// settings screen: the page starts the plug-in's modules once and hosts a connector's settings
// control for the instance named by ?instanceId=.
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer.Framework.Initialization;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.PlugIn
{
    public enum PlugInArea
    {
        AdminConfigMenu
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class GuiPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public PlugInArea Area { get; set; }
        public string UrlFromModuleFolder { get; set; }
        public string LanguagePath { get; set; }
    }
}

namespace Episerver.Marketing.Connector.Framework.UI
{
    public abstract class MarketingConnectorSettingsControl : UserControl
    {
        protected TextBox uxConnectorName;
        protected HtmlGenericControl pErrorMessage;
        protected HtmlGenericControl pStatusMessage;

        public IMarketingConnector Connector { get; set; }

        public abstract void EnableForm(bool enabled);

        /// <summary>The CMS refreshes its list of connectors after a save; the stand-in has none.</summary>
        protected virtual void SaveClick()
        {
        }

        /// <summary>A name is valid when no other instance of the same connector already uses it.</summary>
        protected bool IsConnectorNameValid(string name, out bool isValid, out string errorMessage)
        {
            isValid = !new MarketingConnectorManager().IsConnectorNameTaken(Connector.Id, Connector.InstanceId, name);
            errorMessage = isValid ? string.Empty : "A connector with this name already exists.";
            return isValid;
        }
    }

    public class MarketingConnectorWebFormBase<TControl, TConnector> : Page
        where TControl : MarketingConnectorSettingsControl
        where TConnector : IMarketingConnector
    {
        private static readonly Lazy<IServiceProvider> Services = new Lazy<IServiceProvider>(() =>
        {
            var services = new ServiceCollection();
            var engine = new InitializationEngine(services);
            engine.ConfigureContainer();
            var provider = services.BuildServiceProvider();
            engine.Initialize(provider);
            return provider;
        });

        /// <summary>
        /// Without ?instanceId= a new instance id is made and kept across postbacks in a hidden
        /// field.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var connector = ActivatorUtilities.CreateInstance<TConnector>(Services.Value);
            connector.InstanceId = Guid.TryParse(Request.QueryString["instanceId"] ?? Request.Form["instanceId"], out var instanceId)
                ? instanceId
                : Guid.NewGuid();
            ClientScript.RegisterHiddenField("instanceId", connector.InstanceId.ToString());
            var control = (TControl)LoadControl(typeof(TControl).Name + ".ascx");
            control.Connector = connector;
            Form.Controls.Add(control);
        }
    }
}
