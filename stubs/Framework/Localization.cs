// Stand-in for the CMS's localization service: reads the language XML files that the loaded
// assemblies embed (resource names containing ".lang." and ending in ".xml").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace EPiServer.Framework.Localization
{
    public class LocalizationService
    {
        private static LocalizationService _current;
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static LocalizationService Current
        {
            get { return _current ?? (_current = new LocalizationService(AppDomain.CurrentDomain.GetAssemblies())); }
            set { _current = value; }
        }

        public LocalizationService(IEnumerable<Assembly> assemblies)
        {
            foreach (var assembly in assemblies.Where(a => !a.IsDynamic))
            {
                foreach (var name in assembly.GetManifestResourceNames().Where(n => n.Contains(".lang.") && n.EndsWith(".xml")))
                {
                    using (var stream = assembly.GetManifestResourceStream(name))
                    {
                        // Every language element goes into one table keyed only by the element
                        // path, such as /episerver/pardot/admin/description, so with several
                        // languages the last one read wins; the CMS's service keeps strings per
                        // culture and looks them up for the current UI culture.
                        foreach (var language in XDocument.Load(stream).Root.Elements("language"))
                        {
                            Read(language, string.Empty);
                        }
                    }
                }
            }
        }

        public string GetString(string resourceKey)
        {
            return GetString(resourceKey, resourceKey);
        }

        public string GetString(string resourceKey, string fallback)
        {
            return _strings.TryGetValue(resourceKey, out var value) ? value : fallback;
        }

        private void Read(XElement element, string path)
        {
            foreach (var child in element.Elements())
            {
                var key = path + "/" + child.Name.LocalName;
                if (child.HasElements)
                {
                    Read(child, key);
                }
                else
                {
                    _strings[key] = child.Value;
                }
            }
        }
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Error(string message);
    }

    /// <summary>Stand-in for the CMS's log: errors go to standard error.</summary>
    public static class LogManager
    {
        public static ILogger GetLogger()
        {
            return new ConsoleLogger();
        }

        private class ConsoleLogger : ILogger
        {
            public void Error(string message)
            {
                Console.Error.WriteLine("ERROR " + message);
            }
        }
    }
}

namespace EPiServer.Shell.Modules
{
    public class ProtectedModuleOptions
    {
        public IList<ModuleDetails> Items { get; } = new List<ModuleDetails>();
    }

    public class ModuleDetails
    {
        public string Name { get; set; }
    }
}
