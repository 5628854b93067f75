/*
 * Registers the Pardot connector's services in the container as singletons, and adds the connector
 * to the protected module list. Both initialization hooks are empty, so all of the module's work
 * happens while the container is configured. The ModuleDependency attribute makes this module run
 * after MarketingConnectorInitialization.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using Episerver.Marketing.Connector.Framework;
using EPiServer.Marketing.Connector.Pardot.Services;
using Episerver.Marketing.Connector.Pardot.Services.Helpers;
using EPiServer.Shell.Modules;
using EPiServer.ServiceLocation;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Episerver.Marketing.Connector.Pardot
{
    [InitializableModule]
    [ModuleDependency(typeof(MarketingConnectorInitialization))]
    public class Initialize: IConfigurableModule, IInitializableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // A single instance of each service is shared by everything that resolves it,
            // including the controller and the connector.
            context.Services.AddSingleton<IPardotResponseHelper, PardotResponseHelper>();
            context.Services.AddSingleton<IAuthenticator, CachedPardotAuthenticator>();
            context.Services.AddSingleton<IExceptionHandler, ExceptionHandler>();
            context.Services.AddSingleton<IPardotService, PardotService>();

            context.Services.Configure<ProtectedModuleOptions>(options => {
                // Adds the module entry only when no item has exactly this name, compared
                // case-sensitively, so configuring twice does not add a second entry.
                if (!options.Items.Any(x => x.Name.Equals("Episerver.Marketing.Connector.Pardot")))
                {
                    var moduleDetails = new ModuleDetails { Name = "Episerver.Marketing.Connector.Pardot" };
                    options.Items.Add(moduleDetails);
                }
            });
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        void IInitializableModule.Initialize(InitializationEngine context)
        {
        }
    }
}
