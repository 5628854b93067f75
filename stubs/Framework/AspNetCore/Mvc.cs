// Stand-in for the marketing connector framework's MVC parts that a connector's settings form
// builds on, and the CMS's translation helper for views.
using System;
using System.Threading.Tasks;
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Episerver.Marketing.Connector.Internal
{
    public abstract class BaseConnectorFormController : Controller
    {
        protected readonly IMarketingConnectorManager _marketingConnectorManager;
        protected readonly LocalizationService _localizationService;

        protected BaseConnectorFormController(IMarketingConnectorManager marketingConnectorManager, LocalizationService localizationService)
        {
            _marketingConnectorManager = marketingConnectorManager;
            _localizationService = localizationService;
        }

        public abstract IActionResult GetConnectorForm(Guid connectorId, Guid instanceId = default(Guid));

        protected ConnectorCredentials GetConnectorCredentials(Guid connectorId, Guid instanceId)
        {
            return _marketingConnectorManager.GetConnectorCredentials(connectorId.ToString(), instanceId.ToString());
        }

        /// <summary>
        /// A name is valid when no other instance of the same connector already uses it; otherwise
        /// error holds the reason.
        /// </summary>
        protected bool IsConnectorNameValid(ConnectorCredentials credentials, ref string error)
        {
            var taken = _marketingConnectorManager.IsConnectorNameTaken(credentials.ConnectorId, credentials.ConnectorInstanceId, credentials.ConnectorName);
            if (taken)
            {
                error = _localizationService.GetString("/episerver/marketing/connectors/common/nameexists", "A connector with this name already exists.");
            }

            return !taken;
        }
    }

    /// <summary>Refuses a POST whose antiforgery token is missing or wrong with 400.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ValidateAntiForgeryReleaseTokenAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!HttpMethods.IsPost(context.HttpContext.Request.Method))
            {
                return;
            }

            try
            {
                await context.HttpContext.RequestServices.GetRequiredService<IAntiforgery>().ValidateRequestAsync(context.HttpContext);
            }
            catch (AntiforgeryValidationException)
            {
                context.Result = new BadRequestResult();
            }
        }
    }
}

namespace EPiServer.Shell.Web.Mvc.Html
{
    public static class TranslateExtensions
    {
        public static string TranslateFallback(this IHtmlHelper html, string resourceKey, string fallback)
        {
            return LocalizationService.Current.GetString(resourceKey, fallback);
        }
    }
}
