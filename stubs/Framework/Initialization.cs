// Stand-in for the CMS's module initialization: finds the initializable modules in the loaded
// assemblies, orders them by their dependencies and runs them over one service collection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies)
        {
            Dependencies = dependencies;
        }

        public Type[] Dependencies { get; }
    }
}

namespace EPiServer.ServiceLocation
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }
    }

    public static class ServiceLocator
    {
        public static IServiceProvider Current { get; set; }
    }
}

namespace EPiServer.Framework.Initialization
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(IServiceCollection services)
        {
            Services = services;
        }

        public IServiceCollection Services { get; }
    }

    public class InitializationEngine
    {
        private readonly IServiceCollection _services;
        private readonly List<Assembly> _assemblies;

        public InitializationEngine(IServiceCollection services)
        {
            _services = services;
            _assemblies = LoadAssemblies();
            Modules = Order(_assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && t.IsDefined(typeof(InitializableModuleAttribute)))
                .ToList())
                .Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();
        }

        /// <summary>The modules in the order they are configured and initialized.</summary>
        public IList<IInitializableModule> Modules { get; }

        /// <summary>
        /// Registers the localization service, the [ServiceConfiguration] classes and then what
        /// each module adds in ConfigureContainer.
        /// </summary>
        public void ConfigureContainer()
        {
            LocalizationService.Current = new LocalizationService(_assemblies);
            _services.AddSingleton(LocalizationService.Current);
            foreach (var type in _assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract))
            {
                foreach (var attribute in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                {
                    _services.AddTransient(attribute.ServiceType, type);
                }
            }

            var context = new ServiceConfigurationContext(_services);
            foreach (var module in Modules.OfType<IConfigurableModule>())
            {
                module.ConfigureContainer(context);
            }
        }

        public void Initialize(IServiceProvider serviceProvider)
        {
            ServiceLocator.Current = serviceProvider;
            foreach (var module in Modules)
            {
                module.Initialize(this);
            }
        }

        /// <summary>
        /// The application's own assemblies, as the CMS scans its bin folder: those in the base
        /// directory that reference this framework.
        /// </summary>
        private static List<Assembly> LoadAssemblies()
        {
            var framework = typeof(InitializationEngine).Assembly;
            var folders = new[] { AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin") };
            foreach (var file in folders.Where(Directory.Exists).SelectMany(f => Directory.GetFiles(f, "*.dll")))
            {
                try
                {
                    Assembly.Load(AssemblyName.GetAssemblyName(file));
                }
                catch (Exception)
                {
                    // not a managed assembly, or one that can't be loaded here
                }
            }

            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == framework || a.GetReferencedAssemblies().Any(r => r.Name == framework.GetName().Name))
                .ToList();
        }

        private static IEnumerable<Type> Order(List<Type> types)
        {
            var ordered = new List<Type>();
            void Visit(Type type)
            {
                if (ordered.Contains(type))
                {
                    return;
                }

                foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>().SelectMany(d => d.Dependencies))
                {
                    if (types.Contains(dependency))
                    {
                        Visit(dependency);
                    }
                }

                ordered.Add(type);
            }

            types.ForEach(Visit);
            return ordered;
        }
    }
}
